/*
 * Patches the game's crafting, station-use and material methods with Harmony so that, in a co-op
 * session, the craft queue is run by the host. On the side where CraftSync.ClientForwards holds,
 * each prefix hands the action to a CraftSync call, and that call's answer decides whether the
 * game's own method runs as well; while CraftSync.ClientSuppresses holds, the game's method is
 * skipped outright. On the host, several prefixes tell CraftSync just before the game's method
 * runs (remove, clear, cancel, finish), and finalizers close those windows even when the method
 * throws. Other patches send finished output, refunds and tech points to the player they belong
 * to, and let prepaid crafts start without local materials. The rest limit each station to one
 * player and reorder the inventories that craft materials are drawn from.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// The craft queue is the host's alone. When the other player starts, joins or reorders a
    /// craft, their game asks the host, which carries out the same call on its side.
    /// </summary>
    // ---- requests that stop at their side --------------------------------------------
    [HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.AddToQueue))]
    internal static class CraftQueueOnHost
    {
        /// <summary>
        /// A Harmony prefix that returns false skips the game's AddToQueue, and __result then
        /// stands as that method's return value.
        /// </summary>
        static bool Prefix(CraftComponent __instance, CraftElementBase craftElement, bool addToQueueTop, ref CraftElementBase __result)
        {
            // While suppressed, the element is reported as queued, but nothing is added locally
            // and nothing is sent.
            if (CraftSync.ClientSuppresses) { __result = craftElement; return false; }
            // When CraftSync.ClientForwards is false, the game's own AddToQueue runs unchanged.
            if (!CraftSync.ClientForwards) return true;
            __result = craftElement; // the screen checks this; the host's answer arrives with the call
            // ClientQueue's answer decides whether the local AddToQueue runs too; start: false
            // only queues, while the TryStartCraft patch passes start: true and always asks for
            // the top of the queue.
            return CraftSync.ClientQueue(__instance, craftElement, addToQueueTop, start: false);
        }
    }

    [HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.TryStartCraft))]
    internal static class CraftStartOnHost
    {
        static bool Prefix(CraftComponent __instance, CraftElementBase craftElement, ref bool __result)
        {
            // A suppressed start reports failure, unlike a suppressed queue, which reports the
            // element as queued.
            if (CraftSync.ClientSuppresses) { __result = false; return false; }
            if (!CraftSync.ClientForwards) return true;
            // True is reported before the host has answered, so callers go on as if the craft had
            // started.
            __result = true;
            return CraftSync.ClientQueue(__instance, craftElement, true, start: true);
        }
    }

    [HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.TryFinishCurCraft))]
    internal static class CraftFinishNowOnHost
    {
        static bool Prefix(CraftComponent __instance)
        {
            // Finishing is skipped locally, and is not forwarded, both while suppressed and while
            // CraftSync.ClientMirroring holds.
            if (CraftSync.ClientSuppresses || CraftSync.ClientMirroring) return false;
            if (!CraftSync.ClientForwards) return true;
            // prepareOutput is false here, while the study-desk path passes true right after its
            // own start.
            return CraftSync.ClientFinishNow(__instance, prepareOutput: false);
        }
    }

    // A study that uses up fuel goes to the host's queue as a craft and is finished there at once.
    [HarmonyPatch(typeof(UIResourceBasedCraftWindowData), "OnStartSurvey")]
    internal static class StudyDecomposeOnHost
    {
        /// <summary>
        /// Cap on studies handled in one rendered frame; with 45 presses in one frame, presses 41
        /// to 45 return false and start nothing.
        /// </summary>
        const int MostAFrame = 40;

        /// <summary>
        /// Private fields of the window are read by name through Harmony field refs, so these names
        /// must match the game's fields exactly.
        /// </summary>
        private static readonly AccessTools.FieldRef<UIResourceBasedCraftWindowData, CraftElementBase> ElementField =
            AccessTools.FieldRefAccess<UIResourceBasedCraftWindowData, CraftElementBase>("currentCraftElement");
        private static readonly AccessTools.FieldRef<UIResourceBasedCraftWindowData, SurveyDef> SurveyField =
            AccessTools.FieldRefAccess<UIResourceBasedCraftWindowData, SurveyDef>("currentSurveyDef");
        private static readonly AccessTools.FieldRef<UIResourceBasedCraftWindowData, Action> UpdatedField =
            AccessTools.FieldRefAccess<UIResourceBasedCraftWindowData, Action>("onUpdateDataAction");

        // Studies started within one frame are counted; past the limit the rest wait for the next press.
        static int frame = -1;
        /// <summary>
        /// Studies counted for the frame stored in frame; frame starts at -1, so the first call
        /// always resets this count.
        /// </summary>
        static int studiesThisFrame;

        /// <summary>
        /// Starts the study as a craft through the patched TryStartCraft, forwards an immediate
        /// finish, and refreshes the window, all in place of the game's OnStartSurvey.
        /// </summary>
        static bool Prefix(UIResourceBasedCraftWindowData __instance)
        {
            try
            {
                var survey = SurveyField(__instance);
                var element = ElementField(__instance);
                var wgo = __instance.WgoData;
                // Only fuel-using studies with a selected element and a station that has a craft
                // component go through the host; anything else runs the game's OnStartSurvey.
                if (!CraftSync.ClientForwards || survey == null || !survey.isScienceFuelCraft
                    || element == null || wgo?.CraftComponent == null)
                    return true;
                // The first call in a new frame resets the count.
                if (Time.frameCount != frame) { frame = Time.frameCount; studiesThisFrame = 0; }
                // The pre-increment counts this call before the test, so the 41st call in a frame
                // is the first one refused.
                if (++studiesThisFrame > MostAFrame)
                {
                    // The warning is logged once per frame, on the first refused study only.
                    if (studiesThisFrame == MostAFrame + 1) CoopLog.Info("More than " + MostAFrame
                        + " studies at once: the rest wait for the next press.");
                    return false;
                }
                // TryStartCraft passes through CraftStartOnHost above, which forwards the start
                // and reports true; the finish is then forwarded with prepareOutput: true.
                if (wgo.CraftComponent.TryStartCraft(element))
                    CraftSync.ClientFinishNow(wgo.CraftComponent, prepareOutput: true);
                // The game's method is skipped, so the window's update callback and the redraw are
                // run here to refresh the display.
                UpdatedField(__instance)?.Invoke();
                LazyUI.GetWindow<UIResourceBasedCraftWindow>()?.Redraw();
                return false;
            }
            catch (Exception ex)
            {
                CoopLog.Warn("Decomposing at the study desk through the host failed: " + ex.Message);
                // A failure still skips the game's method, so the study isn't run locally as well.
                return false;
            }
        }
    }

    [HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.TryContinueFromQueue))]
    internal static class CraftContinueOnHost
    {
        /// <summary>
        /// False is reported before the host answers, and ClientContinue's answer decides whether
        /// the local TryContinueFromQueue runs too.
        /// </summary>
        static bool Prefix(CraftComponent __instance, ref bool __result, bool forceStart)
        {
            if (CraftSync.ClientSuppresses) { __result = false; return false; }
            if (!CraftSync.ClientForwards) return true;
            __result = false; // the answer arrives with the events it produces
            return CraftSync.ClientContinue(__instance, forceStart);
        }
    }

    // The partner keeps the craft statuses the host sent instead of working them out again.
    [HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.UpdateQueueElementsCraftStatus))]
    internal static class PartnerKeepsHostsCraftStatus
    {
        /// <summary>
        /// When ClientKeepsStatuses returns true for this component, the local recalculation is
        /// skipped and the statuses already held are kept.
        /// </summary>
        static bool Prefix(CraftComponent __instance) => !CraftSync.ClientKeepsStatuses(__instance);
    }

    // Changing a queued craft's count is forwarded to the host.
    [HarmonyPatch(typeof(UICraftQueueElementWidgetData), "AddCount")]
    internal static class QueueCountOnHost
    {
        /// <summary>
        /// A void prefix can't skip the game's method, so AddCount still runs locally after the
        /// change is sent to the host.
        /// </summary>
        static void Prefix(UICraftQueueElementWidgetData __instance, int delta)
        {
            if (!CraftSync.ClientForwards) return;
            CraftSync.ClientCount(__instance.WgoData, __instance.CraftQueueElement, delta);
        }
    }

    [HarmonyPatch(typeof(UICraftQueueElementWidgetData), "OnInf")]
    internal static class QueueInfiniteOnHost
    {
        static void Prefix(UICraftQueueElementWidgetData __instance)
        {
            // CraftSync.InfiniteToggle is passed where a count delta would go, so the infinite
            // toggle reaches the host through the same ClientCount call.
            if (CraftSync.ClientForwards) CraftSync.ClientCount(__instance.WgoData, __instance.CraftQueueElement, CraftSync.InfiniteToggle);
        }
    }

    // Once a second, a zombie-operated station whose order placer lost its station is set up again.
    [HarmonyPatch(typeof(CraftSystem), nameof(CraftSystem.CustomUpdate))]
    internal static class StationPlacerBackAfterChange
    {
        /// <summary>
        /// Reads the order placer's private station reference; a null value marks a placer that has
        /// lost its station.
        /// </summary>
        private static readonly AccessTools.FieldRef<AutoCrafterOrderPlacer, WgoData> Station =
            AccessTools.FieldRefAccess<AutoCrafterOrderPlacer, WgoData>("wgoData");

        /// <summary>
        /// Unscaled time before which the scan is skipped; unscaled time ignores timeScale, so a
        /// slowed or paused game still checks once per real second.
        /// </summary>
        static float next;

        static void Postfix()
        {
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;
            // The null-conditional chain ends the scan when any link is missing.
            var crafts = MainGame.Instance?.GameSave?.craftSystemData?.activeCrafts;
            if (crafts == null) return;
            for (int i = 0; i < crafts.Count; i++)
            {
                try
                {
                    // Candidates are active crafts on world objects that have an id and an order
                    // placer whose station reference is null.
                    if (!(crafts[i]?.CraftableObject is WgoData wgo) || wgo.UniqueId == null
                        || wgo.AutoCrafterOrderPlacer == null
                        || Station(wgo.AutoCrafterOrderPlacer) != null) continue;
                    // Of those, only objects a zombie operates and whose view exists in the scene
                    // get Init called again with the object.
                    if (!AutoCrafterOrderPlacer.IsOperatedByZombie(wgo)
                        || GameScene.GetWgoViewGlobal(wgo.UniqueId) == null) continue;
                    wgo.AutoCrafterOrderPlacer.Init(wgo);
                    CoopLog.Info(wgo.id + "'s orders to its zombie stopped when it changed: started them again.");
                }
                catch (Exception ex) { CoopLog.Debug("Checking a station's orders failed: " + ex.Message); }
            }
        }
    }

    // Take-button collect, forwarded to the host.
    [HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.ContinueAutoCraft))]
    internal static class CollectAutoCraftOnHost
    {
        static bool Prefix(CraftComponent __instance)
        {
            if (CraftSync.ClientSuppresses) return false;
            // The collect is sent as ClientSimple with OpFinishAuto and empty arguments, and its
            // answer decides whether the game's ContinueAutoCraft runs locally.
            return !CraftSync.ClientForwards || CraftSync.ClientSimple(__instance, CraftSync.OpFinishAuto, 0, "");
        }
    }

    [HarmonyPatch(typeof(CraftInteractionHandler), "Interact2")]
    internal static class CollectAtStationOnHost
    {
        /// <summary>
        /// Private fields and methods of the handler are bound once, by name, as field refs and
        /// delegates.
        /// </summary>
        static readonly AccessTools.FieldRef<CraftInteractionHandler, CraftComponent> Component =
            AccessTools.FieldRefAccess<CraftInteractionHandler, CraftComponent>("assignedCraftComponent");
        static readonly AccessTools.FieldRef<WGOInteractionHandlerBase, Wgo> Station =
            AccessTools.FieldRefAccess<WGOInteractionHandlerBase, Wgo>("assignedWgo");
        static readonly Func<CraftInteractionHandler, bool> OneTimeCraftStarted =
            AccessTools.MethodDelegate<Func<CraftInteractionHandler, bool>>(
                AccessTools.Method(typeof(CraftInteractionHandler), "HasOneTimeCraftStarted"));
        static readonly Func<CraftInteractionHandler, bool> ConveyorAutoCrafter =
            AccessTools.MethodDelegate<Func<CraftInteractionHandler, bool>>(
                AccessTools.Method(typeof(CraftInteractionHandler), "IsConveyorAutoCrafter"));

        // Collecting a finished auto-craft at the station is forwarded to the host.
        static bool Prefix(CraftInteractionHandler __instance, PlayerController interactor, ref bool __result)
        {
            // Returning true leaves the press to the game's Interact2.
            if (!CraftSync.ClientForwards) return true;
            var c = Component(__instance);
            var wgo = Station(__instance);
            // Only a press at an auto-crafter in the AutoCollectReady state is handled, and only
            // when no teardown is active, no one-time craft has started and the station isn't a
            // conveyor auto-crafter.
            if (c == null || wgo?.Data?.Definition == null || c.IsDestroyingCraftActive
                || OneTimeCraftStarted(__instance) || ConveyorAutoCrafter(__instance)
                || !wgo.Data.Definition.isAutoCrafter || c.Status != CraftComponentStatus.AutoCollectReady)
                return true;
            // The collect trigger fires before the host is asked, whatever ClientSimple answers.
            GlobalEventsSystem.FireTrigger(GlobalEventsSystem.Event.Type.CraftCollect, wgo.Id ?? "");
            if (CraftSync.ClientSimple(c, CraftSync.OpFinishAuto, 0, "")) return true; // host has none: vanilla
            interactor?.PlayerInteractionComponent?.ResetInteractionState();
            // With the game's method skipped, a true result reports the interaction as handled.
            __result = true;
            return false; // no pickup here: the finished stock lands through the host's events
        }
    }

    // Starting a craft by pressing at a station is forwarded to the host; the finished
    // product lands through the host's events.
    [HarmonyPatch(typeof(CraftInteractionHandler), "Interact2")]
    internal static class WorkPressPaysOnHost
    {
        static readonly AccessTools.FieldRef<CraftInteractionHandler, CraftComponent> Component =
            AccessTools.FieldRefAccess<CraftInteractionHandler, CraftComponent>("assignedCraftComponent");
        static readonly AccessTools.FieldRef<WGOInteractionHandlerBase, Wgo> Station =
            AccessTools.FieldRefAccess<WGOInteractionHandlerBase, Wgo>("assignedWgo");
        static readonly Func<CraftInteractionHandler, bool> OneTimeCraftStarted =
            AccessTools.MethodDelegate<Func<CraftInteractionHandler, bool>>(
                AccessTools.Method(typeof(CraftInteractionHandler), "HasOneTimeCraftStarted"));
        static readonly Func<CraftInteractionHandler, bool> ConveyorAutoCrafter =
            AccessTools.MethodDelegate<Func<CraftInteractionHandler, bool>>(
                AccessTools.Method(typeof(CraftInteractionHandler), "IsConveyorAutoCrafter"));
        static readonly Func<CraftInteractionHandler, bool> CanStart =
            AccessTools.MethodDelegate<Func<CraftInteractionHandler, bool>>(
                AccessTools.Method(typeof(CraftInteractionHandler), "CanPlayerStartZombieServicedCraft"));

        static bool Prefix(CraftInteractionHandler __instance, PlayerController interactor, ref bool __result)
        {
            try
            {
                // Only the local player's own press is forwarded; any other interactor gets the
                // game's handling.
                if (!CraftSync.ClientForwards || interactor == null || interactor != MainGame.PlayerController) return true;
                var c = Component(__instance);
                var wgo = Station(__instance);
                // Stations worked by a zombie, teardowns, started one-time crafts, conveyor
                // auto-crafters, collect-ready auto-crafters and presses
                // CanPlayerStartZombieServicedCraft refuses all keep the game's handling.
                if (c == null || wgo?.Data?.Definition == null || wgo.Data.Worker is ZombieWgoData
                    || c.IsDestroyingCraftActive || OneTimeCraftStarted(__instance) || ConveyorAutoCrafter(__instance)
                    || ((wgo.Data.Definition.isAutoCrafter && c.Status == CraftComponentStatus.AutoCollectReady)
                        || !CanStart(__instance))) return true;
                if (CraftSync.ClientPressStart(wgo.Data, c)) return true; // host has none: vanilla
                // The collect trigger fires only once ClientPressStart has returned false, unlike
                // the collect patch above, which fires it before asking.
                GlobalEventsSystem.FireTrigger(GlobalEventsSystem.Event.Type.CraftCollect, wgo.Id ?? "");
                interactor.PlayerInteractionComponent?.ResetInteractionState();
                __result = true;
                return false; // the finished product lands through the events
            }
            catch (Exception ex)
            {
                CoopLog.Warn("Starting a craft from our side failed: " + ex.Message);
                // On any failure the game's Interact2 runs, so the press isn't lost.
                return true;
            }
        }
    }

    // Instant crafts change the queue directly, so they run on the host.
    [HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.ProcessInstantCraft))]
    internal static class InstantCraftOnHost
    {
        static bool Prefix(CraftComponent __instance, CraftElement craftElement)
        {
            if (CraftSync.ClientSuppresses) return false;
            // ClientInstant's answer decides whether the game's ProcessInstantCraft also runs
            // locally.
            return !CraftSync.ClientForwards || CraftSync.ClientInstant(__instance, craftElement);
        }
    }

    // Assigning a garden slot to the newest perk is the host's alone.
    [HarmonyPatch(typeof(GardenInteractionHandler), nameof(GardenInteractionHandler.TryAssignPerkSlotForNewestAddedPerk))]
    internal static class FertilizerSlotOnHost
    {
        /// <summary>
        /// The game's method runs only where CraftSync.ClientForwards is false; on a forwarding
        /// side the slot is left unassigned.
        /// </summary>
        static bool Prefix() => !CraftSync.ClientForwards;
    }

    // A perk added to a world object is reported to the world sync.
    [HarmonyPatch(typeof(WgoData), nameof(WgoData.AddNewPerk))]
    internal static class ObjectPerkAdded
    {
        /// <summary>
        /// Reported after AddNewPerk has returned, so the world sync sees the object with the new
        /// perk.
        /// </summary>
        static void Postfix(WgoData __instance) => WorldSync.OnPerksChanged(__instance);
    }

    // ...and one taken off.
    [HarmonyPatch(typeof(WgoData), nameof(WgoData.RemovePerk), new Type[] { typeof(PerkData) })]
    internal static class ObjectPerkRemoved
    {
        // The removed perk's id is reported before removal, while the perk is still on the object;
        // a null perk passes a null id.
        static void Prefix(WgoData __instance, PerkData perk) =>
            WorldSync.OnLocalPerkRemoved(__instance, perk?.id);
        // A second report follows after removal, so the world sync sees the object without the
        // perk.
        static void Postfix(WgoData __instance) => WorldSync.OnPerksChanged(__instance);
    }

    // ---- cremating a worker zombie ---------------------------------------------------
    // What the partner carries overhead is read before the cremation runs, and counted
    // once it has succeeded.
    [HarmonyPatch(typeof(CrematoriumInteractionHandler), nameof(CrematoriumInteractionHandler.Interact))]
    internal static class PartnerCremationCounts
    {
        private static readonly AccessTools.FieldRef<WGOInteractionHandlerBase, Wgo> AssignedWgo =
            AccessTools.FieldRefAccess<WGOInteractionHandlerBase, Wgo>("assignedWgo");

        /// <summary>
        /// Carries what the prefix read overhead across to the postfix of the same call.
        /// </summary>
        internal sealed class Carried { public bool WorkerZombie; public string Id; }

        /// <summary>
        /// Harmony's __state hands whatever this prefix stores to the postfix of the same Interact
        /// call.
        /// </summary>
        static void Prefix(out Carried __state)
        {
            __state = null;
            try
            {
                var player = MainGame.Instance?.GameSave?.playerData;
                if (!CraftSync.ClientForwards || player == null) return;
                // With nothing crematable overhead, __state stays null and the postfix does
                // nothing.
                if (player.TryGetOverheadItem(CrematoriumCremation.IsCrematableOverhead, out var item))
                    __state = new Carried
                    {
                        WorkerZombie = CrematoriumCremation.IsWorkerZombie(item),
                        Id = item.UniqueId?.Id,
                    };
            }
            catch (Exception ex) { CoopLog.Debug("Reading what a partner cremates failed: " + ex.Message); }
        }

        static void Postfix(CrematoriumInteractionHandler __instance, bool __result, Carried __state)
        {
            // Counted only when Interact returned true and the prefix recorded an item.
            if (!__result || __state == null) return;
            // The station's data, whether the item was a worker zombie, and its unique id are
            // handed to CraftSync together.
            try { CraftSync.OnPartnerCremated(AssignedWgo(__instance)?.Data, __state.WorkerZombie, __state.Id); }
            catch (Exception ex) { CoopLog.Debug("Counting a partner's cremation failed: " + ex.Message); }
        }
    }

    // ---- removing a queued craft (and the cancel that exists to remove a running one) ----
    [HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.RemoveFromQueue))]
    internal static class CraftRemoveOnHost
    {
        static bool Prefix(CraftComponent __instance, CraftElementBase craftElement)
        {
            if (CraftSync.ClientSuppresses) return false;
            // On a forwarding side ClientRemove's answer decides whether the local removal also
            // runs.
            if (CraftSync.ClientForwards) return CraftSync.ClientRemove(__instance, craftElement);
            // On every other side CraftSync is told before the game removes the element, and the
            // game's RemoveFromQueue then runs.
            CraftSync.HostLocalRemove(__instance, craftElement);
            return true;
        }
    }

    [HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.Cancel))]
    internal static class CraftCancelRefunds
    {
        static bool Prefix(CraftComponent __instance)
        {
            if (CraftSync.ClientSuppresses) return false;
            // The cancel is sent as a ClientSimple call whose answer decides whether the local
            // Cancel also runs.
            if (CraftSync.ClientForwards) return CraftSync.ClientSimple(__instance, 3, 0, "");
            // Opens the host-side cancel window just before the game's Cancel runs.
            CraftSync.BeginHostCancel();
            return true;
        }
        /// <summary>
        /// A finalizer runs after Cancel whether it returns or throws, and also when the prefix
        /// skipped it, so EndHostCancel is reached on the suppressed and forwarded paths too, where
        /// BeginHostCancel was never called.
        /// </summary>
        static void Finalizer() => CraftSync.EndHostCancel();
    }

    [HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.Clear))]
    internal static class CraftClearOnHost
    {
        static bool Prefix(CraftComponent __instance)
        {
            if (CraftSync.ClientSuppresses) return false;
            if (CraftSync.ClientForwards) return CraftSync.ClientSimple(__instance, 4, 0, "");
            // CraftSync is told before the game's Clear runs on this side.
            CraftSync.HostLocalClear(__instance);
            return true;
        }
    }

    // Work at a station only advances where the host says it does, and the partner's work
    // is forwarded to the host.
    [HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.UpdateManual))]
    internal static class CraftWorkOnHost
    {
        static bool Prefix(CraftComponent __instance, int deltaTicks)
        {
            if (CraftSync.ClientSuppresses) return false;
            // HostWorks is checked on every side, host included, and when it is false the work
            // tick is dropped there.
            if (!CraftSync.HostWorks(__instance)) return false;
            // deltaTicks goes to the host, and ClientWork's answer decides whether the local tick
            // also runs.
            return !CraftSync.ClientForwards || CraftSync.ClientWork(__instance, deltaTicks);
        }
    }

    [HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.TryElementUpToQueue))]
    internal static class CraftMoveUpOnHost
    {
        static bool Prefix(CraftComponent __instance, CraftElementBase craftElement, ref bool __result)
        {
            if (CraftSync.ClientSuppresses) { __result = false; return false; }
            if (!CraftSync.ClientForwards) return true;
            // A move is reported as done before the host has applied it.
            __result = true;
            return CraftSync.ClientMove(__instance, craftElement, up: true);
        }
    }

    [HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.TryElementDownToQueue))]
    internal static class CraftMoveDownOnHost
    {
        static bool Prefix(CraftComponent __instance, CraftElementBase craftElement, ref bool __result)
        {
            if (CraftSync.ClientSuppresses) { __result = false; return false; }
            if (!CraftSync.ClientForwards) return true;
            // Same as the move-up patch, with up: false.
            __result = true;
            return CraftSync.ClientMove(__instance, craftElement, up: false);
        }
    }

    /// <summary>
    /// Teardowns live on the host's machine alone.
    /// </summary>
    // ---- destroying an existing world object ------------------------------------------
    [HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.AddDestroyCraft))]
    internal static class TeardownOnHost
    {
        static bool Prefix(CraftComponent __instance, CraftElement craftElement)
        {
            if (CraftSync.ClientSuppresses) return false;
            // ClientDestroyCraft's answer decides whether the game's AddDestroyCraft also runs
            // locally.
            return !CraftSync.ClientForwards || CraftSync.ClientDestroyCraft(__instance, craftElement);
        }
    }

    [HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.RemoveDestroyCraft))]
    internal static class StopTeardownOnHost
    {
        static bool Prefix(CraftComponent __instance)
        {
            if (CraftSync.ClientSuppresses) return false;
            // Stopping a teardown goes out as a ClientSimple call; its answer decides whether the
            // local RemoveDestroyCraft runs.
            return !CraftSync.ClientForwards || CraftSync.ClientSimple(__instance, 9, 0, "");
        }
    }

    // A cancel's items go back to whoever cancelled instead of being dropped, where CraftSync
    // takes them.
    [HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.DropItems))]
    internal static class CancelRefundsToCanceller
    {
        /// <summary>
        /// When TryRefundInsteadOfDrop returns true the items are not dropped; otherwise the game's
        /// DropItems runs.
        /// </summary>
        static bool Prefix(System.Collections.Generic.List<Item> items) => !CraftSync.TryRefundInsteadOfDrop(items);
    }

    // ---- using a station at all: one player per crafter ----
    [HarmonyPatch(typeof(CraftInteractionHandler), nameof(CraftInteractionHandler.Interact))]
    internal static class OnePlayerPerStation
    {
        private static readonly AccessTools.FieldRef<WGOInteractionHandlerBase, Wgo> AssignedWgoField =
            AccessTools.FieldRefAccess<WGOInteractionHandlerBase, Wgo>("assignedWgo");

        /// <summary>
        /// High priority runs this prefix ahead of normal-priority prefixes on Interact, so a
        /// refused station is stopped before them.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        static bool Prefix(CraftInteractionHandler __instance, PlayerController interactor, ref bool __result)
        {
            try
            {
                // Outside a session, or for anyone other than the local player, the game's
                // Interact runs.
                if (CoopSession.Role == CoopRole.None || interactor == null || interactor != MainGame.PlayerController) return true;
                var wgo = AssignedWgoField(__instance)?.Data;
                if (wgo == null) return true;
                // Opening a station asks with claim: true, whereas the tool check below only asks
                // with claim: false.
                if (!CraftSync.MayUse(wgo, claim: true))
                {
                    // Refused: Interact is skipped but reported as handled.
                    __result = true;
                    return false;
                }
                // OnWindowOpened is reached only after MayUse has allowed the station.
                CraftSync.OnWindowOpened(wgo);
                return true;
            }
            catch (Exception ex)
            {
                CoopLog.Debug("Checking who's using a station failed: " + ex.Message);
                return true;
            }
        }
    }

    // The same rule for using a station's tool.
    [HarmonyPatch(typeof(PlayerCraftActivity), nameof(PlayerCraftActivity.CanUseTool))]
    internal static class OneWorkerPerStation
    {
        /// <summary>
        /// The postfix can only narrow: a true result may become false, but a false one is never
        /// turned into true.
        /// </summary>
        static void Postfix(PlayerCraftActivity __instance, ref bool __result)
        {
            try
            {
                if (__result && CoopSession.Role != CoopRole.None && !CraftSync.MayUse(__instance.WgoData, claim: false))
                    __result = false;
            }
            catch (Exception ex) { CoopLog.Debug("Checking who's working a station failed: " + ex.Message); }
        }
    }

    /// <summary>
    /// A finished craft's output goes to whoever made it: the drop is put in their bag instead.
    /// </summary>
    // ---- craft made by the partner and finished on the host ---------------------------
    [HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.Finish))]
    internal static class HandMadeGoesToMaker
    {
        static void Prefix(CraftComponent __instance)
        {
            // Opens the finish window before the game's Finish runs; a failure is logged and
            // Finish still runs.
            try { CraftSync.BeginFinish(__instance); }
            catch (Exception ex) { CoopLog.Error("Finding who made a craft failed", ex); }
        }

        /// <summary>
        /// The finalizer runs whether Finish returns or throws, so EndFinish closes what
        /// BeginFinish opened.
        /// </summary>
        static void Finalizer()
        {
            try { CraftSync.EndFinish(); }
            catch (Exception ex) { CoopLog.Error("Handing a craft's output to its maker failed", ex); }
        }
    }

    [HarmonyPatch(typeof(WgoData), nameof(WgoData.MakeDrop), new Type[] { typeof(Item) })]
    internal static class HandMadeIntoTheirBag
    {
        static bool Prefix(WgoData __instance, Item item)
        {
            // When TakeMade returns true the item counts as taken and the game's MakeDrop is
            // skipped; on an exception the item is dropped normally.
            try { return !CraftSync.TakeMade(__instance, item); }
            catch (Exception ex) { CoopLog.Debug("Taking a craft's output failed (" + ex.Message + "); dropping it."); return true; }
        }
    }

    /// <summary>
    /// Tech points earned for a partner are credited to them instead of spawned here.
    /// </summary>
    [HarmonyPatch(typeof(TechPointsSpawner), nameof(TechPointsSpawner.CreateSpawner))]
    internal static class PartnersTechPointsFlyToThem
    {
        static bool Prefix(Vector3 pos, int r, int g, int b, int h)
        {
            // The arguments go to CreditTechPoints unchanged; when it returns true, no spawner is
            // created here.
            try { return !CraftSync.CreditTechPoints(pos, r, g, b, h); }
            catch (Exception ex) { CoopLog.Debug("Sending tech points to a partner failed: " + ex.Message); return true; }
        }
    }

    // ---- craft components a partner owns are checked against theirs -------------------
    [HarmonyPatch(typeof(CraftElement), nameof(CraftElement.CheckWorkerDependentValues))]
    internal static class PartnerCraftChecks
    {
        // A partner's craft was already checked on their side.
        static bool Prefix(CraftElement __instance, IWorker worker, ref CraftStatus __result)
        {
            // Applies only on the host, only for a non-zombie worker and only to crafts
            // IsPartnerCraft marks; zombie-worked crafts keep the game's check.
            if (CoopSession.Role != CoopRole.Host || worker is ZombieWgoData || !CraftSync.IsPartnerCraft(__instance)) return true;
            // The game's worker check is skipped and the craft is reported as ready.
            __result = CraftStatus.Ready;
            return false;
        }
    }

    [HarmonyPatch(typeof(CraftElementBase), nameof(CraftElementBase.RemoveCraftRequirements))]
    internal static class UsePrepaidMaterials
    {
        /// <summary>
        /// When TryUsePrepaid returns true, the game's removal of materials is skipped.
        /// </summary>
        static bool Prefix(CraftElementBase __instance, ICraftable craftable)
            => !CraftSync.TryUsePrepaid(__instance, craftable);
    }

    // Studies pay for their materials through a different call.
    [HarmonyPatch(typeof(CraftElementSurvey), nameof(CraftElementSurvey.RemoveCraftRequirements))]
    internal static class StudiesUsePrepaidMaterials
    {
        /// <summary>
        /// __instance is typed as the base class, so this patch makes the same TryUsePrepaid call
        /// as the one above.
        /// </summary>
        static bool Prefix(CraftElementBase __instance, ICraftable craftable)
            => !CraftSync.TryUsePrepaid(__instance, craftable);
    }

    // A craft whose materials were already paid for can start even though they're missing here.
    [HarmonyPatch(typeof(CraftElementBase), nameof(CraftElementBase.CanStartCraft))]
    internal static class PrepaidCraftsCanStart
    {
        static void Postfix(CraftElementBase __instance, ICraftable craftableObject, ref CraftStatus __result)
        {
            // Only MissingRequirements becomes Ready; any other failure status stands.
            if (__result == CraftStatus.MissingRequirements && CraftSync.HasPrepaid(__instance, craftableObject))
                __result = CraftStatus.Ready;
        }
    }

    [HarmonyPatch(typeof(AutoCrafterOrderPlacer), nameof(AutoCrafterOrderPlacer.EvaluateCurrentCraft))]
    internal static class PaidCraftsNeedNoDelivery
    {
        static readonly AccessTools.FieldRef<AutoCrafterOrderPlacer, WgoData> Station =
            AccessTools.FieldRefAccess<AutoCrafterOrderPlacer, WgoData>("wgoData");

        static bool Prefix(AutoCrafterOrderPlacer __instance)
        {
            // When StartsPaid returns true for the placer's station, EvaluateCurrentCraft is
            // skipped; on an exception it runs.
            try { return !CraftSync.StartsPaid(Station(__instance)); }
            catch (Exception ex) { CoopLog.Debug("Checking a paid craft at a station failed: " + ex.Message); return true; }
        }
    }

    /// <summary>
    /// Craft materials are gathered from the world zone's chests before the station's own
    /// inventory and the worker's.
    /// </summary>
    [HarmonyPatch(typeof(WgoData), "GetCraftableMultiInventory")]
    internal static class ChestsFirstCraftMaterials
    {
        static bool Prefix(WgoData __instance, bool excludeWorkerInventory, ref MultiInventory __result)
        {
            // Outside a session, and for derived object types, the game's own order is used.
            if (CoopSession.Role == CoopRole.None || __instance.GetType() != typeof(WgoData)) return true;
            try
            {
                // Inventories are added in search order: for a zombie worker in a zone this gives
                // the zombie's inventory, the zone chests, then the player's inventory if its
                // condition holds.
                var multi = new MultiInventory();
                var worker = __instance.Worker;
                var zone = __instance.WorldZoneData;
                bool workerZombie = worker is ZombieWgoData;
                // True for a non-zombie worker at a station that IsOperatedByZombie reports, when
                // worker inventories are included.
                bool ownedByZombieOperator = !excludeWorkerInventory && !workerZombie
                    && AutoCrafterOrderPlacer.IsOperatedByZombie(__instance);
                // Such a station's own craft inventory comes first, ahead of the chests.
                if (ownedByZombieOperator) multi.Add(__instance.CraftInventory);
                if (zone != null)
                {
                    if (!excludeWorkerInventory && workerZombie) multi.Add(worker.WorkerInventory);
                    multi.Add(new MultiInventory(zone, null, false)); // the world-zone chests
                    // Otherwise the station's craft inventory follows the chests, and the worker's
                    // inventory comes after that.
                    if (!excludeWorkerInventory && !workerZombie && !ownedByZombieOperator) multi.Add(__instance.CraftInventory);
                    if (!excludeWorkerInventory && worker != null && !workerZombie) multi.Add(worker.WorkerInventory);
                    // With a PlayerController as worker and a local PlayerController present, the
                    // two sides of the inequality are equal, so the player's inventory is not
                    // added.
                    var player = MainGame.PlayerData;
                    // The host's own inventory is left out while it applies a craft the partner asked for.
                    if (!excludeWorkerInventory && player != null && player.CurrentWorldZoneData == zone
                        && (worker is PlayerController) != (MainGame.PlayerController != null)
                        && (CoopSession.Role != CoopRole.Host || !CraftSync.ApplyingRemote)) multi.Add(player.Inventory);
                }
                else
                {
                    // Without a zone only the station and its worker are searched; a
                    // zombie-operated station gives only its Inventory here, since its
                    // CraftInventory was already added first.
                    multi.Add(ownedByZombieOperator
                        ? new MultiInventory(__instance.Inventory)
                        : new MultiInventory(new System.Collections.Generic.List<Inventory>
                            { __instance.Inventory, __instance.CraftInventory }));
                    if (!excludeWorkerInventory && worker != null) multi.Add(worker.WorkerInventory);
                }
                __result = multi;
                // The assembled order replaces the game's result, and the game's method is
                // skipped.
                return false;
            }
            catch (Exception ex)
            {
                CoopLog.Debug("Chests-first material order failed, using the game's: " + ex.Message);
                // On any failure the game's own GetCraftableMultiInventory runs instead.
                return true;
            }
        }
    }
}
