/*
 * Builds the list of mods that the GK2 Mod Framework loads without a BepInEx plugin, each keyed by
 * a GUID with the "gk2fw:" prefix so it can be handled like a plugin mod. Read returns an empty
 * list when the framework plugin isn't loaded. Otherwise it asks the framework's API through
 * reflection, and falls back to scanning the BepInEx log when the API can't be read or throws. The
 * log scan first finds the right LogOutput file (searching at most every five seconds), then reads
 * it incrementally, keeping found, loading and readTo between calls. Each mod is announced in our
 * log only once, from either path.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace GK2Coop
{
    internal static class FrameworkMods
    {
        /// <summary>
        /// Marks a framework-only mod's GUID; IsOne tests for it with an ordinal match.
        /// </summary>
        public const string Prefix = "gk2fw:";

        private const string FrameworkId = "ru.garsatro.gk2.framework";

        private const string ImportedPrefix = "ru.garsatro.gk2.imported.";

        /// <summary>
        /// Group 1 is the log source after the colon in the leading bracket, group 2 the mod id,
        /// group 3 the version, and group 4 the author, up to the first semicolon.
        /// </summary>
        private static readonly Regex Registered = new Regex("^\\[[^:\\]]*:\\s*([^\\]]*?)\\s*\\] Registered GK2 mod \\[([^\\]]+)\\] (\\S+) by ([^;]*);");

        /// <summary>
        /// Captures the bracketed text of a BepInEx "Loading [...]" line, which Parse keeps as the
        /// plugin currently loading.
        /// </summary>
        private static readonly Regex Loading = new Regex("^\\[[^:\\]]*:\\s*BepInEx\\] Loading \\[(.*)\\]\\s*$");

        private static readonly List<ModCheck.Mod> found = new List<ModCheck.Mod>();

        private static readonly HashSet<string> announced = new HashSet<string>();

        /// <summary>
        /// Filled by FromApi with each framework-only mod's assembly and never cleared here.
        /// </summary>
        public static readonly HashSet<Assembly> Assemblies = new HashSet<Assembly>();

        private static string logPath;

        /// <summary>
        /// Byte offset in the log just past the last complete line already parsed.
        /// </summary>
        private static long readTo;

        private static string loading;

        /// <summary>
        /// Unscaled time before which FindOurLog won't search the log folder again.
        /// </summary>
        private static float nextSearch;

        public static bool IsOne(string guid)
        {
            return guid != null && guid.StartsWith(Prefix, System.StringComparison.Ordinal);
        }

        public static List<ModCheck.Mod> Read()
        {
            BepInEx.PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(FrameworkId, out info) || info?.Instance == null)
                return new List<ModCheck.Mod>();

            try
            {
                var fromApi = FromApi(info.Instance.GetType().Assembly);
                // A null from FromApi means the API didn't look as expected, so the log is used;
                // an empty list is still a valid answer and is returned.
                if (fromApi != null)
                {
                    Announce(fromApi);
                    return fromApi;
                }
            }
            catch (System.Exception ex)
            {
                CoopLog.Debug("Reading the GK2 Mod Framework's mods failed (" + ex.Message + "); reading its log instead.");
            }
            return FromLog();
        }

        private static List<ModCheck.Mod> FromApi(Assembly framework)
        {
            var type = framework.GetType("GK2.Framework.FrameworkApi");
            // Reads the public static Mods property of GK2.Framework.FrameworkApi; a missing type
            // or property, or a value that isn't enumerable, gives null.
            var list = (type != null ? type.GetProperty("Mods", BindingFlags.Static | BindingFlags.Public)?.GetValue(null) : null) as System.Collections.IEnumerable;
            if (list == null)
                return null;

            // The assembly of every loaded BepInEx plugin, used below to drop framework entries
            // whose mod code lives in a plugin.
            var bepInExAssemblies = new HashSet<Assembly>(from p in Chainloader.PluginInfos.Values
                                                          where p?.Instance != null
                                                          select p.Instance.GetType().Assembly);
            var mods = new List<ModCheck.Mod>();
            foreach (var item in list)
            {
                var entryType = item?.GetType();
                var metadata = entryType?.GetProperty("Metadata")?.GetValue(item);
                var modInstance = entryType?.GetField("Instance", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(item);
                // One malformed entry voids the whole API answer, so Read falls back to the log
                // rather than returning a partial list.
                if (metadata == null || modInstance == null)
                    return null;

                var metadataType = metadata.GetType();
                var id = metadataType.GetProperty("Id")?.GetValue(metadata) as string;
                // Skips the framework itself, imported entries, ids that are also BepInEx plugin
                // GUIDs, ImportedSettingsMod instances, and mods whose type sits in a plugin
                // assembly, since none of these is a framework-only mod.
                if (string.IsNullOrEmpty(id) || id == FrameworkId || id.StartsWith(ImportedPrefix, System.StringComparison.Ordinal) || Chainloader.PluginInfos.ContainsKey(id) || modInstance.GetType().Name == "ImportedSettingsMod" || bepInExAssemblies.Contains(modInstance.GetType().Assembly))
                    continue;

                var name = metadataType.GetProperty("Name")?.GetValue(metadata) as string;
                Assemblies.Add(modInstance.GetType().Assembly);
                mods.Add(new ModCheck.Mod
                {
                    Guid = Prefix + id,
                    Name = string.IsNullOrEmpty(name) ? id : name,
                    Version = metadataType.GetProperty("Version")?.GetValue(metadata)?.ToString() ?? ""
                });
            }
            return mods;
        }

        private static void Announce(List<ModCheck.Mod> mods)
        {
            // announced.Add is false for a GUID already logged, so only new mods pass the filter;
            // it runs lazily as the loop advances.
            foreach (var item in mods.Where((ModCheck.Mod m) => announced.Add(m.Guid)))
            {
                // The substring drops the prefix to show the framework's own id.
                CoopLog.Info($"{item} ({item.Guid.Substring(Prefix.Length)}) is a mod only the GK2 Mod Framework loads (no BepInEx plugin): it counts as one of our mods.");
            }
        }

        private static List<ModCheck.Mod> FromLog()
        {
            try
            {
                // Once logPath is known it is reused; until then each call may search. A copy of
                // found is returned so callers can't change the shared list.
                if (logPath != null || FindOurLog())
                    CatchUp();
            }
            catch (System.Exception ex)
            {
                CoopLog.Debug("Reading the BepInEx log for GK2 Mod Framework mods failed: " + ex.Message);
            }
            return found.ToList();
        }

        private static bool FindOurLog()
        {
            if (Time.unscaledTime < nextSearch)
                return false;

            nextSearch = Time.unscaledTime + 5f;
            // The file name of our own log; the BepInEx log that mentions it is taken as the one
            // to read.
            var fileName = Path.GetFileName(CoopLog.FilePath ?? "");
            if (fileName.Length == 0)
                return false;

            // Each candidate is read in full; the first one containing our file name wins.
            foreach (var item in Directory.GetFiles(Paths.BepInExRootPath, "LogOutput.log*"))
            {
                using (var stream = Open(item))
                using (var streamReader = new StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    if (streamReader.ReadToEnd().Contains(fileName))
                    {
                        logPath = item;
                        CoopLog.Debug("Our BepInEx log is " + Path.GetFileName(item) + ".");
                        return true;
                    }
                }
            }
            return false;
        }

        private static FileStream Open(string file)
        {
            // Sharing ReadWrite and Delete lets us read while BepInEx still has the file open for
            // writing.
            return new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        private static void CatchUp()
        {
            using (var stream = Open(logPath))
            {
                var length = stream.Length;
                // A file shorter than readTo has been replaced or truncated, so parsing restarts
                // from byte zero with all parse state cleared.
                if (length < readTo)
                {
                    readTo = 0L;
                    loading = null;
                    found.Clear();
                }

                if (length == readTo)
                    return;

                stream.Seek(readTo, SeekOrigin.Begin);
                var buffer = new byte[length - readTo];
                var filled = 0;
                // Reads until the buffer is full or the stream ends early.
                while (filled < buffer.Length)
                {
                    var justRead = stream.Read(buffer, filled, buffer.Length - filled);
                    if (justRead <= 0)
                        break;

                    filled += justRead;
                }
                // Only text up to the last newline is parsed; a trailing partial line is left for
                // the next call. E.g. 100 new bytes with the last newline at index 79: readTo
                // grows by 80 and bytes 80–99 are read again later.
                var lastNewline = (filled > 0) ? System.Array.LastIndexOf(buffer, (byte)10, filled - 1) : (-1);
                if (lastNewline < 0)
                    return;

                readTo += lastNewline + 1;
                var lines = System.Text.Encoding.UTF8.GetString(buffer, 0, lastNewline + 1).Split('\n');
                foreach (var line in lines)
                {
                    // TrimEnd drops the carriage return of CRLF line ends.
                    Parse(line.TrimEnd('\r'));
                }
            }
        }

        private static void Parse(string line)
        {
            // After the chainloader finishes, no plugin is loading, so later registrations aren't
            // tied to one.
            if (line.EndsWith("] Chainloader startup complete", System.StringComparison.Ordinal))
            {
                loading = null;
                return;
            }
            var match = Loading.Match(line);
            if (match.Success)
            {
                loading = match.Groups[1].Value;
                return;
            }
            match = Registered.Match(line);
            if (!match.Success)
                return;

            var source = match.Groups[1].Value;
            var id = match.Groups[2].Value;
            var version = match.Groups[3].Value;
            var author = match.Groups[4].Value.Trim();
            if (id == FrameworkId || id.StartsWith(ImportedPrefix, System.StringComparison.Ordinal) || Chainloader.PluginInfos.ContainsKey(id))
                return;
            // While a plugin is loading, a registration counts only if its log source equals the
            // loading text or is its start followed by a space; with no plugin loading, any source
            // counts.
            if (loading != null && loading != source && !loading.StartsWith(source + " ", System.StringComparison.Ordinal))
                return;

            var guid = Prefix + id;
            // The same mod registered again, or seen again after a re-read, is added once.
            if (found.Any((ModCheck.Mod m) => m.Guid == guid))
                return;

            found.Add(new ModCheck.Mod
            {
                Guid = guid,
                Name = id,
                Version = version
            });
            // announced is shared with the API path, so a mod seen both ways is announced once.
            if (announced.Add(guid))
            {
                CoopLog.Info(id + " " + version + " by " + author + " is a mod only the GK2 Mod Framework loads (no BepInEx plugin): it counts as one of our mods.");
            }
        }
    }
}
