/*
 * Writes a per-run debug log file under the BepInEx root and mirrors Info, Warn and Error to the
 * plugin's BepInEx log. It also keeps per-channel packet and byte counters for network traffic.
 * Init must run first, because until it creates the writer, Write drops every line. Once Init has
 * subscribed, Unity's errors, exceptions and asserts during a co-op session are copied in, and
 * repeats are capped. Each line carries the wall-clock time, Unity's frame number and the session
 * role.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace GK2Coop
{
    // The co-op's own debug log, in BepInEx/GK2Coop-logs. The last dozen are kept, named with the time and
    // the process id.
    internal static class CoopLog
    {
        private const int KeepFiles = 12;
        private static StreamWriter writer;

        public static string FilePath { get; private set; }

        /// <summary>
        /// A null setting counts as verbose, so Debug lines are still written before the config
        /// entry is bound.
        /// </summary>
        public static bool Verbose => Plugin.VerboseLogging == null || Plugin.VerboseLogging.Value;

        static readonly Dictionary<string, int> sent = new Dictionary<string, int>();
        static readonly Dictionary<string, int> received = new Dictionary<string, int>();

        // Bytes too: the counts say how many packets went, these say how much of a connection they cost.
        static readonly Dictionary<string, long> sentBytes = new Dictionary<string, long>();
        static readonly Dictionary<string, long> receivedBytes = new Dictionary<string, long>();

        static readonly Dictionary<string, int> repeatedErrors = new Dictionary<string, int>();

        // ---------- Setup ----------

        public static void Init()
        {
            try
            {
                string folder = Path.Combine(BepInEx.Paths.BepInExRootPath, "GK2Coop-logs");
                Directory.CreateDirectory(folder);

                // Skip(KeepFiles - 1) keeps the 11 newest files, so together with the file about
                // to be created there are 12. A file that can't be deleted is left in place, and
                // the others are still handled.
                foreach (var old in new DirectoryInfo(folder).GetFiles("coop_*.log")
                                          .OrderByDescending(f => f.CreationTimeUtc).Skip(KeepFiles - 1))
                {
                    try { old.Delete(); } catch { }
                }

                FilePath = Path.Combine(folder, string.Format("coop_{0:yyyy-MM-dd_HH-mm-ss}_pid{1}.log",
                    DateTime.Now, Process.GetCurrentProcess().Id));
                // FileShare.ReadWrite lets other programs open the log while the game is writing
                // it. AutoFlush pushes each line to the file as soon as it is written.
                writer = new StreamWriter(new FileStream(FilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite),
                                          new UTF8Encoding(false)) { AutoFlush = true };

                writer.WriteLine(string.Format("GK2 Co-op {0} (build {1}) debug log. Game folder: {2}  pid {3}",
                    Plugin.Release, Plugin.BuildId,
                    Path.GetDirectoryName(UnityEngine.Application.dataPath), Process.GetCurrentProcess().Id));

                // Subscribing here means Unity's log is only mirrored once Init has succeeded.
                UnityEngine.Application.logMessageReceived += OnUnityLog;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't create the co-op debug log: " + e.Message); }
        }

        // ---------- Writing ----------

        public static void Info(string message) { Write("INFO ", message); Plugin.Log.LogInfo(message); }
        public static void Warn(string message) { Write("WARN ", message); Plugin.Log.LogWarning(message); }

        public static void Error(string message, Exception e = null)
        {
            Write("ERROR", e == null ? message : $"{message}: {e}");
            Plugin.Log.LogError(e == null ? message : (object)($"{message}: {e}"));
        }

        /// <summary>
        /// Debug goes only to this file, never to the BepInEx log, unlike Info, Warn and Error.
        /// </summary>
        public static void Debug(string message) { if (Verbose) Write("DEBUG", message); }

        public static void CountSent(string channel, int bytes) { Bump(sent, channel); AddBytes(sentBytes, channel, bytes); }
        public static void CountReceived(string channel, int bytes) { Bump(received, channel); AddBytes(receivedBytes, channel, bytes); }

        public static string Counters()
        {
            // Integer division rounds the kilobytes down. For example, channel "pos" with 5
            // packets and 3000 bytes prints "pos=5/2KB", and a channel with no byte entry shows
            // 0KB.
            string Format(Dictionary<string, int> d, Dictionary<string, long> bytes)
            {
                return d.Count == 0 ? "-" : string.Join(" ", d.OrderBy(p => p.Key)
                    .Select(p => $"{p.Key}={p.Value}/{(bytes.TryGetValue(p.Key, out var b) ? b / 1024 : 0)}KB"));
            }
            return $"sent[{Format(sent, sentBytes)}] recv[{Format(received, receivedBytes)}]";
        }

        public static void ResetCounters() { sent.Clear(); received.Clear(); sentBytes.Clear(); receivedBytes.Clear(); }

        private static void AddBytes(Dictionary<string, long> totals, string key, int bytes)
        {
            totals.TryGetValue(key, out long total);
            // Negative sizes are clamped to 0, so a bad count can't shrink the total.
            totals[key] = total + Math.Max(0, bytes);
        }

        private static void Bump(Dictionary<string, int> counts, string key)
        {
            // A missing key leaves n at 0, so the first call for a channel stores 1.
            counts.TryGetValue(key, out int n);
            counts[key] = n + 1;
        }

        // ---------- Unity's own log ----------

        // Errors, exceptions and failed asserts Unity reports during a co-op session, so they end up in the
        // co-op's log as well.
        private static void OnUnityLog(string condition, string stackTrace, UnityEngine.LogType type)
        {
            if (CoopSession.Role == CoopRole.None) return; // not in a co-op session
            if (type != UnityEngine.LogType.Error && type != UnityEngine.LogType.Exception
                && type != UnityEngine.LogType.Assert) return;

            // Unity can report the same thing every frame: the first three are logged, the rest only counted.
            repeatedErrors.TryGetValue(condition, out int seen);
            repeatedErrors[condition] = seen + 1;
            if (seen < 3) Write("UNITY", $"{type}: {condition}\n{stackTrace}".TrimEnd());
            else if (seen == 3) Write("UNITY", "(further repeats of this error are counted, not logged) " + condition);
        }

        private static void Write(string level, string message)
        {
            // Before Init, or after Init failed, writer is null and nothing is written. The catch
            // keeps a failed write from throwing into the caller.
            if (writer == null) return;
            try
            {
                string role = CoopSession.Role == CoopRole.None ? "----" : CoopSession.Role.ToString().ToUpperInvariant();
                // Produces lines such as "14:03:07.512 f1234    HOST   INFO  joined". The frame
                // number is padded to 7 characters and the role to 6, and the level strings passed
                // in are already 5 characters wide, so the columns line up.
                writer.WriteLine(string.Format("{0:HH:mm:ss.fff} f{1,-7} {2,-6} {3} {4}",
                    DateTime.Now, UnityEngine.Time.frameCount, role, level, message));
            }
            catch { }
        }
    }
}
