// The host's part: lays out BepInEx's folders under --dir, starts the plugin as BepInEx's chainloader
// does, shows the stand-in game's main menu, runs about 30 frames a second and takes the commands
// key, click, type, wait, show and quit on standard input between frames.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        var dir = Path.GetFullPath(args.Length > 1 && args[0] == "--dir" ? args[1] : "game");
        Paths.SetRoot(dir);
        StandIn.SetDataPath(Path.Combine(dir, "GK2_Data"));
        StandIn.SetPersistentDataPath(Path.Combine(dir, "save"));
        // BepInEx's chainloader runs before the game shows its first screen.
        Chainloader.LoadPlugin(typeof(GK2Coop.Plugin));
        GameStandIn.Boot();

        var commands = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Add(line);
            commands.CompleteAdding();
        }) { IsBackground = true }.Start();

        var waitUntil = 0f;
        while (true)
        {
            Frame();
            if (Time.unscaledTime < waitUntil || !commands.TryTake(out var line))
            {
                if (commands.IsCompleted && Time.unscaledTime >= waitUntil) return 0;
                continue;
            }
            var space = line.IndexOf(' ');
            var verb = (space < 0 ? line : line.Substring(0, space)).Trim();
            var rest = space < 0 ? "" : line.Substring(space + 1);
            switch (verb)
            {
                case "key": StandIn.PressKey(Enum.Parse<KeyCode>(rest.Trim(), true)); break;
                case "click": if (!StandIn.ClickLabel(rest.Trim())) Console.WriteLine($"[host] nothing to click: {rest}"); break;
                case "type": StandIn.TypeText(rest); break;
                case "wait": waitUntil = Time.unscaledTime + float.Parse(rest.Trim(), System.Globalization.CultureInfo.InvariantCulture); break;
                case "show":
                    var shown = StandIn.ScreenText();
                    foreach (var text in shown) Console.WriteLine("[screen] " + text);
                    Console.WriteLine($"[host] shown {shown.Count} lines");
                    break;
                case "quit": Frame(); return 0;
                case "": break;
                default: Console.WriteLine($"[host] unknown command: {line}"); break;
            }
        }
    }

    // One frame, paced to about 30 a second.
    private static void Frame()
    {
        StandIn.RunFrame();
        Thread.Sleep((int)(StandIn.FrameSeconds * 1000));
    }
}
