/*
 * Collects host-side notes of what players do to world objects and containers, merges repeats into
 * one pending line per player, act and object, and turns each line into a sentence once it has
 * gone quiet. Built, TookDown, Rebuilt and ContentsChanged all reach Get, which owns the shared
 * waiting dictionary and sets each line's due time. Tick must be called regularly to say the lines
 * that are due, and Reset drops any still pending. Nothing is recorded unless this session is the
 * host. Names come from the game's localisation, with a cleaned-up id as the fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Unity.Netcode;
using UnityEngine;
using HarmonyLib;
using LBT = LazyBearTechnology;

namespace GK2Coop
{
    /// <summary>
    /// The host's log of what players do to the shared world - built, taken down, rebuilt, taken from
    /// storage - gathered into readable lines for the log, the host's screen or everyone's chat.
    /// </summary>
    internal static class ActivityLog
    {
        /// <summary>Said after this much quiet, so a run of one thing is one line.</summary>
        private const float Quiet = 5f;
        /// <summary>A busy stretch does not wait longer than this.</summary>
        private const float AtMost = 20f;
        /// <summary>
        /// Pending lines are keyed by player, verb and object (or container), so repeats of the
        /// same act add to one line until it is said.
        /// </summary>
        private static readonly Dictionary<string, Line> waiting = new Dictionary<string, Line>();
        /// <summary>
        /// One pending message: Count tallies built, taken-down or rebuilt acts, Items tallies what
        /// was taken by item id, and Flush and Started are unscaled times.
        /// </summary>
        private sealed class Line
        {
            public ulong Who;
            public string Verb;
            public string What;
            public string From;
            public int Count;
            public readonly Dictionary<string, int> Items = new Dictionary<string, int>();
            public float Flush;
            public float Started;
        }

        private static bool Watching => CoopSession.Role == CoopRole.Host;

        public static void Built(ulong who, string wgoId) => Note(who, "built", wgoId, null, null);
        public static void TookDown(ulong who, string wgoId) => Note(who, "took down", wgoId, null, null);
        /// <summary>
        /// Note stores the pair as "fromId|toId", and Text splits it back into the two names.
        /// </summary>
        public static void Rebuilt(ulong who, string fromId, string toId) => Note(who, "turned", fromId, null, toId);

        /// <summary>A container's contents were changed by a player: note what they took out of it.</summary>
        public static void ContentsChanged(ulong who, WgoData container, List<Item> before, List<Item> after)
        {
            if (!Watching || container == null || IsWorkStation(container) || container is ZombieWgoData) return;
            // Example: before holds 5 planks and after holds 2, so taken is plank 3; an item found
            // only in after is never counted as taken.
            Dictionary<string, int> was = Count(before), now = Count(after);
            // What was taken out. A stack moved within the container nets to nothing.
            Dictionary<string, int> taken = was
                .Where(p => p.Value > (now.TryGetValue(p.Key, out int n) ? n : 0))
                .ToDictionary(p => p.Key, p => p.Value - (now.TryGetValue(p.Key, out int m) ? m : 0));
            if (taken.Count == 0) return;
            // Keyed by the container's unique id, so taking from two chests of the same kind makes
            // two lines, while From keeps the container's kind for the wording.
            Line line = Get($"{who}|took|{container.UniqueId?.Id}", who, "took", null, container.id);
            // Adds to any amounts already pending from this player and container.
            foreach (KeyValuePair<string, int> p in taken)
                line.Items[p.Key] = (line.Items.TryGetValue(p.Key, out int n) ? n : 0) + p.Value;
        }

        /// <summary>A workbench or an auto-crafter holds what is put in to be made into something else,
        /// so emptying one is not taking.</summary>
        private static bool IsWorkStation(WgoData data)
        {
            WGODef def = data.Definition;
            // A container with a null definition does not count as a work station.
            return def != null && (def.craftInventorySize > 0 || def.isAutoCrafter);
        }

        /// <summary>Storage: neither a work station nor a zombie.</summary>
        public static bool IsStorage(WgoData data) => data != null && !IsWorkStation(data) && !(data is ZombieWgoData);

        private static Dictionary<string, int> Count(List<Item> items)
        {
            var counts = new Dictionary<string, int>();
            foreach (Item item in items ?? new List<Item>())
            {
                if (item == null || item.id == null) continue;
                // A stack whose count is zero or less still counts as one item.
                counts[item.id] = (counts.TryGetValue(item.id, out int n) ? n : 0) + Math.Max(1, item.Count);
            }
            return counts;
        }

        /// <summary>The readable name of an id, with its article.</summary>
        public static string Called(string id) => A(NameOf(id));

        private static void Note(ulong who, string verb, string what, string from, string to)
        {
            if (!Watching || string.IsNullOrEmpty(what)) return;
            if (to != null && to == what) return; // turning a thing back into itself is nothing at all
            // Each call adds one to the count of the pending line for this player, verb and
            // object.
            Get($"{who}|{verb}|{what}|{to}", who, verb, to != null ? what + "|" + to : what, from).Count++;
        }

        /// <summary>The line a player's recent doings add to; a fresh one once the last has been said.</summary>
        private static Line Get(string key, ulong who, string verb, string what, string from)
        {
            if (!waiting.TryGetValue(key, out Line line))
                waiting[key] = line = new Line { Who = who, Verb = verb, What = what, From = from, Started = Time.unscaledTime };
            // Example: a line started at 100 and noted again at 104 and 108 is due at 113, and one
            // noted every few seconds still falls due at 120.
            line.Flush = Mathf.Min(Time.unscaledTime + Quiet, line.Started + AtMost);
            return line;
        }

        public static void Tick()
        {
            if (waiting.Count == 0) return;
            // The due lines are copied with ToList because they are removed from the dictionary
            // inside the loop.
            foreach (KeyValuePair<string, Line> p in waiting.Where(p => p.Value.Flush <= Time.unscaledTime).ToList())
            {
                waiting.Remove(p.Key);
                Say(Text(p.Value));
            }
        }

        private static string Text(Line line)
        {
            // Falls back from the partner's profile name to their synced label, then to "Someone".
            string actor = PartnerProfiles.NameOf(line.Who) ?? PlayerSync.Get(line.Who)?.Label ?? "Someone";
            if (line.Verb == "took")
            {
                // Largest amounts come first, so a cut list keeps the biggest ones.
                List<string> items = line.Items.OrderByDescending(p => p.Value).Select(p => Counted(p.Value, p.Key)).ToList();
                // In English, two items read "x and y", three or four read "x, y and z", and five
                // or more name the first three and then ", and more"; otherwise up to four are
                // joined with commas and ", ..." marks the rest.
                string what = items.Count <= 1 ? items.FirstOrDefault()
                    : English ? string.Join(", ", items.Take(Math.Min(items.Count, 4) - 1)) + (items.Count > 4 ? ", and more" : " and " + items[Math.Min(items.Count, 4) - 1])
                    : string.Join(", ", items.Take(4)) + (items.Count > 4 ? ", ..." : "");
                return $"{actor} took {what} from {A(NameOf(line.From))}.";
            }
            if (line.Verb == "turned")
            {
                string[] parts = line.What.Split('|');
                string was = A(NameOf(parts[0])), now = A(NameOf(parts[1]));
                return line.Count <= 1 ? $"{actor} rebuilt {was} into {now}." : $"{actor} rebuilt {was} into {now} ({line.Count} times).";
            }
            string thing = Counted(line.Count, line.What);
            return line.Verb == "built" ? $"{actor} built {thing}." : (line.Verb == "took down" ? $"{actor} took down {thing}." : $"{actor} {line.Verb} {thing}.");
        }

        private static bool English => Lang.Code == "en";

        private static void Say(string text)
        {
            CoopLog.Info("Activity: " + text);
            // Always logged; also shown to everyone, to the host only, or nowhere else, depending
            // on the config value.
            switch (Plugin.ActivityInChat.Value)
            {
                case ActivityShown.Everyone: SessionTools.Notice(text); break;
                case ActivityShown.HostOnly: CoopRunner.Notify(text); break;
            }
        }

        private static string Counted(int count, string id)
        {
            string name = NameOf(id);
            // Example: 3 of "plank" gives "3 planks" in English and "3× plank" otherwise, while 1
            // gives "a plank" in English.
            if (!English) return count > 1 ? $"{count}× {name}" : name;
            return count > 1 ? $"{count} {Plural(name)}" : A(name);
        }

        private static string NameOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return "something";
            string name = null;
            // A failing lookup is treated the same as having no name.
            try { name = LBT.LLBase.L(id); }
            catch { }
            if (string.IsNullOrEmpty(name) || name == id)
                name = Regex.Replace(id, @"(_\d+)+$", "").Replace('_', ' ');
            // Removes bracketed and angle-bracketed markup and line breaks from the name.
            name = Regex.Replace(name, @"\[[^\]]*\]|<[^>]*>", "").Replace("\n", " ").Trim();
            // Lowers the first letter unless the second is also upper case, so "Stone wall"
            // becomes "stone wall" but "TV" stays.
            return name.Length > 0 && Char.IsUpper(name[0]) && (name.Length == 1 || !Char.IsUpper(name[1]))
                ? char.ToLowerInvariant(name[0]) + name.Substring(1) : name;
        }

        private static string A(string name)
        {
            if (string.IsNullOrEmpty(name)) return "something";
            if (!English) return name;
            // The article is chosen from the first letter only, so "an" goes before any vowel.
            return "aeiou".IndexOf(char.ToLowerInvariant(name[0])) >= 0 ? "an " + name : "a " + name;
        }

        private static string Plural(string name)
        {
            // Endings s, x, ch and sh take "es", as "box" becomes "boxes".
            if (name.EndsWith("s") || name.EndsWith("x") || name.EndsWith("ch") || name.EndsWith("sh")) return name + "es";
            // A y after a consonant becomes "ies", as "berry" becomes "berries"; after a vowel it
            // just takes "s".
            if (name.EndsWith("y") && name.Length > 1 && "aeiou".IndexOf(name[name.Length - 2]) < 0) return name.Substring(0, name.Length - 1) + "ies";
            return name + "s";
        }

        public static void Reset() => waiting.Clear();
    }
}
