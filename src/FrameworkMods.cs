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
        public const string Prefix = "gk2fw:";

        private const string FrameworkId = "ru.garsatro.gk2.framework";

        private const string ImportedPrefix = "ru.garsatro.gk2.imported.";

        private static readonly Regex Registered = new Regex("^\\[[^:\\]]*:\\s*([^\\]]*?)\\s*\\] Registered GK2 mod \\[([^\\]]+)\\] (\\S+) by ([^;]*);");

        private static readonly Regex Loading = new Regex("^\\[[^:\\]]*:\\s*BepInEx\\] Loading \\[(.*)\\]\\s*$");

        private static readonly List<ModCheck.Mod> found = new List<ModCheck.Mod>();

        private static readonly HashSet<string> announced = new HashSet<string>();

        public static readonly HashSet<Assembly> Assemblies = new HashSet<Assembly>();

        private static string logPath;

        private static long readTo;

        private static string loading;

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
            var list = (type != null ? type.GetProperty("Mods", BindingFlags.Static | BindingFlags.Public)?.GetValue(null) : null) as System.Collections.IEnumerable;
            if (list == null)
                return null;

            var bepInExAssemblies = new HashSet<Assembly>(from p in Chainloader.PluginInfos.Values
                                                          where p?.Instance != null
                                                          select p.Instance.GetType().Assembly);
            var list2 = new List<ModCheck.Mod>();
            foreach (var item in list)
            {
                var type2 = item?.GetType();
                var value = type2?.GetProperty("Metadata")?.GetValue(item);
                var value2 = type2?.GetField("Instance", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(item);
                if (value == null || value2 == null)
                    return null;

                var type3 = value.GetType();
                var text = type3.GetProperty("Id")?.GetValue(value) as string;
                if (string.IsNullOrEmpty(text) || text == FrameworkId || text.StartsWith(ImportedPrefix, System.StringComparison.Ordinal) || Chainloader.PluginInfos.ContainsKey(text) || value2.GetType().Name == "ImportedSettingsMod" || bepInExAssemblies.Contains(value2.GetType().Assembly))
                    continue;

                var text2 = type3.GetProperty("Name")?.GetValue(value) as string;
                Assemblies.Add(value2.GetType().Assembly);
                list2.Add(new ModCheck.Mod
                {
                    Guid = Prefix + text,
                    Name = string.IsNullOrEmpty(text2) ? text : text2,
                    Version = type3.GetProperty("Version")?.GetValue(value)?.ToString() ?? ""
                });
            }
            return list2;
        }

        private static void Announce(List<ModCheck.Mod> mods)
        {
            foreach (var item in mods.Where((ModCheck.Mod m) => announced.Add(m.Guid)))
            {
                CoopLog.Info($"{item} ({item.Guid.Substring(Prefix.Length)}) is a mod only the GK2 Mod Framework loads (no BepInEx plugin): it counts as one of our mods.");
            }
        }

        private static List<ModCheck.Mod> FromLog()
        {
            try
            {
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
            var fileName = Path.GetFileName(CoopLog.FilePath ?? "");
            if (fileName.Length == 0)
                return false;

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
            return new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        private static void CatchUp()
        {
            using (var stream = Open(logPath))
            {
                var length = stream.Length;
                if (length < readTo)
                {
                    readTo = 0L;
                    loading = null;
                    found.Clear();
                }

                if (length == readTo)
                    return;

                stream.Seek(readTo, SeekOrigin.Begin);
                var array = new byte[length - readTo];
                var num = 0;
                while (num < array.Length)
                {
                    var num2 = stream.Read(array, num, array.Length - num);
                    if (num2 <= 0)
                        break;

                    num += num2;
                }
                var num3 = (num > 0) ? System.Array.LastIndexOf(array, (byte)10, num - 1) : (-1);
                if (num3 < 0)
                    return;

                readTo += num3 + 1;
                var array2 = System.Text.Encoding.UTF8.GetString(array, 0, num3 + 1).Split('\n');
                foreach (var line in array2)
                {
                    Parse(line.TrimEnd('\r'));
                }
            }
        }

        private static void Parse(string line)
        {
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

            var text = match.Groups[1].Value;
            var text2 = match.Groups[2].Value;
            var text3 = match.Groups[3].Value;
            var text4 = match.Groups[4].Value.Trim();
            if (text2 == FrameworkId || text2.StartsWith(ImportedPrefix, System.StringComparison.Ordinal) || Chainloader.PluginInfos.ContainsKey(text2))
                return;
            if (loading != null && loading != text && !loading.StartsWith(text + " ", System.StringComparison.Ordinal))
                return;

            var guid = Prefix + text2;
            if (found.Any((ModCheck.Mod m) => m.Guid == guid))
                return;

            found.Add(new ModCheck.Mod
            {
                Guid = guid,
                Name = text2,
                Version = text3
            });
            if (announced.Add(guid))
            {
                CoopLog.Info(text2 + " " + text3 + " by " + text4 + " is a mod only the GK2 Mod Framework loads (no BepInEx plugin): it counts as one of our mods.");
            }
        }
    }
}
