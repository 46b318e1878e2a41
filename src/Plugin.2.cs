/*
 * Entry point of the co-op plugin. On Awake it stores the BepInEx logger, derives a short build id
 * by hashing its own DLL, and binds every co-op setting to the BepInEx config file, rewriting a
 * few old stored values. It then starts the co-op log, applies every Harmony patch class in this
 * assembly, and creates a hidden GameObject that survives scene loads and carries CoopRunner. The
 * static ConfigEntry fields are the shared settings state and stay null until Awake has bound
 * them, so any code that reads them must run after Awake.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GK2Coop.Net;
using GK2Coop.Net.Copies;
using GK2Coop.Net.Transport;
using GK2Coop.Patches;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GK2Coop
{
    /// <summary>
    /// BepInEx reads this attribute to identify the plugin, so these three constants are also what
    /// the mod list and BepInEx's own load messages report.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony instance id in ApplyPatches, so every patch this plugin makes
        /// is registered under this string.
        /// </summary>
        public const string Guid = "com.gk2coop.prototype";
        public const string Name = "GK2 Co-op";
        // The DLL's own version. Every player needs the same one (same release, or the same test build).
        public const string Version = "0.32.2";
        // "" for a release. A test build: tag and name it only while this says what it is,
        // e.g. Release: playtest 4 -> tag GK2-coop-playtest-4, title "GK2 Co-op 0.32.2 playtest 4".
        public const string Playtest = "";
        // What's shown everywhere (the Co-op menu's title, the mod list): "0.32.2", or "0.32.2 playtest 4".
        public static string Release => Playtest.Length > 0 ? Version + " playtest " + Playtest : Version;
        // A checksum of this DLL, sent with the co-op version: two players whose DLLs differ by anything, even a text
        // file inside them, say they differ, where Version alone can't tell a test build from another.
        public static string BuildId { get; private set; } = "?";

        /// <summary>
        /// Set from the BepInEx Logger at the start of Awake and null until then.
        /// </summary>
        internal static ManualLogSource Log;

        // Settings
        internal static ConfigEntry<ConnectVia> Connection;
        /// <summary>
        /// Only the IP connection uses this port; its default is 8889.
        /// </summary>
        internal static ConfigEntry<int> Port;
        internal static ConfigEntry<string> LastHostAddress;
        internal static ConfigEntry<string> PlayerName;
        internal static ConfigEntry<bool> VerboseLogging;
        /// <summary>
        /// Counts the one-time setting rewrites already applied to this config file; Awake raises
        /// it to 2 once those rewrites have run.
        /// </summary>
        internal static ConfigEntry<int> SettingsVersion;

        internal static ConfigEntry<bool> RequireBothPlayers;   // start a story scene only when both players are near, and stop it if one walks off
        /// <summary>
        /// Measured in meters and 8 by default. It has no acceptable range, so BepInEx leaves any
        /// value the player stores, including zero or a negative, as it is.
        /// </summary>
        internal static ConfigEntry<float> PartnerRadius;
        internal static ConfigEntry<StoryScope> StoryGateScope;
        internal static ConfigEntry<bool> ClientTalksRunOnHost;
        internal static ConfigEntry<bool> WatchHostScenes;
        internal static ConfigEntry<bool> StandInForHost;       // your character takes the host's place in a cutscene, looking like the host
        internal static ConfigEntry<bool> WatchNearbyInPlace;   // a partner in the host's area watches in place instead of standing in
        internal static ConfigEntry<float> TeleportDistance;
        internal static ConfigEntry<bool> MirrorSpeech;
        internal static ConfigEntry<bool> HostRunsWorld;
        internal static ConfigEntry<float> CoopDayLength;
        internal static ConfigEntry<bool> RecountBodies;
        internal static ConfigEntry<bool> RescueBodies;
        internal static ConfigEntry<NewPartnerItems> NewPartnerStart;
        internal static ConfigEntry<bool> ReturnToSavedSpot;
        /// <summary>
        /// A comma-separated list of resource names where * is allowed at the start or end. Awake
        /// rewrites one old default of this list.
        /// </summary>
        internal static ConfigEntry<string> PersonalResources;
        /// <summary>
        /// Same format as PersonalResources. Awake rewrites this list together with
        /// PersonalResources, so happiness moves from personal to shared in a single step.
        /// </summary>
        internal static ConfigEntry<string> SharedCurrencies;
        internal static ConfigEntry<bool> ChatEnabled;
        internal static ConfigEntry<bool> ChatOverHeads;
        internal static ConfigEntry<float> ChatFadeAfter;
        internal static ConfigEntry<ChatFaded> ChatWhenFaded;
        internal static ConfigEntry<ChatStoryLines> ChatStory;
        internal static ConfigEntry<KeyCode> ChatKey;
        internal static ConfigEntry<string> ChatGamepadButtons;
        internal static ConfigEntry<KeyCode> SettingsKey;
        // The host's choices, the Steam lobby is set from them.
        internal static ConfigEntry<GameVisibility> Visibility;
        internal static ConfigEntry<string> GameName;
        internal static ConfigEntry<string> GamePassword;
        internal static ConfigEntry<AskFirst> AskBeforeJoining;
        internal static ConfigEntry<int> MaxPlayers;
        /// <summary>
        /// Both this list and ApprovedMods are kept as a single string, so any code that reads them
        /// has to split on ';' and then on '='.
        /// </summary>
        internal static ConfigEntry<string> Banned;             // "steamid=name;steamid=name"
        internal static ConfigEntry<OtherModsRule> OtherMods;
        internal static ConfigEntry<string> ApprovedMods;       // "guid=name;guid=name"
        internal static ConfigEntry<GuestRights> GuestsMay;
        internal static ConfigEntry<bool> SanityLimits;
        internal static ConfigEntry<TeleportRule> PlayersMayTeleport;
        internal static ConfigEntry<BackupRule> BackUpSave;
        internal static ConfigEntry<ActivityShown> ActivityInChat;
        internal static ConfigEntry<float> MapMarkerScale;

        /// <summary>
        /// The order of steps matters. Settings are bound first, then the log is started, then
        /// patches are applied, and the runner is created last, so the patches and the runner find
        /// every ConfigEntry already bound.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            // If the DLL can't be read, BuildId keeps its "?" and loading carries on; the failure
            // is only written at debug level.
            try
            {
                // SHA-256 gives 32 bytes, and only the first 4 are used. For bytes 1F A0 03 C7,
                // BitConverter gives "1F-A0-03-C7", and removing the hyphens leaves "1FA003C7", an
                // 8-character uppercase hex id. Info.Location is the path of this plugin's DLL.
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    BuildId = BitConverter.ToString(sha.ComputeHash(System.IO.File.ReadAllBytes(Info.Location)), 0, 4).Replace("-", "");
            }
            catch (Exception e) { Logger.LogDebug("Couldn't read this DLL for its build id: " + e.Message); }

            // Config.Bind returns the value already stored under this section and key, or writes
            // the default if there is none. Renaming a section or key therefore drops the player's
            // stored choice and falls back to the default.
            Connection = Config.Bind("Network", "ConnectVia", ConnectVia.Steam,
                "How to host and join. Steam: Steam friends, through Steam's relays (no address or port forwarding needed). IP: an IP address and UDP port (LAN, a VPN such as Tailscale, or a forwarded port).");
            Port = Config.Bind("Network", "Port", 8889, "UDP port used for hosting and joining by IP address.");
            LastHostAddress = Config.Bind("Network", "LastHostAddress", "127.0.0.1", "Last host address typed into the Join box.");
            Visibility = Config.Bind("Hosting", "WhoCanJoin", GameVisibility.FriendsOnly,
                "Hosting on Steam. FriendsOnly: your Steam friends see your game in their Co-op menu. Public: anyone with the mod sees it under Browse games. InviteOnly: only people you invite through Steam.");
            GameName = Config.Bind("Hosting", "GameName", "",
                "The name your game shows in the game browser. Empty: \"<your name>'s world\".");
            GamePassword = Config.Bind("Hosting", "Password", "", "A password players need to join your Steam game. Empty: none. Only a check made from it is sent, never the password itself. (Kept here as you typed it.)");
            AskBeforeJoining = Config.Bind("Hosting", "AskFirst", AskFirst.NotFriends,
                "Whether you're asked before someone comes in (Steam games). NotFriends: only for people who aren't your Steam friends. Everyone: for everyone. Nobody: off, never asked.");
            ActivityInChat = Config.Bind("Hosting", "ActivityInChat", ActivityShown.Everyone,
                "What other players build, take down and take from chests in your world, as lines in the chat. Everyone: everyone's chat shows them. HostOnly: only yours. Off: none (they're still in the co-op log).");
            // BepInEx keeps this value within 2 to 8, clamping anything outside that range,
            // whether it comes from the file or from code.
            MaxPlayers = Config.Bind("Hosting", "MaxPlayers", 4, new ConfigDescription(
                "Players in your world at most, you included.", new AcceptableValueRange<int>(2, 8)));
            Banned = Config.Bind("Hosting", "Banned", "",
                "Steam accounts that can't join your games, as steamid=name;steamid=name. Banning and unbanning are in the Co-op menu (Remove, and Settings).");
            OtherMods = Config.Bind("Hosting", "OtherMods", OtherModsRule.Any,
                "Which other BepInEx mods players joining your world may run. Any: whatever they like. SameAsMine: the same mods as yours, same versions. Approved: only the mods in ApprovedMods. None: no other mods. (Client-side mods, built into GK2 Co-op and listed on the Mods page, are always fine.) Mods that change the world run in one player's game only, so the worlds drift apart.");
            ApprovedMods = Config.Bind("Hosting", "ApprovedMods", "",
                "Mods players may run in your world when OtherMods is Approved, as guid=name;guid=name. Approving is easiest on the Co-op menu's Mods page.");
            // The key in the file is NonFriendsMay even though the field is named GuestsMay; the
            // stored setting is found by the key.
            GuestsMay = Config.Bind("Hosting", "NonFriendsMay", GuestRights.Everything,
                "What players who aren't your Steam friends may do in your world (over an IP address, everyone counts as one). Everything: anything a friend may. BuildNotTake: build, but not take down buildings or take from chests and stockpiles. LookOnly: none of the three. You can trust a player for the session in the Co-op menu's Players list.");
            SanityLimits = Config.Bind("Hosting", "SanityLimits", true,
                "Limits on what other players' games may do in your world, against a game changed to cheat: changes only near their own character, no more money, tech points or reputation a minute than play can earn, no hit stronger than the game's best weapon, no floods of messages or chat lines.");
            PlayersMayTeleport = Config.Bind("Hosting", "PlayersMayTeleport", TeleportRule.Everyone,
                "Whether other players may teleport to each other and to you (the Co-op menu's Go to). Everyone, FriendsOnly (not players who aren't your Steam friends; over IP everyone counts as one), or Nobody (only your own Bring and Go to).");
            BackUpSave = Config.Bind("Hosting", "BackUpSave", BackupRule.NonFriendsJoin,
                "A copy of your save before other players come into it, in \"GK2Coop backups\" in the game's save folder (the newest 10 kept, at most one every 10 minutes). NonFriendsJoin: before players who aren't your Steam friends (over IP: anyone). AnyoneJoins: before anyone. Never.");
            PlayerName = Config.Bind("Player", "Name", "", "Your name. Shown over your character, and the key the host saves your co-op character under. Required to host or join.");
            NewPartnerStart = Config.Bind("Player", "NewPartnerStartsWith", NewPartnerItems.Empty,
                "Host setting: what a player joining this save for the first time carries. Empty, or the game's new-game StarterKit.");
            ReturnToSavedSpot = Config.Bind("Player", "ReturnToSavedSpot", true,
                "When you join again, start where your character was when you left (if that area exists). Off: always start next to the host.");
            PersonalResources = Config.Bind("Economy", "PersonalResources", "energy,stamina,insanity",
                "Player resources each player keeps for themselves. Everything else (money, tech points, reputation, progression flags) is shared from the host. Use * at the start or end as a wildcard.");
            SharedCurrencies = Config.Bind("Economy", "SharedCurrencies", "money,tech_red,tech_green,tech_blue,happiness,*_REP",
                "Shared resources a joining player can change: what they earn or spend is applied to the host's total. Other shared values just follow the host.");
            // Spaces are removed before comparing, so "energy, stamina, insanity, happiness" also
            // matches. Only this exact list in this order is replaced, and any list the player has
            // edited is left alone.
            if (PersonalResources.Value.Replace(" ", "") == "energy,stamina,insanity,happiness")
                PersonalResources.Value = "energy,stamina,insanity";   // the old default fed the host's happiness to every guest
            // This is the matching half of the rewrite above: the old shared list without
            // happiness gains it, so once both rewrites have run, happiness counts as shared
            // rather than personal.
            if (SharedCurrencies.Value.Replace(" ", "") == "money,tech_red,tech_green,tech_blue,*_REP")
                SharedCurrencies.Value = "money,tech_red,tech_green,tech_blue,happiness,*_REP";   // the host's mood is the host's
            HostRunsWorld = Config.Bind("World", "HostRunsWorld", true,
                "Joining copies stop running villagers, zombies, conveyors, timed spawns and object deaths; the host's game runs them and the results are mirrored.");
            // Kept within 1 to 4 by BepInEx; a value of 2 makes each co-op day last twice as long
            // as the game's day.
            CoopDayLength = Config.Bind("World", "DayLength", 1f, new ConfigDescription(
                "Host setting: how long a day lasts while others are in your world, next to the game's (or what another mod such as GK2 Longer Days makes it). Alone, an open window pauses the world; in co-op it doesn't, so days go by faster. 1: as the game has it. 2: twice as long. Not while sleeping.",
                new AcceptableValueRange<float>(1f, 4f)));
            RecountBodies = Config.Bind("World", "RecountBodies", true,
                "Each time a save loads, set the morgue's unburied body count to the bodies actually in the world (the game's count can drift, and the donkey stops delivering when it says the morgue is full).");
            RescueBodies = Config.Bind("World", "RescueBodies", true,
                "When a body near you has fallen under the map, drop it again where the donkey drops bodies outside the morgue. The host's game does it (or yours alone).");
            // Kept within 0.3 to 1; at 0.6 each player icon is drawn at 60% of the game's size.
            MapMarkerScale = Config.Bind("UI", "MapMarkerScale", 0.6f, new ConfigDescription(
                "During co-op, the size of every player's icon on the map (yours too) next to the game's own size. 1: the game's.",
                new AcceptableValueRange<float>(0.3f, 1f)));
            // F9 is the default key for this setting.
            SettingsKey = Config.Bind("UI", "SettingsKey", KeyCode.F9, "Opens (and closes) the co-op settings. F8 opens the Co-op menu.");
            VerboseLogging = Config.Bind("Debug", "VerboseLogging", true,
                "Write detailed co-op events and a state snapshot every 2 seconds to BepInEx/GK2Coop-logs.");
            RequireBothPlayers = Config.Bind("Story", "RequireBothPlayers", false,
                "The host can only start NPC conversations (quests, turn-ins) when every partner is nearby.");
            PartnerRadius = Config.Bind("Story", "PartnerRadius", 8f, "How close (in meters) everyone must be to the NPC for a story conversation.");
            StoryGateScope = Config.Bind("Story", "Scope", StoryScope.NpcsOnly, "Which interactions count as story: NPCs only, or every scripted object.");
            ClientTalksRunOnHost = Config.Bind("Story", "ClientTalksRunOnHost", true,
                "When the joining player talks to an NPC, run the conversation in the host's game (so quest progress is saved).");
            WatchHostScenes = Config.Bind("Story", "WatchHostScenes", true,
                "Lock the joining player and point their camera at the host during the host's cutscenes and scripted scenes.");
            StandInForHost = Config.Bind("Story", "StandInForHost", true,
                "During the host's story scenes, the joining player's character takes the host's place and look (in the host's area), so they see the scene exactly as the host does: speech bubbles, answer menus, the wisp, the camera, fades and lighting.");
            WatchNearbyInPlace = Config.Bind("Story", "WatchNearbyInPlace", true,
                "A partner already in the host's area watches the host's scenes from where they stand (their camera follows the host's; the host's character plays the scene) instead of standing in for the host. Off: they always stand in.");
            TeleportDistance = Config.Bind("Story", "TeleportDistance", 12f,
                "When a host scene starts, bring the joining player next to the host if they're farther than this (same area only).");
            MirrorSpeech = Config.Bind("Story", "MirrorSpeech", true, "Show the host's dialogue bubbles in the joining player's game.");
            ChatEnabled = Config.Bind("Chat", "Enabled", true, "The chat box in the bottom left of the screen during co-op (Enter to type).");
            ChatOverHeads = Config.Bind("Chat", "OverHeads", true, "Show chat messages, and a bubble while someone types, over the players' heads.");
            ChatFadeAfter = Config.Bind("Chat", "FadeAfter", 8f, "Seconds the newest chat lines stay before the box fades. 0: it never fades.");
            ChatWhenFaded = Config.Bind("Chat", "WhenFaded", ChatFaded.Hidden, "What a faded chat box shows. Hidden: nothing. Faint: the newest lines, dimmed.");
            ChatStory = Config.Bind("Chat", "StoryLines", ChatStoryLines.WhenNotWatching,
                "The story in the chat. Off; Choices (the answers picked in conversations); WhenNotWatching (those, and the host's lines while you aren't watching their scene); Always (every line, your own scenes too).");
            ChatKey = Config.Bind("Chat", "Key", KeyCode.Return, "The key that opens the chat box and sends a message. The keypad's Enter works too while this is Return.");
            ChatGamepadButtons = Config.Bind("Chat", "GamepadButtons", "JoystickButton8+JoystickButton9", "Gamepad buttons pressed together that open the chat box, as Unity names them (JoystickButton8+JoystickButton9: both sticks pressed in, on an Xbox-style pad). Steam's keyboard comes up to type with in Big Picture and on a Steam Deck; B closes the box. Empty: no gamepad button.");
            // A new config file reads 0 here, so both rewrites below run, but they only set values
            // equal to the defaults. Once the version is stored as 2 they never run again for that
            // file, and the player's later choices stick.
            SettingsVersion = Config.Bind("Advanced", "SettingsVersion", 0, "Used by the mod to update its defaults once. Leave it as it is.");
            if (SettingsVersion.Value < 1) RequireBothPlayers.Value = false;   // 0.1.2 turned both-players gating on; 0.1.3 made it optional
            if (SettingsVersion.Value < 2) WatchNearbyInPlace.Value = true;    // new: a partner nearby watches the host's scenes in place
            // Any further one-time rewrite needs its own check below a higher number, and this
            // stored value has to be raised to that number.
            SettingsVersion.Value = 2;

            // The log is started before ApplyPatches and before the final message, because both of
            // those report through CoopLog.
            CoopLog.Init();
            ApplyPatches();

            // The object is created only after the patches are applied, so CoopRunner starts with
            // the patches and settings already in place.
            var go = new GameObject("GK2Coop");
            // DontDestroyOnLoad keeps the runner alive across scene loads, so co-op state isn't
            // lost when the game changes scenes.
            DontDestroyOnLoad(go);
            // HideAndDontSave keeps the object out of the hierarchy, keeps it from being saved
            // with a scene, and stops Unity from unloading it as unused.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<CoopRunner>();
            // This message reports the same Release and BuildId that two players compare to check
            // that their DLLs match.
            CoopLog.Info($"GK2 Co-op {Release} (build {BuildId}) loaded. Open the Co-op menu from the main menu, the pause menu or F8. Debug log: {CoopLog.FilePath}");
        }

        /// <summary>
        /// Each patch class gets its own class processor, so one class that fails to patch is
        /// logged and skipped while the rest are still applied.
        /// </summary>
        private static void ApplyPatches()
        {
            var harmony = new Harmony(Guid);
            // Passing false means only a [HarmonyPatch] attribute placed on the type itself
            // counts. A class whose only HarmonyPatch attributes are on its methods is not found
            // here, and neither is one that gets the attribute by inheritance. GetTypes also
            // returns nested types, so a patch class nested inside another class is included.
            var types = typeof(Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
            int count = 0;
            foreach (var t in types)
            {
                try
                {
                    // Patch applies every prefix, postfix and other patch method declared in the
                    // class; it throws if a target method can't be found.
                    harmony.CreateClassProcessor(t).Patch();
                    // Only classes that patched without an exception are counted.
                    count++;
                }
                catch (Exception e)
                {
                    // The exception is logged along with the class name, and the loop moves on to
                    // the next class.
                    CoopLog.Error($"Patch {t.Name} failed", e);
                }
            }
            // Comparing this count with the number of patch classes shows how many failed; the
            // count is logged even when it is 0.
            CoopLog.Info($"Applied {count} patch groups.");

        }

    }
}
