using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GK2Coop
{
    // Translates the text the mod adds into the language the game is set
    // to. The lines come from a built-in lang/<code>.txt and from one of
    // the same name in the config folder; English text passes unchanged.
    internal static partial class Lang
    {
        internal static string ForcedCode;   // when set, used instead of the game's language

        public static string Code
        {
            get
            {
                if (!string.IsNullOrEmpty(ForcedCode))
                    return ForcedCode;
                try
                {
                    // Reading the game's language can throw when the game hasn't set it up yet;
                    // English is used then.
                    return string.IsNullOrEmpty(LLBase.CurrentLang) ? "en" : LLBase.CurrentLang;
                }
                catch
                {
                    return "en";
                }
            }
        }

        // It's called for everything the mod writes, so what it remembers
        // is what it produced for the text it was given: the table is found
        // once, the walk runs once per distinct text, and every time after
        // that is a dictionary read.

        private const int CacheMax = 4000;

        public static string T(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            string code = Code;
            // English is the language the mod is written in, so no table is ever looked for and
            // the text goes back as given.
            if (code == "en") return text;

            try
            {
                Table table = TableFor(code);
                // A language with no lines loads as null, which TableFor also remembers, so the
                // files aren't read again for that code until Forget.
                return table == null ? text : Translate(table, text, 0);
            }
            catch (Exception ex)
            {
                CoopLog.Debug($"Translating '{text}' failed: {ex.Message}");
                return text;
            }
        }

        private const int MaxDepth = 2;

        // A pattern's holes are filled with what the text had there, each
        // translated in turn. Depth is bounded so a text pointing at
        // itself can't go on for ever.
        private static readonly Regex Hole = new Regex(@"\{(\d+)\}");

        public static string[] T(string[] texts)
        {
            return texts == null ? null : texts.Select(T).ToArray();
        }

        private static string Translate(Table table, string text, int depth)
        {
            string known;
            if (table.Cache.TryGetValue(text, out known))
                return known;

            // Only a miss on the cache runs the lookup; a text with no translation is stored as
            // itself, so it isn't looked up again either.
            string result = Find(table, text, depth) ?? text;
            // When the cache reaches 4000 texts it is emptied whole rather than trimmed, so memory
            // stays bounded whatever the mod writes.
            if (table.Cache.Count >= CacheMax)
                table.Cache.Clear();
            table.Cache[text] = result;
            return result;
        }

        private static string Find(Table table, string text, int depth)
        {
            string translation;

            // The whole line.
            if (table.Exact.TryGetValue(text, out translation))
                return translation;

            // The line's words without the whitespace around them, which
            // is kept as it was.
            string core = text.Trim();
            // The trimmed form is tried only when trimming changed something and left words
            // behind; " Ready " found as "Ready" keeps its two spaces.
            if (core.Length != text.Length && core.Length > 0 &&
                table.Exact.TryGetValue(core, out translation))
                return text.Replace(core, translation);

            foreach (Pattern p in table.Patterns)
            {
                // A pattern's longest fixed run has to be in the text for
                // it to match at all, which rules most patterns out
                // without running them.
                if (p.Longest.Length > 0 && text.IndexOf(p.Longest, StringComparison.Ordinal) < 0)
                    continue;

                Match m = p.Regex.Match(text);
                if (!m.Success) continue;

                // Each {n} in the translation takes what group a<n> caught in the text; a {n} the
                // pattern has no such group for stays as written.
                return Hole.Replace(p.Translation, hit =>
                {
                    // Hole only matches digits, so the parse can fail only on a number too big for
                    // an int, and T's catch then returns the text as it was.
                    int slot = int.Parse(hit.Groups[1].Value);
                    Group named = m.Groups["a" + slot];
                    if (!named.Success) return hit.Value;

                    // Past MaxDepth a hole's text goes in untranslated: at depth 2 the walk stops,
                    // so a pattern that matches its own filler ends after three levels.
                    return depth >= MaxDepth ? named.Value : Translate(table, named.Value, depth + 1);
                });
            }

            return null;
        }

        // A key's fixed text has to stand in the line as written, and each {n} hole catches any
        // text as group a<n>; null when the key makes no regex.
        private static Pattern Compile(string key, string translation)
        {
            var regex = new StringBuilder("^");
            var runs = new List<string>();
            int at = 0;
            foreach (Match hole in Hole.Matches(key))
            {
                runs.Add(key.Substring(at, hole.Index - at));
                regex.Append(Regex.Escape(runs[runs.Count - 1])).Append("(?<a").Append(hole.Groups[1].Value).Append(">.*?)");
                at = hole.Index + hole.Length;
            }
            runs.Add(key.Substring(at));
            regex.Append(Regex.Escape(runs[runs.Count - 1])).Append('$');
            try
            {
                return new Pattern
                {
                    Regex = new Regex(regex.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant),
                    Longest = runs.OrderByDescending(r => r.Length).First(),
                    Literal = runs.Sum(r => r.Length),
                    Translation = translation,
                };
            }
            catch (ArgumentException) { return null; }
        }

        private sealed class Pattern
        {
            public Regex Regex;
            public string Longest;   // Its longest fixed run: what a string has to contain for the pattern to match it.
            /// <summary>
            /// The length of the pattern's fixed text, used to order patterns: the one that pins
            /// more of the text is tried first.
            /// </summary>
            public int Literal;
            public string Translation;
        }

        private sealed class Table
        {
            public readonly Dictionary<string, string> Exact = new Dictionary<string, string>(StringComparer.Ordinal);
            public readonly List<Pattern> Patterns = new List<Pattern>();
            public readonly Dictionary<string, string> Cache = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// Kept in the order the lines were read, for EntriesFor to hand out.
            /// </summary>
            public List<KeyValuePair<string, string>> Entries = new List<KeyValuePair<string, string>>();   // every line read
        }

        private static readonly Dictionary<string, Table> tables = new Dictionary<string, Table>();

        private static Table TableFor(string code)
        {
            Table table;
            if (tables.TryGetValue(code, out table)) return table;

            // The lookup and the store are separate steps on a plain dictionary, so this is meant
            // to be called from one thread.
            table = Load(code);
            tables[code] = table;
            return table;
        }

        // The lines of lang/<code>.txt, patterns compiled and ordered so
        // the most specific one is tried first.
        private static Table Load(string code)
        {
            Dictionary<string, string> entries = new Dictionary<string, string>(StringComparer.Ordinal);
            int builtIn = 0, files = 0;

            try
            {
                // The built-in table first, then the config folder's,
                // whose lines win.
                using (Stream s = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("GK2Coop.lang." + code + ".txt"))
                    if (s != null)
                        using (StreamReader reader = new StreamReader(s, Encoding.UTF8))
                            builtIn = Read(reader.ReadToEnd(), code, entries);

                string file = Path.Combine(Paths.ConfigPath, "GK2Coop-lang", code + ".txt");
                if (File.Exists(file))
                    files = Read(File.ReadAllText(file, Encoding.UTF8), code, entries);
            }
            catch (Exception ex)
            {
                CoopLog.Warn($"Reading the mod's text in '{code}' failed: {ex.Message}");
            }

            if (entries.Count == 0)
            {
                CoopLog.Info($"The game is in '{code}': the mod has no text in it, so it stays in English.");
                return null;
            }

            Table table = new Table { Entries = entries.ToList() };
            foreach (var entry in entries)
            {
                // A key with no {n} hole is an exact line; the rest become patterns, and one
                // Compile can't make into a pattern is dropped.
                if (!Hole.IsMatch(entry.Key))
                {
                    table.Exact[entry.Key] = entry.Value;
                    continue;
                }

                Pattern pattern = Compile(entry.Key, entry.Value);
                if (pattern != null)
                    table.Patterns.Add(pattern);
            }

            // Sorted longest fixed text first, so "{0} joined the game" wins over "{0}" when both
            // would match.
            table.Patterns.Sort((a, b) => b.Literal.CompareTo(a.Literal));
            CoopLog.Info($"The mod's text in '{code}': {entries.Count} lines ({builtIn} built in, {files} from GK2Coop-lang).");
            return table;
        }

        private static int Read(string text, string code, Dictionary<string, string> into)
        {
            int read = 0;
            string english = null;
            string prefix = code + ":";

            // Lines end in "\n" or "\r\n"; the TrimEnd catches a lone "\r" left at the end.
            foreach (string raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Trim().Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;

                // An "en:" line sets the English text the next "<code>:" line translates. A second
                // "en:" before it replaces the first, and lines for other languages are passed
                // over.
                if (line.StartsWith("en:", StringComparison.Ordinal))
                {
                    english = Unescape(After(line, 3));
                    continue;
                }

                // An empty translation isn't stored, so the English is shown; either way the pair
                // is used up and the next translation needs its own "en:".
                if (english != null && line.StartsWith(prefix, StringComparison.Ordinal))
                {
                    string translation = Unescape(After(line, prefix.Length));
                    if (translation.Length > 0)
                    {
                        // Later lines overwrite earlier ones, which is how the config folder's
                        // file, read second, wins over the built-in one.
                        into[english] = translation;
                        read++;
                    }
                    english = null;
                }
            }
            return read;
        }

        private static string After(string line, int at)
        {
            string rest = line.Substring(at);
            // Only one space after the colon is dropped, so "en:  x" keeps a leading space as part
            // of the text.
            return rest.StartsWith(" ", StringComparison.Ordinal) ? rest.Substring(1) : rest;
        }

        // "\n" written inside a line is a line break.
        private static string Unescape(string text)
        {
            return text.Replace("\\n", "\n");
        }

        // A label copied from the game keeps the font of the language it
        // was made in; this gives it the current language's font, with the
        // copied style's outline.
        public static void UseLanguageFont(TMP_Text copy)
        {
            TextStyleComponent component = copy != null ? copy.GetComponent<TextStyleComponent>() : null;
            TextStyle style = component != null ? component.CurrentTextStyle : null;
            if (style == null || style.Font == null)
                return;

            string code = Code;
            try
            {
                TMP_FontAsset font = style.Font.GetFontAssetFor(code, false, true);
                if (font == null || font == copy.font)
                    return;

                StaticFontLabel staticLabel = copy.GetComponent<StaticFontLabel>();
                // The StaticFontLabel is removed first, before the style is given the new font.
                if (staticLabel != null)
                    UnityEngine.Object.DestroyImmediate(staticLabel);

                bool wasStatic = style.data != null && style.data.isAlwaysStaticFont;
                // The style's static-font flag is cleared only for this call and put back in the
                // finally, so other labels sharing the style still see it set.
                if (wasStatic)
                    style.data.isAlwaysStaticFont = false;
                try
                {
                    // The copy's own outline colour, when it has one, is passed on so the restyle
                    // doesn't lose it.
                    Color? outline = HasOutlineOf(component) ? OutlineOf(component) : (Color?)null;
                    style.ApplyStyleAndLanguage(copy, code, false, null, outline, null);
                }
                finally
                {
                    if (wasStatic)
                        style.data.isAlwaysStaticFont = true;
                }

                // The style component is removed once the font is applied.
                UnityEngine.Object.DestroyImmediate(component);
                CoopLog.Debug($"Text copied from '{copy.name}' takes the {code} font {copy.font?.name}.");
            }
            catch (Exception ex)
            {
                CoopLog.Debug($"Couldn't give '{copy.name}' the language's font: {ex.Message}");
            }
        }

        internal static List<string> BuiltInCodes()
        {
            const string prefix = "GK2Coop.lang.";
            return Assembly.GetExecutingAssembly().GetManifestResourceNames()
                .Where(n => n.StartsWith(prefix, StringComparison.Ordinal) && n.EndsWith(".txt", StringComparison.Ordinal))
                .Select(n => n.Substring(prefix.Length, n.Length - prefix.Length - 4))
                .OrderBy(c => c, StringComparer.Ordinal)
                .ToList();
        }

        internal static List<KeyValuePair<string, string>> EntriesFor(string code)
        {
            // An empty list, never null, for a language with no lines.
            return TableFor(code)?.Entries ?? new List<KeyValuePair<string, string>>();
        }

        internal static string TIn(string code, string text)
        {
            if (string.IsNullOrEmpty(text) || code == "en")
                return text;

            Table table = TableFor(code);
            return table != null ? Translate(table, text, 0) : text;
        }

        public static void Forget()
        {
            // Only the tables go; the next T or TIn reads the files again, which picks up edits to
            // the config folder's file.
            tables.Clear();
        }

        private static readonly AccessTools.FieldRef<TextStyleComponent, bool> HasOutlineOf =
            AccessTools.FieldRefAccess<TextStyleComponent, bool>("hasCustomOutlineColor");

        private static readonly AccessTools.FieldRef<TextStyleComponent, Color> OutlineOf =
            AccessTools.FieldRefAccess<TextStyleComponent, Color>("customOutlineColor");
    }
}
