/*
 * Finds assemblies loaded from outside BepInEx's own folder that look like mods and reports them
 * as ModCheck.Mod entries whose Guid carries the "dll:" prefix. Read rescans the app domain only
 * when the number of loaded assemblies has changed; otherwise it returns a copy of the last
 * result. Scan drops libraries, anything under the BepInEx root and FrameworkMods' assemblies. It
 * names what remains by where its file sits: under the game root's Kebo folder, or under the
 * Managed folder, the mods code root or a workshop content path. Assemblies in the Managed folder
 * that the game lists as its own, read once by GameAssemblies, are left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;

namespace GK2Coop
{
    internal static class OutsideMods
    {
        /// <summary>
        /// Marks guids made here, so IsOne can tell them apart from other mod guids.
        /// </summary>
        public const string Prefix = "dll:";

        // Not anyone's mod: the framework, the runtime and the modding plumbing.
        private static readonly string[] Libraries =
        {
            "0Harmony", "HarmonyX", "Mono", "MonoMod", "Newtonsoft", "System", "Microsoft",
            "mscorlib", "netstandard", "Unity"
        };

        // Cached on the number of loaded assemblies.
        private static List<ModCheck.Mod> found = new List<ModCheck.Mod>();
        /// <summary>
        /// Starts at -1, which never equals an array length, so the first Read always scans.
        /// </summary>
        private static int seenCount = -1;
        /// <summary>
        /// Null until the list is read. It is set back to null when reading fails, so the next call
        /// tries again.
        /// </summary>
        private static HashSet<string> gameAssemblies;

        /// <summary>
        /// Uses an ordinal prefix match, and a null guid is never one.
        /// </summary>
        public static bool IsOne(string guid) => guid != null && guid.StartsWith(Prefix, StringComparison.Ordinal);

        public static List<ModCheck.Mod> Read()
        {
            try
            {
                Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
                // An equal count is taken to mean an unchanged set of assemblies, and the cached
                // list is reused.
                if (loaded.Length != seenCount)
                {
                    seenCount = loaded.Length;
                    found = Scan(loaded);
                }
            }
            catch (Exception e)
            {
                CoopLog.Debug("Looking for mods loaded outside BepInEx failed: " + e.Message);
            }
            // Returns a copy so callers cannot change the cache. After a failure this is the last
            // good list.
            return found.ToList();
        }

        private static List<ModCheck.Mod> Scan(Assembly[] assemblies)
        {
            // Full gives each folder exactly one trailing separator, so a prefix match stops at a
            // folder boundary instead of also matching a sibling folder whose name starts the same
            // way.
            string root = Full(Paths.GameRootPath);
            string data = Full(Paths.ManagedPath);
            string bepInEx = Full(Paths.BepInExRootPath);
            string kebo = System.IO.Path.Combine(root, "Kebo") + System.IO.Path.DirectorySeparatorChar;
            string patches = Full(LazyBearTechnology.ModsPaths.CodeRoot);

            var found = new Dictionary<string, ModCheck.Mod>(StringComparer.OrdinalIgnoreCase);
            foreach (Assembly assembly in assemblies)
            {
                string location;
                try
                {
                    // Dynamic or in-memory assemblies have no file location, so they cannot be
                    // sorted by folder.
                    if (assembly.IsDynamic || string.IsNullOrEmpty(assembly.Location))
                    {
                        continue;
                    }
                    location = System.IO.Path.GetFullPath(assembly.Location);
                }
                catch
                {
                    continue;
                }
                AssemblyName name = assembly.GetName();
                // Library names match by prefix, so any assembly whose name merely starts with,
                // say, "System" is skipped.
                if (Libraries.Any(l => name.Name.StartsWith(l, StringComparison.OrdinalIgnoreCase)) ||
                    location.StartsWith(bepInEx, StringComparison.OrdinalIgnoreCase) ||
                    FrameworkMods.Assemblies.Contains(assembly))
                {
                    continue;
                }

                string id;
                string label;
                if (location.StartsWith(kebo, StringComparison.OrdinalIgnoreCase))
                {
                    // mods/<id>/<name>.dll for the mods, core/<name>.dll for the core.
                    string[] parts = location.Substring(kebo.Length)
                        .Split(System.IO.Path.DirectorySeparatorChar);
                    // For example, Kebo/mods/foo/bar.dll splits into mods, foo and bar.dll, giving
                    // id kebo-foo and label "Kebo: foo". Kebo/core/x.dll gives kebo-core. A dll
                    // directly inside Kebo gives kebo- plus its file name.
                    id = parts[0].Equals("mods", StringComparison.OrdinalIgnoreCase) && parts.Length > 2
                        ? "kebo-" + parts[1]
                        : parts[0].Equals("core", StringComparison.OrdinalIgnoreCase)
                            ? "kebo-core"
                            : "kebo-" + System.IO.Path.GetFileNameWithoutExtension(location);
                    label = id == "kebo-core" ? "Kebo Core"
                        : "Kebo: " + (parts[0].Equals("mods", StringComparison.OrdinalIgnoreCase) && parts.Length > 2
                            ? parts[1]
                            : name.Name);
                }
                else if (location.StartsWith(data, StringComparison.OrdinalIgnoreCase) ||
                         location.StartsWith(patches, StringComparison.OrdinalIgnoreCase) ||
                         location.Replace('\\', '/').IndexOf("/workshop/content/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Anything in the game folder is a mod, unless it is the game's own code.
                    if (location.StartsWith(data, StringComparison.OrdinalIgnoreCase) &&
                        GameAssemblies().Contains(name.Name))
                    {
                        continue;
                    }
                    // Only the part before the first dot is kept, so Foo.dll and Foo.Extra.dll
                    // share the id Foo and merge into one entry.
                    id = name.Name.Split('.')[0];
                    label = id;
                }
                else
                {
                    continue;
                }

                // Gives major.minor.build, e.g. "1.2.3". An assembly without a version gets the
                // empty string.
                string version = name.Version?.ToString(3) ?? "";
                // Among assemblies sharing an id, the one whose version string sorts highest
                // ordinally is kept.
                if (!found.TryGetValue(id, out ModCheck.Mod seen) || string.CompareOrdinal(version, seen.Version) > 0)
                {
                    found[id] = new ModCheck.Mod { Guid = Prefix + id, Name = label, Version = version };
                }
            }
            // Sorts by label with case ignored, so the list keeps the same order across scans.
            List<ModCheck.Mod> result = found.Values.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
            foreach (ModCheck.Mod mod in result)
            {
                CoopLog.Info($"{mod} is a mod loaded outside BepInEx: it counts as one of our mods.");
            }
            return result;
        }

        // The game lists the names of its own assemblies in its data folder; mods go in its
        // Managed folder as well.
        private static HashSet<string> GameAssemblies()
        {
            if (gameAssemblies != null)
            {
                return gameAssemblies;
            }
            gameAssemblies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string json = System.IO.File.ReadAllText(
                    System.IO.Path.Combine(Application.dataPath, "ScriptingAssemblies.json"));
                // Takes every quoted string ending in .dll and keeps the part before the
                // extension, e.g. "Foo.dll" yields Foo.
                foreach (Match match in Regex.Matches(json, "\"([^\"]+)\\.dll\""))
                {
                    gameAssemblies.Add(match.Groups[1].Value);
                }
            }
            catch (Exception e)
            {
                CoopLog.Warn("Reading the game's list of its own assemblies failed (" + e.Message +
                             "): mods in its Managed folder go unseen.");
                gameAssemblies = null;
                // Falls back to the name of every loaded assembly, so on this call no assembly in
                // the Managed folder counts as a mod.
                return new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetName().Name), StringComparer.OrdinalIgnoreCase);
            }
            return gameAssemblies;
        }

        /// <summary>
        /// For example, both C:\Game and C:\Game\ become C:\Game\.
        /// </summary>
        private static string Full(string path) =>
            System.IO.Path.GetFullPath(path ?? "").TrimEnd(System.IO.Path.DirectorySeparatorChar) +
            System.IO.Path.DirectorySeparatorChar;
    }
}
