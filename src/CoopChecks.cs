using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using GK2.FlowCanvasNodes;
using HarmonyLib;
using UnityEngine;

namespace GK2Coop
{
    // A mod only the GK2 Mod Framework loads has no BepInEx plugin: as far as BepInEx is concerned,
    // a host with that mod and a host without look identical. The framework knows better.
    internal static class FrameworkMods
    {
        /// <summary>
        /// Keeps these mods' IDs apart from BepInEx plugin GUIDs in the shared mod list; IsOne
        /// tests for it.
        /// </summary>
        public const string Prefix = "gk2fw:";
        private const string FrameworkId = "ru.garsatro.gk2.framework";
        private const string ImportedPrefix = "ru.garsatro.gk2.imported.";
        private static readonly Regex Registered = new Regex(@"^\[[^:\]]*:\s*([^\]]*?)\s*\] Registered GK2 mod \[([^\]]+)\] (\S+) by ([^;]*);");
        private static readonly Regex Loading = new Regex(@"^\[[^:\]]*:\s*BepInEx\] Loading \[(.*)\]\s*$");

        private static readonly HashSet<string> announced = new HashSet<string>();

        public static bool IsOne(string guid) { return guid != null && guid.StartsWith(Prefix, StringComparison.Ordinal); }

        // The assemblies they came from: their configs count like a plugin's.
        public static readonly HashSet<Assembly> Assemblies = new HashSet<Assembly>();

        // Read straight out of the framework, and out of our own log when its interface is not there.
        public static List<ModCheck.Mod> Read()
        {
            PluginInfo framework;
            // Without the framework loaded, or before its plugin instance exists, there is nothing
            // to read and the list is empty.
            if (!Chainloader.PluginInfos.TryGetValue(FrameworkId, out framework) || framework?.Instance == null) return new List<ModCheck.Mod>();

            try
            {
                var read = FromApi(framework.Instance.GetType().Assembly);
                if (read != null) { Announce(read); return read; }
            }
            catch (Exception error) { CoopLog.Debug("Reading the GK2 Mod Framework's mods failed (" + error.Message + "); reading its log instead."); }
            return FromLog();
        }

        // FrameworkApi.Mods, by name: there is no typed reference to the framework.
        static List<ModCheck.Mod> FromApi(Assembly framework)
        {
            var type = framework.GetType("GK2.Framework.FrameworkApi");
            var getter = type?.GetProperty("Mods", BindingFlags.Public | BindingFlags.Static);
            var mods = getter?.GetValue(null) as System.Collections.IEnumerable;
            if (mods == null) return null;

            var plugins = new HashSet<Assembly>(Chainloader.PluginInfos.Values.Where(p => p?.Instance != null).Select(p => p.Instance.GetType().Assembly));
            var result = new List<ModCheck.Mod>();
            foreach (var registration in mods)
            {
                var registrationType = registration?.GetType();
                var meta = registrationType?.GetProperty("Metadata")?.GetValue(registration);
                var instance = registrationType?.GetField("Instance", BindingFlags.Public | BindingFlags.Instance)?.GetValue(registration);
                // One registration of an unexpected shape makes the whole read null, so Read falls
                // back to the log rather than returning a partial list.
                if (meta == null || instance == null) return null;

                var metaType = meta.GetType();
                var id = metaType.GetProperty("Id")?.GetValue(meta) as string;
                if (string.IsNullOrEmpty(id) || id == FrameworkId || id.StartsWith(ImportedPrefix, StringComparison.Ordinal)) continue;
                if (Chainloader.PluginInfos.ContainsKey(id) || instance.GetType().Name == "ImportedSettingsMod") continue; // BepInEx already has it, or the other side of an import
                // A mod whose assembly also holds a BepInEx plugin is already covered by that
                // plugin's entry.
                if (plugins.Contains(instance.GetType().Assembly)) continue;

                var name = metaType.GetProperty("Name")?.GetValue(meta) as string;
                // Assemblies is only ever added to, so it stays filled across calls even after a
                // mod stops being listed.
                Assemblies.Add(instance.GetType().Assembly);
                result.Add(new ModCheck.Mod { Guid = Prefix + id, Name = string.IsNullOrEmpty(name) ? id : name, Version = metaType.GetProperty("Version")?.GetValue(meta)?.ToString() ?? "" });
            }
            return result;
        }

