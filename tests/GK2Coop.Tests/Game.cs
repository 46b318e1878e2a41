using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

// Each test runs one or two games as processes of their own; a few test classes at a time keep a
// small machine from starving their frames.
[assembly: Xunit.CollectionBehavior(MaxParallelThreads = 3)]

namespace GK2Coop.Tests
{
    /// <summary>
    /// One player's game: example/ run as its own process on a folder of its own, driven through
    /// standard input the way a player would, and read back from what it prints and writes.
    /// </summary>
    internal sealed class Game : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new List<string>();
        private int read;

        public readonly string Dir;

        public Game(string dir = null, string config = null, string[] mods = null, Dictionary<string, string> env = null)
        {
            Dir = dir ?? Path.Combine(Path.GetTempPath(), "gk2coop-tests", Guid.NewGuid().ToString("N"));
            if (config != null)
            {
                Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
                File.WriteAllText(ConfigFile, config);
            }
            // example/ is built beside the tests, as its project reference.
            var exe = Path.Combine(AppContext.BaseDirectory, "example.dll");
            var start = new ProcessStartInfo("dotnet", $"\"{exe}\" --dir \"{Dir}\"" + string.Concat((mods ?? new string[0]).Select(m => $" --mod \"{m}\"")))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var pair in env ?? new Dictionary<string, string>()) start.Environment[pair.Key] = pair.Value;   // e.g. the Steam stand-in's user
            process = Process.Start(start);
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string ConfigFile => Path.Combine(Dir, "BepInEx", "config", "com.gk2coop.prototype.cfg");

        public void Do(params string[] commands)
        {
            foreach (var command in commands) process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
        }

        /// <summary>Waits for a printed line holding the text, after the last one waited for.</summary>
        public string WaitFor(string text, int seconds = 60)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                lock (lines)
                {
                    for (var i = read; i < lines.Count; i++)
                    {
                        if (!lines[i].Contains(text)) continue;
                        read = i + 1;
                        return lines[i];
                    }
                }
                if (process.HasExited) break;
                Thread.Sleep(50);
            }
            throw new TimeoutException($"No line with '{text}'. Printed:\n" + Output);
        }

        /// <summary>What is on screen now, one line each.</summary>
        public List<string> Show()
        {
            Do("show");
            WaitFor("[host] shown ");
            lock (lines)
            {
                var end = read - 1;
                var start = lines.FindLastIndex(end - 1, l => !l.StartsWith("[screen] ")) + 1;
                return lines.Skip(start).Take(end - start).Select(l => l.Substring(9)).ToList();
            }
        }

        public string Output { get { lock (lines) return string.Join("\n", lines); } }

        /// <summary>The screen once it shows the line (or after ten seconds).</summary>
        public List<string> Screen(string line)
        {
            var screen = Show();
            for (var i = 0; i < 20 && !screen.Contains(line); i++)
            {
                Do("wait 0.5");
                screen = Show();
            }
            return screen;
        }

        /// <summary>Waits until a printed line holds the text, wherever it is.</summary>
        public void Printed(string text, int seconds = 20)
        {
            for (var i = 0; i < seconds * 10 && !Output.Contains(text); i++) Thread.Sleep(100);
            Xunit.Assert.Contains(text, Output);
        }

        /// <summary>The co-op log (BepInEx/GK2Coop-logs) with its debug lines, as written so far.</summary>
        public string Log
        {
            get
            {
                var file = Directory.GetFiles(Path.Combine(Dir, "BepInEx", "GK2Coop-logs"), "coop_*.log").Single();
                using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                return reader.ReadToEnd();
            }
        }

        /// <summary>Waits until the co-op log holds the text.</summary>
        public void Logged(string text, int seconds = 20)
        {
            for (var i = 0; i < seconds * 10 && !Log.Contains(text); i++) Thread.Sleep(100);
            Xunit.Assert.Contains(text, Log);
        }

        public void Quit(int seconds = 20)
        {
            Do("quit");
            if (!process.WaitForExit(seconds * 1000)) process.Kill(true);
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill(true);
            process.Dispose();
        }
    }
}
