using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;
using static GK2Coop.Tests.JoinByIpTests;

namespace GK2Coop.Tests
{
    // Run alone, after the other tests: the plugin and the game stand-in loaded in this process
    // (Harmony patches, GameBalance.Me, Paths) stay for the rest of the test run.
    [CollectionDefinition(HostGuardTests.InProcess, DisableParallelization = true)]
    public class InProcessGameCollection { }

    /// <summary>
    /// The host's distance limit on a partner's world edits. An unchanged game only ever edits
    /// beside its player, so the far edit is made by a partner whose game is changed: this test
    /// runs the partner's game inside the test process (the plugin started as example/ starts it;
    /// its statics allow one per process, so no other test may do this) and has that game place a
    /// building far from its player while in build mode. The host is an example/ process as usual.
    /// </summary>
    [Collection(InProcess)]
    public class HostGuardTests
    {
        public const string InProcess = "A game inside the test process";

        [Fact]
        public void APartnersFarBuildIsRefusedAndANearOneLetThrough()
        {
            using var host = new Game(config: Config("Hosty", 27830, "[Hosting]\nAskFirst = Nobody\n"));
            HostThisWorld(host, 27830);
            using var partner = new InProcessGame(Config("Joiny", 27830));
            partner.Do(() => UnityEngine.StandIn.ClickLabel("Co-op"), 10);
            partner.Do(() => UnityEngine.StandIn.ClickLabel("Join"), 10);
            partner.Until(() => GK2Coop.CoopSession.ClientInWorld);
            host.WaitFor("Spawned Joiny's character at (0.00, 0.00, 0.00)");

            partner.Do(() => UnityEngine.StandIn.PressKey(KeyCode.N), 5);
            partner.Do(() => MainGame.WorldData.AddWgoData("fence", new Vector3(0f, 0f, 1f), "main", "", out _, true), 10);
            host.WaitFor("Client 1 sent world Add for fence ");
            host.WaitFor("Activity: Joiny built a fence.");
            partner.Do(() => MainGame.WorldData.AddWgoData("fence", new Vector3(0f, 0f, 300f), "main", "", out _, true), 10);
            var refusal = host.WaitFor("m from their character (100 at most): refused.");
            Assert.Matches(@"Joiny reached fence (29\d|30\d) m from", refusal);
            host.Do("wait 2");
            Assert.Single(host.Output.Split('\n'), l => l.Contains("Activity: Joiny built a fence"));
        }

        /// <summary>One game run inside this process on a thread of its own, as example/ runs it.</summary>
        private sealed class InProcessGame : IDisposable
        {
            private readonly BlockingCollection<(Action act, int frames)> actions = new BlockingCollection<(Action, int)>();
            private readonly Thread thread;
            private volatile bool stop;
            private Exception failed;

            public InProcessGame(string config)
            {
                var dir = Path.Combine(Path.GetTempPath(), "gk2coop-tests", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "com.gk2coop.prototype.cfg"), config);
                thread = new Thread(() =>
                {
                    try
                    {
                        Paths.SetRoot(dir);
                        UnityEngine.StandIn.SetDataPath(Path.Combine(dir, "GK2_Data"));
                        UnityEngine.StandIn.SetPersistentDataPath(Path.Combine(dir, "save"));
                        Chainloader.LoadPlugin(typeof(GK2Coop.Plugin));
                        GameStandIn.Boot();
                        var skip = 30;
                        while (!stop)
                        {
                            UnityEngine.StandIn.RunFrame();
                            Thread.Sleep((int)(UnityEngine.StandIn.FrameSeconds * 1000));
                            if (skip > 0) { skip--; continue; }
                            if (!actions.TryTake(out var next)) continue;
                            next.act();
                            skip = next.frames;
                        }
                    }
                    catch (Exception e) { failed = e; }
                }) { IsBackground = true };
                thread.Start();
            }

            /// <summary>Runs act between two frames, then lets the given frames go by.</summary>
            public void Do(Action act, int frames) => actions.Add((act, frames));

            /// <summary>Waits until the condition, read between frames, holds.</summary>
            public void Until(Func<bool> condition, int seconds = 60)
            {
                var until = DateTime.UtcNow.AddSeconds(seconds);
                while (DateTime.UtcNow < until)
                {
                    var done = new ManualResetEventSlim();
                    var holds = false;
                    Do(() => { holds = condition(); done.Set(); }, 0);
                    if (!done.Wait(TimeSpan.FromSeconds(10)) && failed != null) throw failed;
                    if (holds) return;
                    Thread.Sleep(200);
                }
                throw new TimeoutException("The in-process game never got there." + (failed != null ? " " + failed : ""));
            }

            public void Dispose()
            {
                stop = true;
                thread.Join(5000);
            }
        }
    }
}