        static void Announce(List<ModCheck.Mod> mods)
        {
            foreach (var mod in mods.Where(m => announced.Add(m.Guid)))
                CoopLog.Info(mod + " (" + mod.Guid.Substring(Prefix.Length) + ") is a mod only the GK2 Mod Framework loads (no BepInEx plugin): it counts as one of our mods.");
        }

        // Fallback: the registrations in our own log. BepInEx names each plugin it loads in a line
        // of its own, so the registrations between two of those lines belong to that one.
        static string logPath;
        static long readTo;
        static string loading;
        static float nextSearch;
        static readonly List<ModCheck.Mod> found = new List<ModCheck.Mod>();

        static List<ModCheck.Mod> FromLog()
        {
            try
            {
                // Until our log is found, the result is whatever was collected so far, which is
                // empty on a first try.
                if (logPath == null && !FindOurLog()) return found.ToList();
                CatchUp();
            }
            catch (Exception error) { CoopLog.Debug("Reading the BepInEx log for GK2 Mod Framework mods failed: " + error.Message); }
            return found.ToList();
        }

        // The BepInEx log that names our own log file, looked for at most every five seconds.
        static bool FindOurLog()
        {
            // Read may be called often, and each search reads every log file in full, so the
            // search is throttled.
            if (Time.unscaledTime < nextSearch) return false;
            nextSearch = Time.unscaledTime + 5f;

            // A log that mentions our own log file's name is taken to be this launch's BepInEx
            // log.
            var ours = Path.GetFileName(CoopLog.FilePath ?? "");
            if (ours.Length == 0) return false;

            foreach (var file in Directory.GetFiles(Paths.BepInExRootPath, "LogOutput.log*"))
            {
                using (var stream = Open(file))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    if (!reader.ReadToEnd().Contains(ours)) continue;
                    logPath = file;
                    CoopLog.Debug("Our BepInEx log is " + Path.GetFileName(file) + ".");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The log is still open for writing by BepInEx, so it is opened with shared read, write
        /// and delete access.
        /// </summary>
        static FileStream Open(string file) { return new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }

        static void CatchUp()
        {
            using (var stream = Open(logPath))
            {
                var length = stream.Length;
                // A log shorter than the offset already read means the file was replaced by a new
                // launch, so the offset, the current plugin and everything found from the old file
                // are dropped together.
                if (length < readTo) { readTo = 0; loading = null; found.Clear(); }   // the previous launch is gone
                if (length == readTo) return;

                stream.Seek(readTo, SeekOrigin.Begin);
                // Reads everything appended since the last call; with a read offset of 100 and a
                // length of 250, that is 150 bytes starting at byte 100.
                var buffer = new byte[length - readTo];
                int got = 0;
                while (got < buffer.Length)
                {
                    var n = stream.Read(buffer, got, buffer.Length - got);
                    if (n <= 0) break;
                    got += n;
                }

                // Only whole lines are parsed: the offset moves past the last newline, and a
                // trailing partial line is read again on the next call once it is complete.
                var last = got > 0 ? Array.LastIndexOf(buffer, (byte)'\n', got - 1) : -1;
                if (last < 0) return;   // not a whole line yet

                readTo += last + 1;
                foreach (var line in Encoding.UTF8.GetString(buffer, 0, last + 1).Split('\n'))
                    Parse(line.TrimEnd('\r'));
            }
        }

        static void Parse(string line)
        {
            // Registrations after chainloading are no longer credited to the last plugin loaded.
            if (line.EndsWith("] Chainloader startup complete", StringComparison.Ordinal)) { loading = null; return; }

            var load = Loading.Match(line);
            if (load.Success) { loading = load.Groups[1].Value; return; }

            var reg = Registered.Match(line);
            if (!reg.Success) return;

            var plugin = reg.Groups[1].Value;
            var modId = reg.Groups[2].Value;
            var version = reg.Groups[3].Value;
            var author = reg.Groups[4].Value.Trim();

            if (modId == FrameworkId || modId.StartsWith(ImportedPrefix, StringComparison.Ordinal) || Chainloader.PluginInfos.ContainsKey(modId)) return;
            // Outside any BepInEx loading line every registration counts; inside one, it must come
            // from the plugin being loaded, matched on the whole name or on the name followed by a
            // space, since a loading line carries more after the name.
            if (loading != null && loading != plugin && !loading.StartsWith(plugin + " ", StringComparison.Ordinal)) return;

            var guid = Prefix + modId;
            // Guards against the same registration being logged twice; found holds each framework
            // mod once.
            if (found.Any(m => m.Guid == guid)) return;

            found.Add(new ModCheck.Mod { Guid = guid, Name = modId, Version = version });
            // announced is shared with the API path, so a mod is logged once whichever path found
            // it.
            if (announced.Add(guid))
                CoopLog.Info(modId + " " + version + " by " + author + " is a mod only the GK2 Mod Framework loads (no BepInEx plugin): it counts as one of our mods.");
        }
    }

    // Time-of-day events: the game re-runs the story graph's check tick every second once one has
    // fired, and an event that throws inside the game's own code sets nothing, so the next tick
    // finds it again and throws again, 60 times a minute, for the rest of the game. In co-op a
    // failed event is marked as called. Singleplayer is left exactly as the game wrote it.
    [HarmonyPatch(typeof(Flow_OnTimeOfDayEvent), "CheckCall")]
    internal static class TimeOfDayEventsFailOnce
    {
        private static readonly HashSet<Flow_OnTimeOfDayEvent> logged = new HashSet<Flow_OnTimeOfDayEvent>();
        private static readonly AccessTools.FieldRef<Flow_OnTimeOfDayEvent, bool> CalledField =
            AccessTools.FieldRefAccess<Flow_OnTimeOfDayEvent, bool>("called");

        // A finalizer, because it has to see whether the original method threw.
        private static Exception Finalizer(Exception __exception, Flow_OnTimeOfDayEvent __instance)
        {
            if (__exception == null) return null;      // nothing failed
            // Singleplayer sees the exception exactly as if the method had not been patched.
            if (CoopSession.Role == CoopRole.None) return __exception;

            CalledField(__instance) = true;            // stop the per-second re-run

            // Each failing event instance is logged once; later failures are swallowed without a
            // message.
            if (logged.Add(__instance))
            {
                string where;
                // The graph or its agent may itself be in a broken state, so describing where the
                // failure happened must not throw from inside the finalizer.
                try { var g = __instance.graph; where = "'" + g?.name + "'" + (g?.agent != null ? " on " + g.agent.name : ""); }
                catch { where = "a story graph"; }
                CoopLog.Warn("A time-of-day event in " + where + " failed in the game's own code; counted as done so it doesn't run again every tick. " + __exception.GetType().Name + ": " + __exception.Message + "\n" + __exception.StackTrace);
            }
            // Returning null makes Harmony treat the call as having completed normally.
            return null;   // swallowed
        }
    }

    // The host rolls body delivery for everyone: a client also rolling it would move only its own
    // body, so the same character's body would disagree between what the two game clocks delivered.
    // A client skips its own roll and takes the node's 'fail' port instead.
    [HarmonyPatch(typeof(Flow_Body), "DoAction")]
    internal static class HostRollsBodies
    {
        // The node's private 'fail' port, by name.
        private static readonly AccessTools.FieldRef<Flow_Body, FlowCanvas.FlowOutput> FailPort =
            AccessTools.FieldRefAccess<Flow_Body, FlowCanvas.FlowOutput>("fail");

        /// <summary>
        /// Runs after other prefixes, so __runOriginal reflects whether any of them already skipped
        /// the node.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static bool Prefix(Flow_Body __instance, FlowCanvas.Flow flow, bool __runOriginal)
        {
            if (!__runOriginal) return false;                       // another mod stopped it: theirs now
            if (!NpcSync.ClientFollowsHost) return true;            // the host rolls for everyone

            CoopLog.Debug("Skipped our own body delivery roll; the host's game delivers bodies.");
            try
            {
                // Taking 'fail' lets the graph carry on down its failure branch instead of
                // stopping at this node.
                FailPort(__instance).Call(flow);
            }
            catch (Exception error) { CoopLog.Error("Skipping the body roll failed", error); }
            return false;
        }
    }

    [HarmonyPatch]
    internal static class ZonesAreForOurOwnCharacter
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var type in new[] { typeof(SoundZoneCollider), typeof(TownSoundZone), typeof(VerticalFogDisableZone) })
            {
                yield return AccessTools.Method(type, "OnTriggerEnter");
                yield return AccessTools.Method(type, "OnTriggerExit");
            }
        }

        private static bool Prefix(Collider other)
        {
            return !PlayerSync.IsAvatarTransform(other != null ? other.transform : null);
        }
    }
}
