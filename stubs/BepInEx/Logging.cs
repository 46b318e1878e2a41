// Stand-in of BepInEx 5 (not BepInEx): log sources. Lines go to the console and to
// BepInEx/LogOutput.log in BepInEx's format "[Level  :    Source] message"; Debug lines are left out,
// as BepInEx's default log levels do.
using System;
using System.IO;
using System.Text;

namespace BepInEx.Logging
{
    /// <summary>
    /// Each source here writes its line straight to the console and to the file set by Open, under
    /// one lock, rather than raising a LogEvent for listeners as BepInEx's ManualLogSource does;
    /// the level filter is a fixed mask, not read from configuration.
    /// </summary>
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => LogOutput.Write(level, SourceName, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    internal static class LogOutput
    {
        private const LogLevel Shown = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info;
        private static readonly object Gate = new object();
        private static StreamWriter file;

        // A new launch's log replaces the last one's.
        public static void Open(string path)
        {
            lock (Gate)
            {
                file?.Dispose();
                var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                file = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            }
        }

        public static void Write(LogLevel level, string source, object data)
        {
            if ((level & Shown) == 0) return;
            string line = $"[{Name(level),-7}:{source,10}] {data}";
            lock (Gate)
            {
                Console.WriteLine(line);
                file?.WriteLine(line);
            }
        }

        private static string Name(LogLevel level)
        {
            if ((level & LogLevel.Fatal) != 0) return "Fatal";
            if ((level & LogLevel.Error) != 0) return "Error";
            if ((level & LogLevel.Warning) != 0) return "Warning";
            if ((level & LogLevel.Message) != 0) return "Message";
            if ((level & LogLevel.Info) != 0) return "Info";
            return "Debug";
        }
    }
}
