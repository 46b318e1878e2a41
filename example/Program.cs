// The host's part: lays out BepInEx's folders under --dir, starts the plugin as BepInEx's chainloader
// does, shows the stand-in game's main menu, runs about 30 frames a second and takes the commands
// key, click, type, wait, show and quit on standard input between frames.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Steamworks;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        var dir = Path.GetFullPath(args.Length > 1 && args[0] == "--dir" ? args[1] : "game");
        Paths.SetRoot(dir);
        StandIn.SetDataPath(Path.Combine(dir, "GK2_Data"));
        StandIn.SetPersistentDataPath(Path.Combine(dir, "save"));
        // Other (pretend) plugins already loaded: --mod guid=name=version.
        for (var i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--mod") { var m = args[i + 1].Split('='); Chainloader.AddPluginInfo(m[0], m[1], m[2]); }
        // BepInEx's chainloader runs before the game shows its first screen.
        Chainloader.LoadPlugin(typeof(GK2Coop.Plugin));
        Chainloader.LoadPlugins(Paths.PluginPath);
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
                // Steam's full-screen gamepad keyboard, while it is up, takes what is typed (one line, then submitted).
                case "type": if (SteamStandIn.GamepadTextOpen) SteamStandIn.SubmitGamepadText(rest); else StandIn.TypeText(rest); break;
                case "wait": waitUntil = Time.unscaledTime + float.Parse(rest.Trim(), System.Globalization.CultureInfo.InvariantCulture); break;
                case "show":
                    ShowSteam();
                    var shown = StandIn.ScreenText();
                    if (SteamStandIn.GamepadTextOpen) shown.Add("Steam keyboard: " + SteamStandIn.GamepadTextDescription);
                    foreach (var text in shown) Console.WriteLine("[screen] " + text);
                    Console.WriteLine($"[host] shown {shown.Count} lines");
                    break;
                case "quit": Frame(); return 0;
                case "": break;
                default: Console.WriteLine($"[host] unknown command: {line}"); break;
            }
        }
    }

    // What the game has put on Steam (not on screen): rich presence, lobbies with their data, overlay windows opened.
    private static void ShowSteam()
    {
        foreach (var p in SteamStandIn.RichPresence) Console.WriteLine($"[steam] rich presence {p.Key} = {p.Value}");
        foreach (var l in SteamStandIn.Lobbies)
        {
            Console.WriteLine($"[steam] lobby {l.Id}: {l.Type}, up to {l.Limit}, {l.Members} member(s)");
            foreach (var d in l.Data) Console.WriteLine($"[steam] lobby data {d.Key} = {d.Value}");
        }
        foreach (var o in SteamStandIn.OverlayOpened) Console.WriteLine("[steam] overlay opened: " + o);
    }

    // One frame, paced to about 30 a second.
    private static void Frame()
    {
        StandIn.RunFrame();
        Thread.Sleep((int)(StandIn.FrameSeconds * 1000));
    }
}
