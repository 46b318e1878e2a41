namespace GK2Coop
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using BepInEx;
    using BepInEx.Bootstrap;
    using HarmonyLib;
    using LazyBearTechnology;
    using UnityEngine;

    internal static class ModCompat
    {
        internal sealed class Target
        {
            public string Guid;
            public string Name;

            /// <summary>The version the mod has only been run with.</summary>
            public string Made;
            public string What;

            public bool Present;
            public string Version;
            /// <summary>
            /// A listed mod counts as off when it is loaded and either its version string is not
            /// exactly Made or the members we reach into were not found. A mod that is not loaded
            /// never counts, whatever its version.
            /// </summary>
            public bool Differs => Present && (Version != Made || !Fits);

            /// <summary>
            /// Whether the installed version is one we know: the methods we
            /// reach into are still there to be reached. "Tested with" is not
            /// this -- a version we never looked at but which has the same
            /// methods works, and one we tested on that was rewritten has a
            /// Move button with nothing behind it.
            /// </summary>
            public bool Fits = true;
        }

        private static bool started;

        /// <summary>One look at the players, for the notice about mods.</summary>
        private static bool noticeShown;

        private static readonly Target Pin = new Target
        {
            Guid = "example.author.gk2.recipepin",
            Name = "Pin My Recipe",
            Made = "1.6.0",
            What = "a partner's crafts count for its pins",
        };

        private static readonly Target MoveBuildings = new Target
        {
            Guid = "gk2.movebuilding",
            Name = "GK2 Move Buildings",
            Made = "0.7.5",
            What = "upgrades in place go through the host",
        };

        private static readonly Target Relocation = new Target
        {
            Guid = "com.example.gk2.movestations",
            Name = "Keeper's Relocation Service",
            Made = "2.3.7",
            What = "moved stations move in everyone's game",
        };

        private static readonly Target BabyPets = new Target
        {
            Guid = "com.comunidade.gk2.babypetsmod",
            Name = "GK2 Baby Pets Companion Mod",
            Made = "1.2.0",
            What = "your pet follows you, not the other players",
        };

        private static readonly Target LongerDays = new Target
        {
            Guid = "gk2.longerdays",
            Name = "GK2 Longer Days",
            Made = "1.6.0",
            What = "a joiner's day is as long as the host's",
        };

        private static readonly Target GraveMove = new Target
        {
            Guid = "example.author2.gk2.benchmover",
            Name = "A Grave Move",
            Made = "1.0.9",
            What = "moved graves and benches move in everyone's game",
        };

        private static readonly Target Chores = new Target
        {
            Guid = "gk2.ZombieChores",
            Name = "Zombie Chores",
            Made = "1.2.10",
            What = "zombies a partner puts down to fish stay in the world, and fishers show for everyone",
        };

        private static readonly Target Autopsy = new Target
        {
            Guid = "com.codex.graveyardkeeper2.autopsyassistant",
            Name = "Autopsy Assistant",
            Made = "1.3.5",
            What = "a partner's autopsy batches go on past the first step",
        };

        public static IReadOnlyList<Target> Targets { get; } = new[]
        {
            Pin, MoveBuildings, Relocation, BabyPets, LongerDays, GraveMove, Chores, Autopsy,
        };

        public static void Tick()
        {
            // Start runs on the first Tick, not at load. By then the chainloader has filled
            // PluginInfos with the other plugins. The flag is set before Start, so a throw inside
            // Start is not retried on every frame.
            if (!started)
            {
                started = true;
                Start();
            }

            // A pending autopsy step is checked on every tick, separate from the notice.
            // autopsyNext is only set by AutopsyStateArrived.
            if (autopsyNext != null &&
                Time.unscaledTime >= autopsyNextAt)
            {
                AutopsyGoOn();
            }

            // Once there is a game: one line a session, only where a listed
            // mod is present and is not the version made for or has changed
            // where we reach in.
            if (!noticeShown &&
                MainGame.Instance?.GameSave != null &&
                MainGame.PlayerController != null)
            {
                // The flag is set before anything is counted, so the check runs once a session
                // even when no mod differs. A mod that only turns up later gets no notice.
                noticeShown = true;
                // Each entry becomes one "Name Made, and ..." clause, and the clauses are joined
                // with "; ".
                var off = Targets.Where(t => t.Differs).ToList();
                if (off.Count > 0)
                {
                    CoopRunner.Notify(
                        "GK2 Co-op was made to work with " +
                        string.Join("; ", off.Select(Mismatch)) +
                        ". In co-op they may not work right together until " +
                        "GK2 Co-op is updated (Co-op menu, Mods page).");
                }
            }
        }

        /// <summary>What is different about a listed mod in words to show.</summary>
        private static string Mismatch(Target t)
        {
            // A changed build is reported over a plain version difference, because then the hooks
            // are off and not merely untested.
            if (!t.Fits)
            {
                return t.Name + " " + t.Made +
                    ", and your " + t.Version +
                    " has changed where we reach in";
            }

            return t.Name + " " + t.Made +
                ", and you have " + t.Version;
        }

        /// <summary>
        /// The mods that are here, and what being here does, for the Co-op
        /// menu.
        /// </summary>
        public static List<(string Name, string How)> Describe() =>
            Targets.Where(t => t.Present).Select(t => (
                t.Name,
                !t.Fits
                    ? "made for " + t.Made + "; yours " + t.Version +
                      " has changed, so " + t.What + " is off"
                    : t.Version != t.Made
                        ? "made for " + t.Made + "; yours " + t.Version +
                          " may not work right (" + t.What + ")"
                        : t.Version + ": " + t.What)).ToList();

        private static void Start()
        {
            var harmony = new Harmony("com.gk2coop.prototype.compat");

            foreach (var target in Targets)
            {
                // A plugin that is listed but has no live Instance is treated as absent. Present
                // stays false and nothing is hooked.
                if (!Chainloader.PluginInfos.TryGetValue(target.Guid, out PluginInfo found) ||
                    found?.Instance == null)
                {
                    continue;
                }

                target.Present = true;
                // If the version metadata is missing, the version becomes "?". That never equals
                // Made, so the mod always shows in the notice.
                target.Version = found.Metadata.Version?.ToString() ?? "?";
                try
                {
                    // Is this the build whose insides the co-op reaches into, or one
                    // that was rewritten since the mods page was checked?
                    target.Fits = target == Pin
                        ? FindPin(found.Instance.GetType())
                        : target == MoveBuildings
                            ? HookMoveBuildings(harmony, found.Instance.GetType().Assembly)
                            : target == Relocation
                                ? HookRelocation(harmony, found.Instance.GetType())
                                : target == BabyPets
                                    ? HookBabyPets(harmony, found.Instance.GetType().Assembly)
                                    : target == LongerDays
                                        ? HookLongerDays(harmony, found.Instance.GetType())
                                        : target == Chores
                                            ? HookChores(found.Instance.GetType().Assembly)
                                            : target == Autopsy
                                                ? FindAutopsy(found.Instance.GetType())
                                                : HookGraveMove(harmony, found.Instance.GetType());
                }
                catch (Exception e)
                {
                    // A throw while finding or patching counts the same as a missing member. The
                    // mod's feature is reported as off.
                    target.Fits = false;
                    CoopLog.Warn("Setting up " + target.Name + " for co-op failed: " + e.Message);
                }

                // The outcome is logged three ways: off (not the build we know), set up but
                // untested, or exactly the version made for.
                if (!target.Fits)
                {
                    CoopLog.Warn(target.Name + " " + target.Version +
                        " isn't the one we know (" + target.Made +
                        "): in co-op, " + target.What + " is off.");
                }
                else if (target.Version != target.Made)
                {
                    CoopLog.Warn(target.Name + " " + target.Version +
                        " is here; GK2 Co-op was made for " + target.Made +
                        ". Set up anyway (" + target.What + "); it may not work right.");
                }
                else
                {
                    CoopLog.Info(target.Name + " " + target.Version +
                        " is here: " + target.What + ".");
                }
            }
        }

        // --- Pin My Recipe: a partner's crafting counts for the base's pins --------

        private static FieldInfo pinInstance;
        private static FieldInfo pinFailed;
        private static FieldInfo pinDepth;
        private static MethodInfo pinGuarded;
        private static MethodInfo pinComplete;

        /// <summary>
        /// Find each member the co-op will need to call again, once the
        /// plugin is known to be the build we read from.
        /// </summary>
        private static bool FindPin(Type plugin)
        {
            // Every lookup searches static and instance members, both public and private. This
            // matches the field whether the plugin declares it one way or the other.
            pinInstance = plugin.GetField("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
            pinFailed = plugin.GetField("failed", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
            pinDepth = plugin.GetField("playerCraftDepth", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
            pinGuarded = plugin.GetMethod("RunGuarded", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance, null, new[] { typeof(Action) }, null);
            // The method is matched by signature, (CraftElementBase, int). An overload with other
            // parameters does not count.
            pinComplete = plugin.GetMethod("CompleteCraft", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance, null, new[] { typeof(CraftElementBase), typeof(int) }, null);

            if (pinInstance != null &&
                pinFailed != null &&
                pinDepth != null &&
                pinGuarded != null &&
                pinComplete != null)
            {
                return true;
            }

            // Not the build we know: do not call any of it.
            pinComplete = null;
            return false;
        }

        /// <summary>
        /// A craft was sent to the host while the player is crafting: the
        /// plugin counts it as completed, through its own guarded call.
        /// </summary>
        public static void CraftSentToHost(CraftElementBase element, int count)
        {
            // A null element, a zero or negative count, or a build that does not fit all do
            // nothing.
            if (element == null || count <= 0 || pinComplete == null)
            {
                return;
            }

            try
            {
                var plugin = pinInstance.GetValue(null);
                // playerCraftDepth is read as a static, without an instance. A depth of 0 or less
                // means the plugin sees no craft in progress, so it is not told. The plugin's own
                // failed flag also stops it.
                if (plugin == null ||
                    (bool)pinFailed.GetValue(plugin) ||
                    (int)pinDepth.GetValue(null) <= 0)
                {
                    return;
                }

                // The count passed on is capped at 999. For example, a craft of 1500 is reported
                // as 999, and a craft of 12 as 12.
                var made = Math.Min(999, count);
                // CompleteCraft runs inside the plugin's RunGuarded, so the plugin's own guard
                // wraps the call the same way it wraps its own.
                Action complete = () => pinComplete.Invoke(plugin, new object[] { element, made });
                pinGuarded.Invoke(plugin, new object[] { complete });
            }
            catch (Exception e)
            {
                // Any failure is only logged at debug level. The craft sent to the host goes ahead
                // either way.
                CoopLog.Debug("Telling Pin My Recipe about " + element.CraftId + " failed: " + e.Message);
            }
        }

        // --- Move Buildings: every upgrade in place is a move -----------------------

        /// <summary>
        /// Find the mod's upgrade and move classes and patch the three points
        /// co-op needs: the upgrade's arrival, its in-place replace, and the
        /// end of a move.
        /// </summary>
        private static bool HookMoveBuildings(Harmony harmony, Assembly mod)
        {
            var upgrade = mod.GetType("GK2MoveBuilding.Upgrade");
            var move = mod.GetType("GK2MoveBuilding.Move");
            // Each lookup is made only if its class was found. A missing class or method leaves
            // the hook off, with nothing patched.
            var appeared = upgrade != null
                ? AccessTools.Method(upgrade, "OnAppeared", new[] { typeof(WgoData) }) : null;
            var replace = upgrade != null
                ? AccessTools.Method(upgrade, "TryReplace", new[] { typeof(Wgo) }) : null;
            var finish = move != null
                ? AccessTools.Method(move, "Finish", Type.EmptyTypes) : null;

            // All three methods must be found before any patch is made. This way the mod is never
            // half hooked because one method was missing.
            if (appeared == null ||
                replace == null ||
                finish == null)
            {
                return false;
            }

            harmony.Patch(appeared,
                prefix: new HarmonyMethod(typeof(ModCompat), nameof(NotFromHost)));
            harmony.Patch(replace,
                prefix: new HarmonyMethod(typeof(ModCompat), nameof(ForwardBegin)),
                finalizer: new HarmonyMethod(typeof(ModCompat), nameof(ForwardEnd)));
            harmony.Patch(finish,
                postfix: new HarmonyMethod(typeof(ModCompat), nameof(AfterMove)));
            return true;
        }

        // Prefix on the mod's upgrade arrival: on a client, skipped while a
        // change from the host is being applied.
        //
        // Returns whether the method should run.
        private static bool NotFromHost() =>
            CoopSession.Role != CoopRole.Client || !WorldSync.ApplyingRemote;

        // Around the mod's own TryReplace: on a client in the world, the build
        // is forced while it runs, and the finalizer ends that even if the
        // method threw.
        private static void ForwardBegin(out bool __state)
        {
            // __state records whether this call began a forced build. The finalizer then ends only
            // a build that was begun, even if the role changed in between.
            __state = CoopSession.Role == CoopRole.Client &&
                CoopSession.ClientInWorld;
            if (__state)
            {
                WorldSync.BeginForcedBuild();
            }
        }

        /// <summary>
        /// As a finalizer this runs even when TryReplace threw. Returning __exception passes the
        /// original exception on unchanged.
        /// </summary>
        private static Exception ForwardEnd(Exception __exception, bool __state)
        {
            if (__state)
            {
                WorldSync.EndForcedBuild();
            }

            return __exception;
        }

        // Once a move has finished: a client in the world sends the containers
        // that changed.
        private static void AfterMove()
        {
            // Only a client in the world sends containers. The host and solo games do nothing
            // here.
            if (CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld)
            {
                ContainerSync.SendChangedEverywhere();
            }
        }

        // --- Zombie Chores: what puts a zombie down -------------------------------

        /// <summary>Whether the Zombie Chores mod is here.</summary>
        public static bool ChoresPresent => Chores.Present;

        /// <summary>
        /// Whether the version here is a build whose parts we reach into were
        /// found.
        /// </summary>
        public static bool ChoresFits => Chores.Present && Chores.Fits;

        private static MethodInfo choresApplies;

        /// <summary>
        /// Find the plugin's own test for a fishing spot, and hook the fisher
        /// view into the mod.
        /// </summary>
        private static bool HookChores(Assembly mod)
        {
            // Applies is looked up by name alone, with no parameter types. ZombieGoesFishing
            // passes it three arguments.
            var putDownPatch = mod.GetType("ZombieChores.FishPutDownPatch");
            choresApplies = putDownPatch != null
                ? AccessTools.Method(putDownPatch, "Applies")
                : null;
            // The fisher view is hooked only once Applies has been found, because && stops at the
            // first false.
            return choresApplies != null && FisherView.Hook(mod);
        }

        /// <summary>
        /// Whether this fishing spot is one Zombie Chores counts a zombie as
        /// put down at.
        /// </summary>
        public static bool ZombieGoesFishing(ReservoirInteractionHandler handler)
        {
            // With no Applies found, no spot counts as one where a zombie is put down.
            if (choresApplies == null)
            {
                return false;
            }

            try
            {
                // The handler goes first and the other two parameters are passed as null. Applies
                // is invoked as a static method.
                return (bool)choresApplies.Invoke(null, new object[] { handler, null, null });
            }
            catch (Exception e)
            {
                CoopLog.Debug("Asking Zombie Chores about a fishing spot failed: " + e.Message);
                return false;
            }
        }

        // --- Autopsy Assistant: a batch in progress waiting on our say-so --------------

        private const float AutopsyWait = 2f;

        /// <summary>The plugin's singleton; fields and the finish, injected where it itself runs them.</summary>
        private static FieldInfo autopsyInstance;
        private static FieldInfo autopsyComponent;
        private static FieldInfo autopsyScheduling;
        private static FieldInfo autopsyAdvancing;
        private static FieldInfo autopsyBusy;
        private static FieldInfo autopsyData;
        private static MethodInfo autopsyFinished;

        /// <summary>The behaviour whose state arrived, once it is the way it stood.</summary>
        private static CraftComponent autopsyNext;

        /// <summary>When the step may go on: a beat past the state's arrival.</summary>
        private static float autopsyNextAt;

        /// <summary>
        /// Find the plugin's working fields and the finish it would run -- and
        /// discover the build when it is not the one these were read from.
        /// </summary>
        private static bool FindAutopsy(Type plugin)
        {
            // AccessTools.Field also finds private fields. Instance is read later as a static
            // field, without an instance.
            autopsyInstance = AccessTools.Field(plugin, "Instance");
            autopsyComponent = AccessTools.Field(plugin, "batchComponent");
            autopsyScheduling = AccessTools.Field(plugin, "schedulingBatch");
            autopsyAdvancing = AccessTools.Field(plugin, "advancingBatch");
            autopsyBusy = AccessTools.Field(plugin, "busy");
            autopsyData = AccessTools.Field(plugin, "batchData");
            autopsyFinished = AccessTools.Method(plugin, "AfterQueueFinish", new[] { typeof(CraftComponent) });

            if (autopsyInstance != null &&
                autopsyComponent != null &&
                autopsyScheduling != null &&
                autopsyAdvancing != null &&
                autopsyBusy != null &&
                autopsyData != null &&
                autopsyFinished != null)
            {
                return true;
            }

            // Clearing autopsyInstance is the only gate used later. AutopsyQueuing returns false
            // and AutopsyStateArrived returns early, even if the other fields were found.
            autopsyInstance = null;
            return false;
        }

        /// <summary>
        /// Whether the plugin is busy, or this behaviour is the one it has a
        /// batch being scheduled or advanced on.
        /// </summary>
        public static bool AutopsyQueuing(CraftComponent component)
        {
            var instance = autopsyInstance?.GetValue(null);
            // When the plugin is busy, every behaviour counts as queuing. Otherwise only the
            // component the plugin holds counts, and only while it is scheduling or advancing.
            return instance != null &&
                ((bool)autopsyBusy.GetValue(instance) ||
                    (autopsyComponent.GetValue(instance) == component &&
                        ((bool)autopsyScheduling.GetValue(instance) ||
                            (bool)autopsyAdvancing.GetValue(instance))));
        }

        /// <summary>
        /// The half has landed: arm the beat before the next one.
        /// </summary>
        public static void AutopsyStateArrived(CraftComponent component)
        {
            var instance = autopsyInstance?.GetValue(null);
            // State arriving for any component other than the one the plugin is batching is
            // ignored.
            if (instance == null || autopsyComponent.GetValue(instance) != component)
            {
                return;
            }

            autopsyNext = component;
            // The wait uses unscaled time, so a time scale of 0 or a fast-forward does not stretch
            // or shrink it. For example, state arriving at 10.0 lets Tick go on at 12.0 or later.
            // A second arrival before then restarts the wait.
            autopsyNextAt = Time.unscaledTime + AutopsyWait;
        }

        /// <summary>
        /// After the beat: the body the batch carries is re-pointed at the
        /// item with the same unique id in the object's inventory, if there is
        /// one, then the plugin's own finish runs and starts the next step.
        /// </summary>
        private static void AutopsyGoOn()
        {
            var component = autopsyNext;
            // The pending step is cleared before any work. A failure below is then logged once and
            // not retried on every tick.
            autopsyNext = null;

            try
            {
                var instance = autopsyInstance.GetValue(null);
                var data = instance == null
                    ? null
                    : autopsyData.GetValue(instance) as UIAutopsyWindowData;
                if (data != null &&
                    component.CraftableObject is WgoData wgo)
                {
                    var body = AutopsyBody(data);
                    // The match is by unique id. If either item has no id, or no item in the
                    // object's inventory matches, the batch keeps the body it had.
                    var local = wgo.Inventory?.Data?.Inventory?.FirstOrDefault(i =>
                        i?.UniqueId != null &&
                        body?.UniqueId != null &&
                        i.UniqueId.Equals(body.UniqueId));
                    if (local != null)
                    {
                        AutopsyBody(data) = local;
                    }
                }

                // The finish is invoked as a static method, and it runs even when the body could
                // not be re-pointed.
                autopsyFinished.Invoke(null, new object[] { component });
            }
            catch (Exception e)
            {
                CoopLog.Debug("Telling Autopsy Assistant the queue moved on failed: " + e.Message);
            }
        }

        /// <summary>
        /// This is a by-reference accessor to the private bodyItem field. Assigning through it
        /// writes the field in place.
        /// </summary>
        private static readonly AccessTools.FieldRef<UIAutopsyWindowData, Item> AutopsyBody =
            AccessTools.FieldRefAccess<UIAutopsyWindowData, Item>("bodyItem");

        // --- Longer Days: the day's clock, on the host's terms ------------------------

        private static bool HookLongerDays(Harmony harmony, Type plugin)
        {
            // The plugin's own Update: skipped on a joiner in the world.
            var updates = AccessTools.Method(plugin, "Update", Type.EmptyTypes);
            if (updates == null)
            {
                return false;
            }

            harmony.Patch(
                updates,
                prefix: new HarmonyMethod(typeof(ModCompat), nameof(NotOnJoiner)));
            return true;
        }

        // The prefix: on a joiner's game in the world, the day is the host's
        // to run. Returning false skips the plugin's Update.
        private static bool NotOnJoiner() =>
            CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld;

        // --- GK2 Baby Pets: the follow rule and the per-frame rewrites -------------

        /// <summary>The view the game is updating right now, from its animation hook.</summary>
        private static PlayerView viewNow;

        /// <summary>
        /// Find the plugin's own hooks -- its position, late update and
        /// animation direction postfixes -- and the game's animation hook the
        /// direction rewrite rides on, and patch them.
        /// </summary>
        private static bool HookBabyPets(Harmony harmony, Assembly mod)
        {
            // The three classes are the plugin's own Harmony patch classes. We patch its
            // postfixes, not the game's methods.
            var position = mod.GetType("GK2BabyPetsMod.PlayerViewUpdatePositionPatch");
            var depth = mod.GetType("GK2BabyPetsMod.PlayerViewLateUpdatePatch");
            var facing = mod.GetType("GK2BabyPetsMod.PlayerViewUpdateAnimationDirectionPatch");
            var rewrite = position != null
                ? AccessTools.Method(position, "Postfix") : null;
            var round = depth != null
                ? AccessTools.Method(depth, "Postfix") : null;
            var animation = facing != null
                ? AccessTools.Method(facing, "Postfix") : null;
            // This is the game's own method. The plugin's direction postfix is not handed the
            // view, so the view is taken from here.
            var animating = AccessTools.Method(
                typeof(PlayerView), "UpdateAnimationDirection");

            if (rewrite == null ||
                round == null ||
                animation == null ||
                animating == null)
            {
                return false;
            }

            // The position and late-update postfixes get the view as their first argument, so
            // OwnViewOnly can read it from __args.
            harmony.Patch(rewrite,
                prefix: new HarmonyMethod(typeof(ModCompat), nameof(OwnViewOnly)));
            harmony.Patch(round,
                prefix: new HarmonyMethod(typeof(ModCompat), nameof(OwnViewOnly)));
            harmony.Patch(animating,
                prefix: new HarmonyMethod(typeof(ModCompat), nameof(NoteView)));
            harmony.Patch(animation,
                prefix: new HarmonyMethod(typeof(ModCompat), nameof(OwnDirectionOnly)));
            return true;
        }

        // False skips the method: only the local player's own view is rewritten,
        // so a partner's pet follows that partner everywhere.
        private static bool OwnViewOnly(object[] __args)
        {
            // If the first argument is not a PlayerView, the postfix runs as usual.
            if (__args != null &&
                __args.Length != 0 &&
                __args[0] is PlayerView view &&
                view != null)
            {
                // Avatar transforms belong to partners, so the rewrite is skipped for them. Only
                // the local view is rewritten.
                return !PlayerSync.IsAvatarTransform(view.transform);
            }

            return true;
        }

        // Plain prefix on the game's own animation hook: keeps the current view
        // for the direction rewrite.
        private static void NoteView(PlayerView __instance) => viewNow = __instance;

        // False skips the direction rewrite for partners' views.
        private static bool OwnDirectionOnly() =>
            viewNow == null || !PlayerSync.IsAvatarTransform(viewNow.transform);

        // --- A Grave Move: each moved part travels as a move ------------------

        /// <summary>
        /// Find the mod's move session and each part's record on it, and patch
        /// its CommitMove: the prefix reads every part's position before the
        /// move, and the finalizer announces a move for each part.
        /// </summary>
        private static bool HookGraveMove(Harmony harmony, Type plugin)
        {
            // Both types are nested in the plugin, private or public. Their fields are instance
            // fields, read off each session and part.
            var session = plugin.GetNestedType(
                "MoveSession", BindingFlags.Public | BindingFlags.NonPublic);
            var part = plugin.GetNestedType(
                "MovePart", BindingFlags.Public | BindingFlags.NonPublic);
            graveParts = session?.GetField(
                "Parts", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            gravePartData = part?.GetField(
                "Data", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            var commit = AccessTools.Method(plugin, "CommitMove");
            if (graveParts == null || gravePartData == null || commit == null)
            {
                return false;
            }

            harmony.Patch(
                commit,
                new HarmonyMethod(typeof(ModCompat), nameof(GraveMoveBegin)),
                null,
                null,
                finalizer: new HarmonyMethod(typeof(ModCompat), nameof(GraveMoveEnd)));
            return true;
        }

        /// <summary>Reads every member's position before anything moves them.</summary>
        private static void GraveMoveBegin(object[] __args, out List<KeyValuePair<WgoData, Vector3>> __state)
        {
            __state = new List<KeyValuePair<WgoData, Vector3>>();
            // Outside a session, or when the parts cannot be read, __state stays empty. The
            // finalizer then announces nothing.
            if (CoopSession.Role == CoopRole.None ||
                __args == null ||
                __args.Length == 0 ||
                !(graveParts.GetValue(__args[0]) is IEnumerable parts))
            {
                return;
            }

            foreach (var entry in parts)
            {
                if (entry == null ||
                    !(gravePartData.GetValue(entry) is WgoData data))
                {
                    continue;
                }

                // The position is captured before CommitMove runs. AnnounceMove is handed where
                // each part stood before the move.
                __state.Add(new KeyValuePair<WgoData, Vector3>(data, data.Position));
            }
        }

        /// <summary>Announces the set once the plugin's own bookkeeping is done.</summary>
        private static Exception GraveMoveEnd(Exception __exception, List<KeyValuePair<WgoData, Vector3>> __state)
        {
            // A null __state is treated as empty. Each part is sent in its own try, so one failure
            // does not stop the rest.
            foreach (var member in __state ?? new List<KeyValuePair<WgoData, Vector3>>())
            {
                try
                {
                    WorldSync.AnnounceMove(member.Key, member.Value);
                }
                catch (Exception e)
                {
                    CoopLog.Warn("Sending the move of " +
                        member.Key?.id + " failed: " + e.Message);
                }
            }

            // The commit's own exception, if any, is passed on after the moves are sent.
            return __exception;
        }

        private static FieldInfo graveParts;
        private static FieldInfo gravePartData;
        // --- Keeper's Relocation Service: station moves -----------------------------
        //
        // Both placement commits place the station the player is moving; the
        // finalizer announces the move with the position it was picked up from.

        private static FieldInfo relocationData;
        private static FieldInfo relocationFrom;
        /// <summary>
        /// placing counts commits that are in progress, so a commit nested inside another is
        /// counted and not announced twice.
        /// </summary>
        private static int placing;
        private static WgoData placingData;
        private static Vector3 placingFrom;

        /// <summary>
        /// Find the mod's moving-station fields and the two commits, and patch
        /// them.
        /// </summary>
        private static bool HookRelocation(Harmony harmony, Type plugin)
        {
            relocationData = plugin.GetField(
                "movingData", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            relocationFrom = plugin.GetField(
                "originalPos", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            var commits = new[]
            {
                AccessTools.Method(plugin, "PlaceStation", Type.EmptyTypes),
                AccessTools.Method(plugin, "PlaceNativePreviewStation", Type.EmptyTypes),
            };
            if (relocationData == null || relocationFrom == null || commits.Any(c => c == null))
            {
                return false;
            }

            foreach (var commit in commits)
            {
                harmony.Patch(
                    commit,
                    new HarmonyMethod(typeof(ModCompat), nameof(PlaceBegin)),
                    null,
                    null,
                    finalizer: new HarmonyMethod(typeof(ModCompat), nameof(PlaceEnd)));
            }

            return true;
        }

        /// <summary>
        /// The outermost only: a commit nested in another is part of the same
        /// move.
        /// </summary>
        private static void PlaceBegin(object __instance)
        {
            // The counter goes up even outside a session, so PlaceEnd always has a matching
            // decrement. Only the outermost call in a session reads the station.
            if (placing++ > 0 || CoopSession.Role == CoopRole.None)
            {
                return;
            }

            placingData = relocationData.GetValue(__instance) as WgoData;
            // The position the station was picked up from.
            placingFrom = relocationFrom.GetValue(__instance) is Vector3 from
                ? from
                : Vector3.zero;
        }

        private static Exception PlaceEnd(Exception __exception)
        {
            // Inner commits return here. Only the outermost one announces the move.
            if (--placing > 0)
            {
                return __exception;
            }

            // The counter is set back to exactly 0 at the outermost end.
            placing = 0;
            var root = placingData;
            // The station is cleared before the announce, so a later commit cannot announce it
            // again.
            placingData = null;
            // Nothing is sent without a station, or when the recorded origin is exactly zero.
            if (root != null && placingFrom != Vector3.zero)
            {
                try
                {
                    WorldSync.AnnounceMove(root, placingFrom);
                }
                catch (Exception e)
                {
                    CoopLog.Warn("Sending the move of " +
                        root?.id + " failed: " + e.Message);
                }
            }

            return __exception;
        }
    }
}
