/*
 * Collects player actions on the host into pending lines and announces each one as a sentence once
 * it falls due. Built, TookDown, Rebuilt and ContentsChanged merge events into lines keyed by
 * player, verb and target. Get pushes a line's due time forward on each new event, capped relative
 * to when the line began. Tick, called repeatedly, removes due lines and turns them into text with
 * localized names, adding English articles and plurals when the language is English. It then
 * passes the text to the log and, depending on the setting, to chat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// On the host, collects what players build, take down, rebuild and take out of
    /// containers, and announces it once things have been quiet, as configured.
    /// </summary>
    internal static class ActivityLog
    {
        /// <summary>
        /// Pending lines are keyed by player, verb and target, so repeats of the same action merge
        /// into one count.
        /// </summary>
        private static readonly Dictionary<string, Line> waiting = new Dictionary<string, Line>();
        /// <summary>
        /// A line falls due 5 seconds after its last event, but never later than 20 seconds after
        /// it began.
        /// </summary>
        private const float Quiet = 5f;
        private const float AtMost = 20f;

        private static bool Watching => CoopSession.Role == CoopRole.Host;

        public static void Built(ulong who, string wgoId) => Note(who, "built", wgoId);
        public static void TookDown(ulong who, string wgoId) => Note(who, "took down", wgoId);
        public static void Rebuilt(ulong who, string fromId, string toId) => Note(who, "turned", fromId, to: toId);

        /// <summary>
        /// Only what is missing from the contents the container started with, and only
        /// for storage: work stations and zombies are left out.
        /// </summary>
        public static void ContentsChanged(ulong who, WgoData container, List<Item> before, List<Item> after)
        {
            // Only the host records; items added to a container are ignored and only decreases
            // count.
            if (!Watching || container == null || IsWorkStation(container) || container is ZombieWgoData) return;

            Dictionary<string, int> had = Count(before), has = Count(after);
            // Per item id, this holds how far the count fell. Example: before 5 wood and 2 stone,
            // after 3 wood and 4 stone, gives wood 2, and the stone increase is ignored.
            Dictionary<string, int> taken = had.Where(p => p.Value > (has.TryGetValue(p.Key, out int a) ? a : 0))
                                               .ToDictionary(p => p.Key, p => p.Value - (has.TryGetValue(p.Key, out int b) ? b : 0));
            if (taken.Count == 0) return;

            // Takes from one container by one player merge on the container's unique id, and
            // amounts add up across events; the line keeps the container's definition id for
            // naming.
            Line line = Get($"{who}|took|{container.UniqueId?.Id}", who, "took", null, container.id);
            foreach (KeyValuePair<string, int> p in taken)
                line.Items[p.Key] = line.Items.TryGetValue(p.Key, out int n) ? n + p.Value : p.Value;
        }

        private static bool IsWorkStation(WgoData data)
        {
            WGODef def = data.Definition;
            // A definition with a craft inventory or an auto-crafter counts as a work station; a
            // container without a definition does not.
            return def != null && (def.craftInventorySize > 0 || def.isAutoCrafter);
        }
        /// <summary>A container that is neither a work station nor a zombie.</summary>
        public static bool IsStorage(WgoData data) => data != null && !IsWorkStation(data) && !(data is ZombieWgoData);
        public static string Called(string id) => A(NameOf(id));

        private static Dictionary<string, int> Count(List<Item> items)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (Item item in items ?? new List<Item>())
            {
                if (item == null || item.id == null) continue;
                // Items with a count below 1 still count as one.
                counts[item.id] = counts.TryGetValue(item.id, out int n) ? n + Math.Max(1, item.Count) : Math.Max(1, item.Count);
            }
            return counts;
        }

        /// <summary>
        /// Counts one thing done by one player; a rebuild into the same definition is ignored.
        /// </summary>
        private static void Note(ulong who, string verb, string what, string from = null, string to = null)
        {
            if (!Watching || string.IsNullOrEmpty(what)) return;
            // Rebuilds arrive with the old id as what and the new id as to; when both sides are
            // the same id, nothing is recorded.
            if (to != null && to == what) return;
            // Rebuild lines store what as old|new, which Text splits apart; other verbs store just
            // the id. Each call adds one to the count.
            Get($"{who}|{verb}|{what}|{to}", who, verb, to != null ? $"{what}|{to}" : what, from).Count++;
        }

        private static Line Get(string key, ulong who, string verb, string what, string from)
        {
            if (!waiting.TryGetValue(key, out Line line))
            {
                line = new Line { Who = who, Verb = verb, What = what, From = from, Started = Time.unscaledTime };
                waiting[key] = line;
            }
            // Example: a line started at 0 with events at 0, 4, 8, 12 and 16 gets due times 5, 9,
            // 13, 17, and then 20 because of the cap.
            line.Flush = Mathf.Min(Time.unscaledTime + Quiet, line.Started + AtMost);
            return line;
        }

        /// <summary>Announce the lines that are due.</summary>
        public static void Tick()
        {
            if (waiting.Count == 0) return;
            // Due lines are copied to a list first so they can be removed from the dictionary
            // during the loop.
            foreach (KeyValuePair<string, Line> pair in waiting.Where(p => p.Value.Flush <= Time.unscaledTime).ToList())
            {
                waiting.Remove(pair.Key);
                Say(Text(pair.Value));
            }
        }

        private static string Text(Line line)
        {
            // Falls back from the partner profile name to the player label, and then to Someone.
            string who = PartnerProfiles.NameOf(line.Who) ?? PlayerSync.Get(line.Who)?.Label ?? "Someone";
            if (line.Verb == "took")
            {
                // Items are listed largest amount first. In English, three items read a, b and c,
                // four read a, b, c and d, and five or more read the first three and more. In
                // other languages up to four are joined by commas, with an ellipsis for the rest.
                List<string> parts = line.Items.OrderByDescending(p => p.Value).Select(p => Counted(p.Value, p.Key)).ToList();
                string listed = parts.Count <= 1 ? parts.FirstOrDefault()
                             : !English ? string.Join(", ", parts.Take(4)) + (parts.Count > 4 ? ", ..." : "")
                                        : string.Join(", ", parts.Take(Math.Min(parts.Count, 4) - 1))
                                          + (parts.Count > 4 ? ", and more" : " and " + parts[Math.Min(parts.Count, 4) - 1]);
                return $"{who} took {listed} from {A(NameOf(line.From))}.";
            }
            if (line.Verb == "turned")
            {
                string[] sides = line.What.Split('|');
                string from = A(NameOf(sides[0])), to = A(NameOf(sides[1]));
                return line.Count <= 1 ? $"{who} rebuilt {from} into {to}."
                                       : $"{who} rebuilt {from} into {to} ({line.Count} times).";
            }
            // Built, took down and any other verb share the counted form, such as 3 walls or a
            // wall in English.
            string what = Counted(line.Count, line.What);
            return line.Verb == "built" ? $"{who} built {what}."
                 : line.Verb == "took down" ? $"{who} took down {what}."
                 : $"{who} {line.Verb} {what}.";
        }

        private static bool English => Lang.Code == "en";

        private static void Say(string text)
        {
            CoopLog.Info("Activity: " + text);
            // The line is always logged. Everyone sends it as a session notice, HostOnly only
            // notifies the host, and any other setting shows nothing further.
            switch (Plugin.ActivityInChat.Value)
            {
                case ActivityShown.Everyone: SessionTools.Notice(text); break;
                case ActivityShown.HostOnly: CoopRunner.Notify(text); break;
            }
        }

        private static string Counted(int count, string id)
        {
            string name = NameOf(id);
            // Other languages skip articles and plurals and write 3× name.
            if (!English) return count > 1 ? $"{count}× {name}" : name;
            return count > 1 ? $"{count} {Plural(name)}" : A(name);
        }

        private static string NameOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return "something";
            string name = null;
            // Any exception from the localization lookup is ignored and treated as no name.
            try { name = LLBase.L(id); } catch { }
            // When no translation exists, the id is made readable, so wooden_box_2 becomes wooden
            // box.
            if (string.IsNullOrEmpty(name) || name == id)
                name = Regex.Replace(id, @"(_\d+)+$", "").Replace('_', ' ');

            // Bracketed and angle-bracket tags and line breaks are removed. The first letter is
            // lowered unless the second is also upper case, so Wooden box becomes wooden box while
            // TV stays TV.
            name = Regex.Replace(name, @"\[[^\]]*\]|<[^>]*>", "").Replace("\n", " ").Trim();
            return name.Length > 0 && char.IsUpper(name[0]) && (name.Length == 1 || !char.IsUpper(name[1]))
                ? char.ToLowerInvariant(name[0]) + name.Substring(1) : name;
        }

        private static string A(string name)
        {
            if (string.IsNullOrEmpty(name)) return "something";
            // The article depends only on whether the first letter is a vowel.
            return !English ? name : ("aeiou".IndexOf(char.ToLowerInvariant(name[0])) >= 0 ? "an " : "a ") + name;
        }

        private static string Plural(string name)
        {
            // Examples: box gives boxes, berry gives berries, and key gives keys.
            if (name.EndsWith("s") || name.EndsWith("x") || name.EndsWith("ch") || name.EndsWith("sh")) return name + "es";
            if (name.EndsWith("y") && name.Length > 1 && "aeiou".IndexOf(name[name.Length - 2]) < 0)
                return name.Substring(0, name.Length - 1) + "ies";
            return name + "s";
        }

        public static void Reset()
        {
            // Pending lines are dropped without being announced.
            waiting.Clear();
        }

        /// <summary>
        /// Items is used only by took lines; the other verbs use Count.
        /// </summary>
        private sealed class Line
        {
            public ulong Who;
            public string Verb, What, From;
            public int Count;
            public float Flush, Started;
            public readonly Dictionary<string, int> Items = new Dictionary<string, int>();
        }
    }
}
