/*
 * Decides whether a joining player's mods fit the host's rule for other mods. Ours gathers the
 * local mods from the BepInEx chainloader and from the framework and outside mod lists; Write and
 * Read carry such a list over the network, capped in count and in text length. The host records
 * each player's list with Note, so mods it has seen can be offered for approval. Problem first
 * rejects any host-only mod, then applies the configured rule (any, approved, none or same as the
 * host) to what remains after client-side and host-only mods are removed. Approvals live in one
 * config string of guid=name pairs that is parsed afresh on each use, and LobbyValue and Describe
 * turn the rule into lobby text and back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Unity.Netcode;

namespace GK2Coop
{
    /// <summary>
    /// Each player's other mods, checked against the host's rule for its world.
    /// Mods that only change what a player sees are left out of the comparison;
    /// mods that run in the host's game for everyone must be turned off by a joining player.
    /// </summary>
    internal static class ModCheck
    {
        /// <summary>
        /// Cap on mods per list: Write sends at most the first 200, and Read stops after 200
        /// whatever count it reads.
        /// </summary>
        private const int MostMods = 200;
        /// <summary>
        /// Longest guid, name or version kept, in characters; anything longer is truncated by Cut.
        /// </summary>
        private const int LongestText = 120;

        /// <summary>client-side mod to its name, keyed by guid.</summary>
        public static readonly IReadOnlyDictionary<string, string> ClientSide = new Dictionary<string, string>
        {
            // ----- client-side, told apart because the host's game doesn't require it -----
            ["com.gk2perf.performance"] = "GK2 Performance",
            ["com.gk2bodycount.recount"] = "GK2 Body Count Fix",
            ["ru.kestrel7.gk2.framework"] = "GK2 Mod Framework",
            ["gk2.hudnumbers"] = "GK2 HUD Numbers",
            ["plover.gk2.smartinventoryfilter"] = "Smart Inventory Filter",
            ["plover.gk2.smartinventoryfilter.framework"] = "Smart Inventory Filter - GK2 Framework Integration",
            ["gk2.whattimeisit"] = "What Time Is It",
            ["com.heron42.gk2.whobuysthis"] = "Who Buys This?",
            ["u100001.gk2.mapmarkers"] = "Map Markers",
            ["br.wren.gk2.recipepin"] = "Pin My Recipe",
            ["gk2.codex"] = "GK2 Codex",
            ["gk2.shoppinglist"] = "GK2 Shopping List",
            ["gk2.thoughtfulweek"] = "GK2 Thoughtful Week",
            ["de.finch9.gk2.craftmax"] = "Craft Max",
            ["finch9.GK2LaboratoryFolioHelper"] = "GK2 Known Formula Helper",
            ["de.finch9.gk2.queuecount"] = "GK2 Queue Count",
            ["gk2.storagefilter"] = "Storage Filter",
            ["IceBoxStudio.GraveyardKeeper2.ModSettingsMenu"] = "Mod Settings Menu",
            ["IceBoxStudio.GraveyardKeeper2.LocalizationAPI"] = "GK2 Localization API",
            ["lark3.gk2.alwaysshowscience"] = "Always Show Tech Points",
            ["local.gk2.alchemyrecipebook"] = "GK2 Alchemy Recipe Book",
            ["gk2.corpseinspector"] = "GK2 Corpse Inspector",
            ["tern.gk2.questtracker"] = "Quest Tracker",
            ["egret.gk2.runeresearchtracker"] = "Rune Research Tracker",
            ["swift.gk2.vanillaquestjournal"] = "Vanilla Quest Journal",
            ["de.robin.gk2.weeklyoverview"] = "Weekly Overview",
            ["com.gk2codex.dailyreminders"] = "Keeper's Daily Reminders",
            ["ru.kestrel7.gk2.ultrawidefix"] = "GK2 Ultrawide Fix",
            ["com.crane.SkipAutopsyConfirmation"] = "Skip Autopsy Confirmation",
            ["com.crane.SkipAutopsyConfirmation.bridge"] = "Skip Autopsy Confirmation (bridge)",
            ["gk2.performance"] = "GK2 Performance (gk2.performance)",
            ["osprey.gk2.performance"] = "Osprey FPS Boost",
            ["ibis13.gk2.instanttransitions"] = "Instant Transitions",
            ["gk2.fasterdoors"] = "GK2 Faster Doors",
        };

        /// <summary>mod that runs in the host's game for everyone: a joining player turns it off.</summary>
        public static readonly IReadOnlyDictionary<string, string> HostOnly = new Dictionary<string, string>
        {
            ["Gannet.GraveyardKeeperTwo.LivingTown"] = "Gannet Living Town",
            ["com.gk2mod.autostationservice"] = "Auto Station Service",
            ["com.puffin.gk2.zombiecompost"] = "Zombie Compost Gardener",
            ["gk2.ZombieCare"] = "Zombie Care",
            ["gk2.ClerkDesk"] = "Clerk Desk",
            ["gk2.ReporterDesk"] = "Reporter Desk",
        };

        /// <summary>
        /// A null guid is never client-side; the lookup uses the dictionary's default comparer, so
        /// it is case-sensitive.
        /// </summary>
        public static bool IsClientSide(string guid) => guid != null && ClientSide.ContainsKey(guid);

        /// <summary>Client-side and host-only mods left out of the count.</summary>
        public static List<Mod> Counted(IEnumerable<Mod> mods) => mods.Where(m => !IsClientSide(m.Guid) && !HostOnly.ContainsKey(m.Guid)).ToList();

        /// <summary>
        /// Value type, so lists of it hold copies and changing one entry doesn't change another
        /// list's entry.
        /// </summary>
        internal struct Mod
        {
            /// <summary>
            /// Version is an empty string when unknown, and ToString then shows the name alone.
            /// </summary>
            public string Guid, Name, Version;
            public override string ToString() => string.IsNullOrEmpty(Version) ? Name : Name + " " + Version;
        }

        /// <summary>What's here, plugins first, then the frameworks that have no plugin in the loader to find, sorted by name.</summary>
        public static List<Mod> Ours()
        {
            var mods = new List<Mod>();
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                var metadata = info?.Metadata;
                // The co-op plugin's own guid is skipped, so it never appears in any comparison.
                if (metadata == null || metadata.GUID == Plugin.Guid) continue;
                mods.Add(new Mod { Guid = metadata.GUID, Name = metadata.Name ?? metadata.GUID, Version = metadata.Version?.ToString() ?? "" });
            }
            // Framework and outside mods are added only when their guid isn't already listed, so a
            // chainloader entry wins over either, and a framework entry wins over an outside one.
            mods.AddRange(FrameworkMods.Read().Where(f => !mods.Any(m => m.Guid == f.Guid)));
            mods.AddRange(OutsideMods.Read().Where(o => !mods.Any(m => m.Guid == o.Guid)));
            // Sorted by name ignoring case; the sort is stable, so equal names keep their
            // gathering order.
            return mods.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Wire layout: an int count, then guid, name and version strings for each mod, in that
        /// order; Read expects exactly this.
        /// </summary>
        public static void Write(ref FastBufferWriter writer, List<Mod> mods)
        {
            mods = mods.Take(MostMods).ToList();
            writer.WriteValueSafe(mods.Count);
            foreach (var m in mods)
            {
                CoopMessages.WriteString(ref writer, Cut(m.Guid));
                CoopMessages.WriteString(ref writer, Cut(m.Name));
                CoopMessages.WriteString(ref writer, Cut(m.Version));
            }
        }

        public static List<Mod> Read(ref FastBufferReader reader)
        {
            // Fewer than four bytes left means the sender put no mod list in the message. The null
            // result is what Problem reports as needing a newer co-op version.
            if (reader.Position + 4 > reader.Length) return null;
            reader.ReadValueSafe(out int count);
            var mods = new List<Mod>();
            // The loop stops at 200 even if the count says more, and any further entries stay
            // unread.
            for (int i = 0; i < count && i < MostMods; i++)
            {
                var guid = Cut(CoopMessages.ReadString(ref reader));
                var name = Cut(CoopMessages.ReadString(ref reader));
                var version = Cut(CoopMessages.ReadString(ref reader));
                // Empty guids and the co-op plugin's own guid are dropped, matching Ours.
                if (string.IsNullOrEmpty(guid) || guid == Plugin.Guid) continue;
                // A missing name falls back to the guid, so lists and messages always show
                // something.
                mods.Add(new Mod { Guid = guid, Name = string.IsNullOrEmpty(name) ? guid : name, Version = version ?? "" });
            }
            return mods;
        }

        private static string Cut(string text)
        {
            // Null becomes an empty string, so a missing field is sent and read as empty rather
            // than null.
            text ??= "";
            return text.Length <= LongestText ? text : text.Substring(0, LongestText);
        }

        // The host keeps what each player has, so the panel can offer those mods for approval.
        public static IReadOnlyDictionary<string, Mod> Seen => seen;
        /// <summary>
        /// Lists per client id. The seen dictionary merges every mod ever noted by guid and is
        /// emptied by neither Forget nor Reset.
        /// </summary>
        private static readonly Dictionary<ulong, List<Mod>> playerMods = new Dictionary<ulong, List<Mod>>();
        private static readonly Dictionary<string, Mod> seen = new Dictionary<string, Mod>();

        /// <summary>
        /// Null when no list was noted for that client, or after a null list removed it.
        /// </summary>
        public static List<Mod> ModsOf(ulong clientId) => playerMods.TryGetValue(clientId, out var mods) ? mods : null;

        public static void Note(ulong clientId, List<Mod> mods)
        {
            // A null list means the player sent none, so any earlier record of theirs is dropped.
            if (mods == null) { playerMods.Remove(clientId); return; }
            playerMods[clientId] = mods;
            // A later note of the same guid replaces the stored name and version.
            foreach (var m in mods) seen[m.Guid] = m;
        }

        public static void Forget(ulong clientId) => playerMods.Remove(clientId);

        /// <summary>
        /// Only the per-player lists are cleared; the seen mods stay available for approval.
        /// </summary>
        public static void Reset() => playerMods.Clear();

        /// <summary>guid = name, for every mod that may join.</summary>
        public static Dictionary<string, string> Approved()
        {
            // Parses the config string. For example, "a.b=Foo; c.d" gives a.b to Foo and c.d to
            // c.d, since an entry without '=' uses its guid as its name. Blank entries are
            // skipped, and a repeated guid keeps its last name.
            var map = new Dictionary<string, string>();
            foreach (var entry in (Plugin.ApprovedMods.Value ?? "").Split(';'))
            {
                var equals = entry.IndexOf('=');
                var guid = (equals >= 0 ? entry.Substring(0, equals) : entry).Trim();
                if (guid.Length > 0) map[guid] = equals >= 0 ? entry.Substring(equals + 1).Trim() : guid;
            }
            return map;
        }

        /// <summary>
        /// The config string is parsed again on every call.
        /// </summary>
        public static bool IsApproved(string guid) => Approved().ContainsKey(guid);

        public static void SetApproved(Mod mod, bool approved)
        {
            var map = Approved();
            // Clean swaps ';' and '=' for spaces, so the stored name can't split an entry when the
            // string is parsed back.
            if (approved) map[mod.Guid] = Clean(mod.Name);
            else map.Remove(mod.Guid);
            // The whole string is rewritten from the map, in dictionary order.
            Plugin.ApprovedMods.Value = string.Join(";", map.Select(p => p.Key + "=" + p.Value));
            CoopLog.Info($"{mod} is {(approved ? "approved" : "no longer approved")} for your games.");
        }

        private static string Clean(string name) => (name ?? "").Replace(";", " ").Replace("=", " ").Trim();

        /// <summary>Why a player with these mods can't join this world: null when they may.</summary>
        public static string Problem(List<Mod> theirs)
        {
            // Host-only mods block a join under every rule, before the rule itself is read.
            var hostOnly = theirs?.Where(m => HostOnly.ContainsKey(m.Guid)).ToList();
            if (hostOnly != null && hostOnly.Count > 0) return $"turn off {List(hostOnly)}: the host's game runs that for everyone in its world";

            var rule = Plugin.OtherMods.Value;
            // Under Any a player may join, even one who sent no list at all.
            if (rule == OtherModsRule.Any) return null;
            if (theirs == null) return "this world checks players' mods: update GK2 Co-op to join it";
            // Only counted mods are compared; client-side and host-only ones no longer matter
            // here.
            theirs = Counted(theirs);

            if (rule == OtherModsRule.Approved)
            {
                var approved = Approved();
                var disallowed = theirs.Where(m => !approved.ContainsKey(m.Guid)).ToList();
                return disallowed.Count == 0 ? null : $"this world allows only the host's approved mods: turn off {List(disallowed)}";
            }

            if (rule == OtherModsRule.None) return theirs.Count == 0 ? null : $"this world allows no other mods: turn off {List(theirs)}";
            // The remaining rule, same as the host: the player's counted mods are compared with
            // the host's own counted mods.
            var ours = Counted(Ours());

            // Extra lists what the host has and the player lacks, shown as "add"; missing lists
            // what the player has and the host lacks, shown as "turn off".
            var extra = ours.Where(o => !theirs.Any(t => t.Guid == o.Guid)).ToList();
            var missing = theirs.Where(t => !ours.Any(o => o.Guid == t.Guid)).ToList();
            // Versions must match as exact strings. With host A 1.0 and B 2.0 and player B 2.1 and
            // C, the result is "add A 1.0; turn off C; use B 2.0 (you have 2.1)".
            var wrongVersion = theirs.Where(t => ours.Any(o => o.Guid == t.Guid && o.Version != t.Version))
                .Select(t => $"{t.Name} {ours.First(o => o.Guid == t.Guid).Version} (you have {t.Version})").ToList();

            var parts = new List<string>();
            if (extra.Count > 0) parts.Add("add " + List(extra));
            if (missing.Count > 0) parts.Add("turn off " + List(missing));
            if (wrongVersion.Count > 0) parts.Add("use " + string.Join(", ", wrongVersion));
            return parts.Count == 0 ? null : "this world needs the host's mods: " + string.Join("; ", parts);
        }

        /// <summary>the value that goes on the host's lobby.</summary>
        public static string LobbyValue()
        {
            // Any, and any other value, gives an empty string, which Describe shows as no
            // restriction.
            return Plugin.OtherMods.Value switch
            {
                OtherModsRule.SameAsMine => "same",
                OtherModsRule.Approved => "approved",
                OtherModsRule.None => "none",
                _ => "",
            };
        }

        /// <summary>
        /// Only "none" can be judged from the lobby value alone: it sets weCantJoin when this
        /// player has counted mods. The other rules leave it false.
        /// </summary>
        public static string Describe(string lobbyValue, out bool weCantJoin)
        {
            weCantJoin = false;
            switch (lobbyValue)
            {
                case "none":
                    weCantJoin = Counted(Ours()).Count > 0;
                    return "no other mods";
                case "same": return "host's mods only";
                case "approved": return "approved mods only";
                default: return "";
            }
        }

        /// <summary>
        /// Shows at most four mods; six give "A, B, C, D and 2 more".
        /// </summary>
        private static string List(List<Mod> mods)
        {
            var text = mods.Select(m => m.ToString()).ToList();
            return text.Count <= 4 ? string.Join(", ", text) : string.Join(", ", text.Take(4)) + $" and {text.Count - 4} more";
        }
    }
}
