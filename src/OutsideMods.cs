/*
 * Builds mod entries for the assemblies loaded outside BepInEx. Read is the entry point: it
 * compares the number of loaded assemblies with the last count and, only when that changed, runs
 * Scan. Scan filters each assembly by name and folder, derives an id and label from its path or
 * name, and keeps the highest version per id. It asks GameAssemblies for the game's own assembly
 * names, read once from the game's data folder. The found list is static, and callers always get a
 * copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using LazyBearTechnology;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// The mods loaded outside BepInEx count too.
    /// -------------------------------------------
    /// 
    /// Assemblies under the game's Kebo folder, under the mods' code root,
    /// in the game's Managed folder without being one of the game's own, or
    /// in a Steam workshop folder are listed as mods, with a guid starting
    /// with <see cref="Prefix"/>. Libraries, the BepInEx folder and the
    /// framework's own mods stay out.
    /// </summary>
    internal static class OutsideMods
    {
        /// <summary>
        /// Marks these guids apart from others; IsOne tests for it with an ordinal comparison.
        /// </summary>
        public const string Prefix = "dll:";

        /// <summary>Libraries that are never mods.</summary>
        static readonly string[] Libraries =
        {
            "0Harmony", "HarmonyX", "Mono", "MonoMod", "Newtonsoft",
            "System", "Microsoft", "mscorlib", "netstandard", "Unity",
        };

        /// <summary>
        /// Null until the game's list has been read; the fallback set is never stored here.
        /// </summary>
        static HashSet<string> gameAssemblies;

        static List<ModCheck.Mod> found = new List<ModCheck.Mod>();

        /// <summary>
        /// Matches no array length, so the first Read always scans.
        /// </summary>
        static int seenCount = -1;

        public static bool IsOne(string guid) => guid != null && guid.StartsWith(Prefix, StringComparison.Ordinal);

        /// <summary>The mods found; the assemblies are only scanned again when
        /// their number changes.</summary>
        public static List<ModCheck.Mod> Read()
        {
            try
            {
                Assembly[] domain = AppDomain.CurrentDomain.GetAssemblies();
                // Only the count is compared, so a set of assemblies that changes but keeps its
                // count isn't scanned again.
                if (domain.Length != seenCount)
                {
                    seenCount = domain.Length;
                    found = Scan(domain);
                }
            }
            catch (Exception e) { CoopLog.Debug($"Looking for mods loaded outside BepInEx failed: {e.Message}"); }
            // A copy, so callers can't change the cache; when the scan throws, the last list found
            // is returned.
            return found.ToList();
        }

        static List<ModCheck.Mod> Scan(Assembly[] assemblies)
        {
            // Every folder ends in a separator, so prefix tests match whole folder names: a folder
            // named Game doesn't match a path under GameX.
            string root = Full(BepInEx.Paths.GameRootPath);
            string managed = Full(BepInEx.Paths.ManagedPath);
            string bepInEx = Full(BepInEx.Paths.BepInExRootPath);
            string kebo = Path.Combine(root, "Kebo") + Path.DirectorySeparatorChar;
            string codeRoot = Full(ModsPaths.CodeRoot);

            // One entry per mod id: the highest version wins.
            var named = new Dictionary<string, ModCheck.Mod>(StringComparer.OrdinalIgnoreCase);

            foreach (Assembly assembly in assemblies)
            {
                string location;
                try
                {
                    // Dynamic assemblies and those without a file have no folder to judge, and a
                    // path that can't be resolved skips the assembly.
                    if (assembly.IsDynamic || string.IsNullOrEmpty(assembly.Location)) continue;
                    location = Path.GetFullPath(assembly.Location);
                }
                catch { continue; }

                AssemblyName name = assembly.GetName();
                // Library names are case-insensitive prefixes, so "UnityEngine.UI" or
                // "System.Core" are left out too.
                if (Libraries.Any(l => name.Name.StartsWith(l, StringComparison.OrdinalIgnoreCase))
                    || location.StartsWith(bepInEx, StringComparison.OrdinalIgnoreCase)
                    || FrameworkMods.Assemblies.Contains(assembly))
                    continue;

                string id, label;
                if (location.StartsWith(kebo, StringComparison.OrdinalIgnoreCase))
                {
                    // Kebo/mods/<mod>/… is that mod, Kebo/core/… is the core.
                    string[] parts = location.Substring(kebo.Length).Split(Path.DirectorySeparatorChar);
                    // Kebo/mods/Foo/Foo.dll splits into ["mods", "Foo", "Foo.dll"] and gives
                    // "kebo-Foo"; Kebo/mods/Bar.dll has only two parts and falls back to its file
                    // name, "kebo-Bar".
                    bool inMods = parts[0].Equals("mods", StringComparison.OrdinalIgnoreCase) && parts.Length > 2;
                    id = inMods ? "kebo-" + parts[1]
                        : parts[0].Equals("core", StringComparison.OrdinalIgnoreCase) ? "kebo-core"
                        : "kebo-" + Path.GetFileNameWithoutExtension(location);
                    // Labels use the mod's folder, or else the assembly name, which may differ
                    // from the file name used in the id.
                    label = id == "kebo-core" ? "Kebo Core" : "Kebo: " + (inMods ? parts[1] : name.Name);
                }
                else
                {
                    // The game's own assemblies in its Managed folder aren't mods.
                    bool inManaged = location.StartsWith(managed, StringComparison.OrdinalIgnoreCase);
                    // Kept only under the code root, in a workshop content path or in Managed;
                    // backslashes are turned into slashes so the workshop test works with either
                    // separator.
                    if (!inManaged && !location.StartsWith(codeRoot, StringComparison.OrdinalIgnoreCase)
                            && location.Replace('\\', '/').IndexOf("/workshop/content/", StringComparison.OrdinalIgnoreCase) < 0
                        || inManaged && GameAssemblies().Contains(name.Name))
                        continue;
                    // First dot-separated part: "MyMod.Core" and "MyMod.UI" share the id "MyMod"
                    // and one entry.
                    id = name.Name.Split('.')[0];
                    label = id;
                }

                // Major, minor and build, such as "1.2.3".
                string version = name.Version?.ToString(3) ?? "";
                // Ids compare case-insensitively; a later assembly replaces the kept one when its
                // version string sorts higher ordinally, so "1.2.3" replaces "1.2.1".
                if (!named.TryGetValue(id, out ModCheck.Mod had) || string.CompareOrdinal(version, had.Version) > 0)
                    named[id] = new ModCheck.Mod { Guid = Prefix + id, Name = label, Version = version };
            }

            // Sorted by label, and every mod found is logged again on each scan.
            var all = named.Values.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
            foreach (ModCheck.Mod mod in all) CoopLog.Info($"{mod} is a mod loaded outside BepInEx: it counts as one of our mods.");

            return all;
        }

        /// <summary>The names of the game's own assemblies, from its
        /// ScriptingAssemblies.json. When that can't be read, every assembly
        /// loaded now counts as the game's (and the file is tried again next
        /// time).</summary>
        static HashSet<string> GameAssemblies()
        {
            // After one successful read the set is kept for good.
            if (gameAssemblies != null) return gameAssemblies;

            gameAssemblies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string json = File.ReadAllText(Path.Combine(Application.dataPath, "ScriptingAssemblies.json"));
                // Takes every quoted name ending in ".dll", so "Assembly-CSharp.dll" adds
                // "Assembly-CSharp".
                foreach (Match match in Regex.Matches(json, "\"([^\"]+)\\.dll\""))
                    gameAssemblies.Add(match.Groups[1].Value);
            }
            catch (Exception e)
            {
                CoopLog.Warn($"Reading the game's list of its own assemblies failed ({e.Message}): mods in its Managed folder go unseen.");
                // Reset so the next call tries the file again; this time a snapshot of the names
                // loaded now is returned.
                gameAssemblies = null;
                return new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name),
                    StringComparer.OrdinalIgnoreCase);
            }
            return gameAssemblies;
        }

        /// <summary>The full path, ending in a directory separator.</summary>
        static string Full(string path) =>
            Path.GetFullPath(path ?? "").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }
}
