/*
 * Starts the co-op plugin. Awake binds every host, join, chat, story, world and UI setting to
 * BepInEx's config file, brings older saved values up to the current defaults, then starts
 * logging, applies every Harmony patch class in this assembly and creates a persistent object
 * carrying CoopRunner. The static ConfigEntry fields are the shared state that other co-op code
 * reads. PreorderReward is a depth counter that two GameSave patches raise and lower around the
 * game's pre-order check in a joining player's game. While that counter is raised, two more
 * patches block world-object removal and the bathhouse spawn script, so only the outfit changes.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// BepInEx identifies the plugin by the Guid, Name and Version in this attribute. Guid also
    /// names the Harmony instance in ApplyPatches, so changing it changes both.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.gk2coop.prototype";
        public const string Name = "GK2 Co-op";
        public const string Version = "1.3.1";
        public const string Playtest = "";
        /// <summary>
        /// This is Version alone when Playtest has no text; otherwise the label is appended, so a
        /// Playtest of "2" would give "1.3.1 playtest 2". It goes into the load message at the end
        /// of Awake.
        /// </summary>
        public static string Release => Playtest.Length > 0 ? Version + " playtest " + Playtest : Version;

        /// <summary>
        /// Set first thing in Awake, before anything that may log through it, including the catch
        /// around the build id.
        /// </summary>
        internal static ManualLogSource Log;
        // Hash of this DLL (set in Awake), shown in the log next to the version.
        public static string BuildId { get; private set; } = "?";

        /// <summary>
        /// Each entry is filled by a Config.Bind call in Awake and is null until then, so no code
        /// may read .Value before the plugin has woken. The values persist in BepInEx's config file
        /// between runs.
        /// </summary>
        internal static ConfigEntry<ConnectVia> Connection;
        internal static ConfigEntry<int> Port;
        internal static ConfigEntry<string> LastHostAddress;
        internal static ConfigEntry<string> PlayerName;
        internal static ConfigEntry<bool> VerboseLogging;
        internal static ConfigEntry<int> SettingsVersion;
        internal static ConfigEntry<bool> RequireBothPlayers;
        internal static ConfigEntry<float> PartnerRadius;
        internal static ConfigEntry<StoryScope> StoryGateScope;
        internal static ConfigEntry<bool> ClientTalksRunOnHost;
        internal static ConfigEntry<bool> WatchHostScenes;
        internal static ConfigEntry<bool> StandInForHost;
        internal static ConfigEntry<bool> WatchNearbyInPlace;
        internal static ConfigEntry<float> TeleportDistance;
        internal static ConfigEntry<bool> MirrorSpeech;
        internal static ConfigEntry<bool> HostRunsWorld;
        internal static ConfigEntry<float> CoopDayLength;
        internal static ConfigEntry<bool> RecountBodies;
        internal static ConfigEntry<bool> RescueBodies;
        internal static ConfigEntry<NewPartnerItems> NewPartnerStart;
        internal static ConfigEntry<bool> ReturnToSavedSpot;
        internal static ConfigEntry<string> PersonalResources;
        internal static ConfigEntry<string> SharedCurrencies;
        internal static ConfigEntry<bool> ChatEnabled;
        internal static ConfigEntry<bool> ChatOverHeads;
        internal static ConfigEntry<float> ChatFadeAfter;
        internal static ConfigEntry<ChatFaded> ChatWhenFaded;
        internal static ConfigEntry<ChatStoryLines> ChatStory;
        internal static ConfigEntry<KeyCode> ChatKey;
        internal static ConfigEntry<string> ChatGamepadButtons;
        internal static ConfigEntry<KeyCode> SettingsKey;
        // Private games and what partners may do in yours.
        internal static ConfigEntry<GameVisibility> Visibility;
        internal static ConfigEntry<string> GameName;
        internal static ConfigEntry<string> GamePassword;
        internal static ConfigEntry<AskFirst> AskBeforeJoining;
        internal static ConfigEntry<int> MaxPlayers;
        internal static ConfigEntry<string> Banned;
        internal static ConfigEntry<OtherModsRule> OtherMods;
        internal static ConfigEntry<string> ApprovedMods;
        internal static ConfigEntry<GuestRights> GuestsMay;
        internal static ConfigEntry<bool> SanityLimits;
        internal static ConfigEntry<TeleportRule> PlayersMayTeleport;
        internal static ConfigEntry<BackupRule> BackUpSave;
        internal static ConfigEntry<ActivityShown> ActivityInChat;
        // How large every player's icon is on the map while people are in your world, next to
        // the game's own size. 1 is the game's.
        internal static ConfigEntry<float> MapMarkerScale;

        /// <summary>
        /// Unity calls this once when the plugin loads. The order matters: settings, then their
        /// upgrades, then logging, patches and finally the runner that uses them.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            try
            {
                // Hashes the DLL file on disk and keeps its first 4 bytes. BitConverter turns them
                // into text such as "AB-CD-EF-01", and removing the dashes leaves 8 hex
                // characters. If the file can't be read, BuildId stays "?" and loading carries on.
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    BuildId = BitConverter.ToString(sha.ComputeHash(System.IO.File.ReadAllBytes(Info.Location)), 0, 4).Replace("-", "");
            }
            catch (Exception e) { Log.LogDebug("Couldn't read this DLL for its build id: " + e.Message); }

            // Each Bind loads the saved value if the file has one, and otherwise writes this
            // default. Section and key together are the entry's name in the file, so renaming
            // either stops the old saved value being read.
            Connection = Config.Bind("Network", "ConnectVia", ConnectVia.Steam,
                "How to host and join. Steam: Steam friends, through Steam's relays (no address or port forwarding needed). IP: an IP address and UDP port (LAN, a VPN such as Tailscale, or a forwarded port).");
            Port = Config.Bind("Network", "Port", 8889, "UDP port used for hosting and joining by IP address.");
            LastHostAddress = Config.Bind("Network", "LastHostAddress", "127.0.0.1", "Last host address typed into the Join box.");
            PlayerName = Config.Bind("Player", "Name", "",
                "Your name. Shown over your character, and the key the host saves your co-op character under. Required to host or join.");
            NewPartnerStart = Config.Bind("Player", "NewPartnerStartsWith", NewPartnerItems.Empty,
                "Host setting: what a player joining this save for the first time carries. Empty, or the game's new-game StarterKit.");
            ReturnToSavedSpot = Config.Bind("Player", "ReturnToSavedSpot", true,
                "When you join again, start where your character was when you left (if that area exists). Off: always start next to the host.");

            Visibility = Config.Bind("Hosting", "WhoCanJoin", GameVisibility.FriendsOnly,
                "Hosting on Steam. FriendsOnly: your Steam friends see your game in their Co-op menu. Public: anyone with the mod sees it under Browse games. InviteOnly: only people you invite through Steam.");
            GameName = Config.Bind("Hosting", "GameName", "",
                "The name your game shows in the game browser. Empty: \"<your name>'s world\".");
            GamePassword = Config.Bind("Hosting", "Password", "",
                "A password players need to join your Steam game. Empty: none. Only a check made from it is sent, never the password itself. (Kept here as you typed it.)");
            AskBeforeJoining = Config.Bind("Hosting", "AskFirst", AskFirst.NotFriends,
                "Whether you're asked before someone comes in (Steam games). NotFriends: only for people who aren't your Steam friends. Everyone: for everyone. Nobody: off, never asked.");
            ActivityInChat = Config.Bind("Hosting", "ActivityInChat", ActivityShown.Everyone,
                "What other players build, take down and take from chests in your world, as lines in the chat. Everyone: everyone's chat shows them. HostOnly: only yours. Off: none (they're still in the co-op log).");
            // AcceptableValueRange makes BepInEx clamp any value outside 2 to 8, whether read from
            // the file or set later, so a typed 20 becomes 8.
            MaxPlayers = Config.Bind("Hosting", "MaxPlayers", 4,
                new ConfigDescription("Players in your world at most, you included.", new AcceptableValueRange<int>(2, 8)));
            Banned = Config.Bind("Hosting", "Banned", "",
                "Steam accounts that can't join your games, as steamid=name;steamid=name. Banning and unbanning are in the Co-op menu (Remove, and Settings).");
            OtherMods = Config.Bind("Hosting", "OtherMods", OtherModsRule.Any,
                "Which other BepInEx mods players joining your world may run. Any: whatever they like. SameAsMine: the same mods as yours, same versions. Approved: only the mods in ApprovedMods. None: no other mods. (Client-side mods, built into GK2 Co-op and listed on the Mods page, are always fine.) Mods that change the world run in one player's game only, so the worlds drift apart.");
            ApprovedMods = Config.Bind("Hosting", "ApprovedMods", "",
                "Mods players may run in your world when OtherMods is Approved, as guid=name;guid=name. Approving is easiest on the Co-op menu's Mods page.");
            GuestsMay = Config.Bind("Hosting", "NonFriendsMay", GuestRights.Everything,
                "What players who aren't your Steam friends may do in your world (over an IP address, everyone counts as one). Everything: anything a friend may. BuildNotTake: build, but not take down buildings or take from chests and stockpiles. LookOnly: none of the three. You can trust a player for the session in the Co-op menu's Players list.");
            SanityLimits = Config.Bind("Hosting", "SanityLimits", true,
                "Limits on what other players' games may do in your world, against a game changed to cheat: changes only near their own character, no more money, tech points or reputation a minute than play can earn, no hit stronger than the game's best weapon, no floods of messages or chat lines.");
            PlayersMayTeleport = Config.Bind("Hosting", "PlayersMayTeleport", TeleportRule.Everyone,
                "Whether other players may teleport to each other and to you (the Co-op menu's Go to). Everyone, FriendsOnly (not players who aren't your Steam friends; over IP everyone counts as one), or Nobody (only your own Bring and Go to).");
            BackUpSave = Config.Bind("Hosting", "BackUpSave", BackupRule.NonFriendsJoin,
                "A copy of your save before other players come into it, in \"GK2Coop backups\" in the game's save folder (the newest 10 kept, at most one every 10 minutes). NonFriendsJoin: before players who aren't your Steam friends (over IP: anyone). AnyoneJoins: before anyone. Never.");
            PersonalResources = Config.Bind("Economy", "PersonalResources",
                "energy,stamina,insanity",
                "Player resources each player keeps for themselves. Everything else (money, tech points, reputation, progression flags) is shared from the host. Use * at the start or end as a wildcard.");
            SharedCurrencies = Config.Bind("Economy", "SharedCurrencies",
                "money,tech_red,tech_green,tech_blue,happiness,*_REP",
                "Shared resources a joining player can change: what they earn or spend is applied to the host's total. Other shared values just follow the host.");
            // Configs written by earlier builds carry the old defaults; catch their values up to these.
            if (PersonalResources.Value.Replace(" ", "") == "energy,stamina,insanity,happiness") PersonalResources.Value = "energy,stamina,insanity";
            // Together with the line above, this moves happiness from the personal list to the
            // shared one. Both lines compare with spaces removed, so an old default typed with
            // spaces still matches, while any other custom list is kept as it is.
            if (SharedCurrencies.Value.Replace(" ", "") == "money,tech_red,tech_green,tech_blue,*_REP") SharedCurrencies.Value = "money,tech_red,tech_green,tech_blue,happiness,*_REP";
            HostRunsWorld = Config.Bind("World", "HostRunsWorld", true,
                "Joining copies stop running villagers, zombies, conveyors, timed spawns and object deaths; the host's game runs them and the results are mirrored.");
            // Clamped to 1 to 4, so a day can be lengthened up to four times but never shortened
            // below the game's length.
            CoopDayLength = Config.Bind("World", "DayLength", 1f,
                new ConfigDescription("Host setting: how long a day lasts while others are in your world, next to the game's (or what another mod such as GK2 Longer Days makes it). Alone, an open window pauses the world; in co-op it doesn't, so days go by faster. 1: as the game has it. 2: twice as long. Not while sleeping.",
                    new AcceptableValueRange<float>(1f, 4f)));
            RecountBodies = Config.Bind("World", "RecountBodies", true,
                "Each time a save loads, set the morgue's unburied body count to the bodies actually in the world (the game's count can drift, and the donkey stops delivering when it says the morgue is full).");
            RescueBodies = Config.Bind("World", "RescueBodies", true,
                "When a body near you has fallen under the map, drop it again where the donkey drops bodies outside the morgue. The host's game does it (or yours alone).");
            // Clamped to 0.3 to 1.0 with 0.6 as the default, so icons can shrink but never grow
            // past the game's own size.
            MapMarkerScale = Config.Bind("UI", "MapMarkerScale", 0.6f,
                new ConfigDescription("During co-op, the size of every player's icon on the map (yours too) next to the game's own size. 1: the game's.",
                    new AcceptableValueRange<float>(0.3f, 1.0f)));
           SettingsKey = Config.Bind("UI", "SettingsKey", KeyCode.F9, "Opens (and closes) the co-op settings. F8 opens the Co-op menu.");
            VerboseLogging = Config.Bind("Debug", "VerboseLogging", true,
                "Write detailed co-op events and a state snapshot every 2 seconds to BepInEx/GK2Coop-logs.");
            RequireBothPlayers = Config.Bind("Story", "RequireBothPlayers", false,
                "The host can only start NPC conversations (quests, turn-ins) when every partner is nearby.");
            PartnerRadius = Config.Bind("Story", "PartnerRadius", 8f,
                "How close (in meters) everyone must be to the NPC for a story conversation.");
            StoryGateScope = Config.Bind("Story", "Scope", StoryScope.NpcsOnly,
                "Which interactions count as story: NPCs only, or every scripted object.");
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
            ChatGamepadButtons = Config.Bind("Chat", "GamepadButtons", "JoystickButton8+JoystickButton9",
                "Gamepad buttons pressed together that open the chat box, as Unity names them (JoystickButton8+JoystickButton9: both sticks pressed in, on an Xbox-style pad). Steam's keyboard comes up to type with in Big Picture and on a Steam Deck; B closes the box. Empty: no gamepad button.");
            SettingsVersion = Config.Bind("Advanced", "SettingsVersion", 0, "Used by the mod to update its defaults once. Leave it as it is.");

            // Settings written before version 1 get the story gate turned off.
            if (SettingsVersion.Value < 1) RequireBothPlayers.Value = false;
            // Settings written before version 2 watch nearby scenes from where the partner stands.
            if (SettingsVersion.Value < 2 && !WatchNearbyInPlace.Value) WatchNearbyInPlace.Value = true;
            // Written after the two checks above, so each upgrade runs only once. A file at 0 gets
            // both upgrades, one at 1 gets only the second, and one at 2 gets neither. A further
            // upgrade would need a higher number here and its own check above it.
            SettingsVersion.Value = 2;

            // Logging starts before patching because ApplyPatches reports each failure, and the
            // final count, through CoopLog.
            CoopLog.Init();
            ApplyPatches();
            // DontDestroyOnLoad keeps this object, and its CoopRunner, alive across scene loads.
            // HideAndDontSave keeps it out of the hierarchy and out of saved scenes. The runner is
            // added last, once settings and patches exist.
            var go = new GameObject("GK2Coop");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<CoopRunner>();
            CoopLog.Info("GK2 Co-op " + Release + " (build " + BuildId + ") loaded. Open the Co-op menu from the main menu, the pause menu or F8. Debug log: " + CoopLog.FilePath);
        }

        private static void ApplyPatches()
        {
            var harmony = new Harmony(Guid);
            // Only types that carry HarmonyPatch directly are picked, because inherit is false.
            // Every patch class in this file qualifies, since each has the attribute on the class.
            var patchClasses = typeof(Plugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
            int n = 0;
            foreach (var t in patchClasses)
            {
                // Each class is patched on its own, so one failing target is logged and the rest
                // still apply. n counts only successes, so the log can report fewer groups than
                // there are patch classes.
                try { harmony.CreateClassProcessor(t).Patch(); n++; }
                catch (Exception e) { CoopLog.Error("Patch " + t.Name + " failed", e); }
            }
            CoopLog.Info($"Applied {n} patch groups.");
        }
    }

    /// <summary>
    /// While the game's pre-order check runs in a joining player's game, only the outfit is
    /// theirs: the host's world keeps its bathhouse as it is. Host and solo are untouched.
    /// </summary>
    static class PreorderReward
    {
        /// <summary>
        /// Counts the pre-order calls now running in a joining player's game. A counter rather than
        /// a flag keeps OnlyOutfit true if one call runs inside the other.
        /// </summary>
        static int depth;
        public static bool OnlyOutfit => depth > 0;

        /// <summary>
        /// Returns false without counting unless this game is the joining player's, so host and
        /// solo never raise the depth. The caller must keep the result and pass it to a matching
        /// End.
        /// </summary>
        public static bool Begin(string what)
        {
            if (CoopSession.Role != CoopRole.Client) return false;
            depth++;
            CoopLog.Info("The game's pre-order check " + what + " here: only the outfit is ours; the host's world keeps its bathhouse as it is.");
            return true;
        }
        /// <summary>
        /// Clamped at zero so a stray End can't push the depth negative. A negative depth would
        /// leave OnlyOutfit false even through the next Begin: -1 rises only to 0.
        /// </summary>
        public static void End() => depth = Math.Max(0, depth - 1);
    }

    [HarmonyPatch(typeof(GameSave), "TryRemovePreorderReward")]
    static class PartnerKeepsHostsBathhouse
    {
        /// <summary>
        /// __state carries Begin's answer from Prefix to Finalizer. A Harmony finalizer runs even
        /// when the original throws, so the depth always comes back down. Example: in a joining
        /// game the depth goes 0 to 1, the original runs, then the finalizer takes it from 1 to 0.
        /// On the host, Begin returns false and the finalizer does nothing.
        /// </summary>
        static void Prefix(out bool __state) => __state = PreorderReward.Begin("takes the reward away");
        static void Finalizer(bool __state) { if (__state) PreorderReward.End(); }
    }

    [HarmonyPatch(typeof(GameSave), "GivePreorderReward")]
    static class PartnerBuildsNoBathhouse
    {
        /// <summary>
        /// The giving side uses the same pairing, so both pre-order entry points raise the depth
        /// for exactly as long as the game's own method runs.
        /// </summary>
        static void Prefix(out bool __state) => __state = PreorderReward.Begin("gives the reward");
        static void Finalizer(bool __state) { if (__state) PreorderReward.End(); }
    }

    // While a joining player's pre-order check runs, it removes nothing from the world.
    [HarmonyPatch(typeof(WorldData), "RemoveWgoDataFromGameScene", new Type[] { typeof(WgoData), typeof(bool) })]
    static class PreorderCheckLeavesHostsWorld
    {
        // Very high priority puts this prefix ahead of other patches on the same method. Returning
        // false skips the game's removal only while the check is running; otherwise true lets
        // normal play remove objects as usual.
        [HarmonyPriority(Priority.VeryHigh)]
        static bool Prefix(WgoData wgoData)
        {
            if (!PreorderReward.OnlyOutfit) return true;
            // wgoData may be null here. The ?. turns that into an empty id in the message instead
            // of an exception.
            CoopLog.Info("Kept the host's " + wgoData?.id + " in our world.");
            return false;
        }
    }

    /// <summary>
    /// Only this overload, which takes a script name and a callback, is patched.
    /// </summary>
    [HarmonyPatch(typeof(GameScriptUtility), "RunGlobalScript", new Type[] { typeof(string), typeof(System.Action) })]
    static class PreorderCheckSpawnsNoBathhouse
    {
        static bool Prefix(string globalScriptName)
        {
            // This is an exact, case-sensitive match. Only the bathhouse spawn script is skipped
            // during the check; every other global script, and this one outside the check, runs
            // normally.
            if (!PreorderReward.OnlyOutfit || globalScriptName != "DLC_BathhouseSpawn") return true;
            CoopLog.Info("Left the bathhouse to the host's world (no bathhouse of our own).");
            return false;
        }
    }
}
