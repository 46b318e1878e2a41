using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using LazyBearTechnology;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// Every script the game itself says, gathered the way the game keeps them: walking its own
    /// live objects and reading the scripts held in them.
    ///
    /// The walk follows fields, lists, arrays and dictionaries, visits each object once, and
    /// takes the expression strings it meets.
    ///
    /// Built once and remembered; the walk is a moment's work, so a list that has gone stale
    /// (a scene's reload, a save taken meanwhile) is walked again, rarely.
    /// </summary>
    internal static class KnownScripts
    {
        /// <summary>
        /// The walk needs identity, not Equals: value-equal objects are all visited, and types that
        /// override equality cannot turn the walk into a loop or hide an object.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(object x, object y) => x == y;
            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }

        /// <summary>Deep enough for every tree the game keeps; the walk stops being a moment's
        /// work if it isn't bounded.</summary>
        private const int MostDepth = 10;

        /// <summary>How often the list is walked again (world reloads, saves loaded since).</summary>
        private const float RebuildEvery = 600f;

        private static HashSet<string> scripts; // all of them: opening and progress checks
        private static HashSet<string> values;  // the ones that write a story value: the remembered story
        private static float builtAt = -1f;

        /// <summary>Checked after the walk: until it is there, the patches answer from their own
        /// lists exactly as they always have.</summary>
        public static bool Available => Build(false) && scripts.Count >= 200;

        /// <summary>Given a script's source, whether the game keeps it.</summary>
        public static bool IsKnown(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return false;
            if (Build(false) && scripts.Contains(raw)) return true;
            // A miss forces a rebuild, but Build only walks again once RebuildEvery (600 s) has
            // passed since the last walk, so repeated misses cost one walk every ten minutes at
            // most.
            return Build(true) && scripts.Contains(raw);
        }

        /// <summary>Given a story value's name (see <see cref="ValuesSetBy"/>): whether a script
        /// the game notes writes it — so it is part of the story — rather than a counter or a
        /// measurement only the game itself keeps.</summary>
        public static bool SetByScripts(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (Build(false) && values.Contains(key)) return true;
            return Build(true) && values.Contains(key);
        }

        /// <summary>
        /// Group 1 takes the key of a string-based call such as SetPPar("gold", ...), and group 2
        /// the name in $gold += 1. The (?!=) lookahead keeps a $gold == 1 comparison from counting
        /// as a write.
        /// </summary>
        private static readonly Regex ValueWrite = new Regex(
            @"\b(?:SetPPar|AddPPar|DecPPar|MultiplyPPar|DividePPar)\s*\(\s*""(\w+)""" +
            @"|\$(\w+)\s*(?:\+=|-=|\*=|/=|=(?!=))");

        /// <summary>The story values a script's source writes, by the string-based writing calls
        /// and by $ assignments.</summary>
        public static HashSet<string> ValuesSetBy(string raw)
        {
            var keys = new HashSet<string>(StringComparer.Ordinal);
            AddValues(raw, keys);
            return keys;
        }

        private static void AddValues(string raw, HashSet<string> keys)
        {
            // a quick check before the pattern: every writing call contains "PPar", every set a '$'
            if (string.IsNullOrEmpty(raw) || (raw.IndexOf("PPar", StringComparison.Ordinal) < 0 && raw.IndexOf('$') < 0)) return;
            foreach (Match m in ValueWrite.Matches(raw))
                keys.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
        }

        private static bool Build(bool again)
        {
            // With again=false a list already built is returned as is; with again=true the result
            // is true only when a fresh walk has just been done.
            if (scripts != null && (!again || Time.unscaledTime - builtAt < RebuildEvery)) return !again;
            var balance = GameBalance.Me;
            if (balance == null) return false;
            var sw = Stopwatch.StartNew();
            var found = new HashSet<string>(StringComparer.Ordinal);
            var seen = new HashSet<object>(ReferenceComparer.Instance);
            var objects = 0;
            // A walk that fails partway still keeps whatever it found, and builtAt is set, so no
            // retry happens for another RebuildEvery seconds.
            try
            {
                WalkFields(balance, 0, found, seen, ref objects);
            }
            catch (Exception e)
            {
                CoopLog.Warn("Reading the game's scripts stopped early: " + e.Message);
            }
            var withValues = new HashSet<string>(StringComparer.Ordinal);
            foreach (var script in found) AddValues(script, withValues);
            scripts = found;
            values = withValues;
            builtAt = Time.unscaledTime;
            CoopLog.Info($"Read the game's own scripts: {found.Count} scripts, {withValues.Count} story values they set " +
                $"({objects} objects, {sw.ElapsedMilliseconds} ms).");
            return true;
        }

        private static void Walk(object value, int depth, HashSet<string> found, HashSet<object> seen, ref int objects)
        {
            // The depth is counted per path, so an object first reached deeper than MostDepth is
            // skipped there, even if a shorter path would have reached it.
            if (value == null || depth > MostDepth) return;
            if (value is LazyExpressionBase expression) // every script in the game is one of these
            {
                var raw = expression.GetRawExpressionString();
                if (!string.IsNullOrEmpty(raw)) found.Add(raw);
                // An expression is not opened further and not added to seen, so the same object
                // met twice just adds the same string again, which changes nothing in the set.
                return;
            }
            var type = value.GetType();
            // Leaves are checked before seen.Add so that boxed primitives and strings do not fill
            // the identity set.
            if (IsLeaf(type) || !seen.Add(value)) return;
            objects++;
            if (value is IDictionary dictionary)
            {
                foreach (var item in dictionary.Values) Walk(item, depth + 1, found, seen, ref objects);
                return; // keys are names and ids: reached through their values
            }
            if (value is IEnumerable enumerable)
            {
                foreach (var item in enumerable) Walk(item, depth + 1, found, seen, ref objects);
                return; // arrays are enumerable too
            }
            WalkFields(value, depth, found, seen, ref objects);
        }

        private static void WalkFields(object value, int depth, HashSet<string> found, HashSet<object> seen, ref int objects)
        {
            foreach (var field in FieldsOf(value.GetType()))
            {
                object child;
                try { child = field.GetValue(value); }
                catch { continue; }
                Walk(child, depth + 1, found, seen, ref objects);
            }
        }

        // Not worth opening: no script is kept inside these.
        private static bool IsLeaf(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type.IsPointer || type == typeof(string) || type == typeof(decimal)) return true;
            // Unity objects are skipped because their fields hold engine-side state, and reading
            // them can throw on destroyed instances.
            if (typeof(UnityEngine.Object).IsAssignableFrom(type) || typeof(Delegate).IsAssignableFrom(type)
                || typeof(MemberInfo).IsAssignableFrom(type)) return true;
            var ns = type.Namespace ?? "";
            return ns.StartsWith("UnityEngine", StringComparison.Ordinal)
                || (type.IsValueType && ns.StartsWith("System", StringComparison.Ordinal));
        }

        private static readonly Dictionary<Type, FieldInfo[]> fieldsOf = new Dictionary<Type, FieldInfo[]>();

        private static FieldInfo[] FieldsOf(Type type)
        {
            if (fieldsOf.TryGetValue(type, out var cached)) return cached;
            var list = new List<FieldInfo>();
            // The walk up the base types stops at the Unity engine assembly, so fields declared by
            // MonoBehaviour or ScriptableObject bases are never read.
            for (var t = type; t != null && t != typeof(object) && t.Assembly != typeof(UnityEngine.Object).Assembly; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (f.FieldType == typeof(object) || !IsLeaf(f.FieldType)) list.Add(f);
            return fieldsOf[type] = list.ToArray();
        }
    }
}
