using System.Collections.Generic;
using HarmonyLib;

namespace GK2Coop
{
    // A part state that actually applied and changed the part's state marks its
    // parent object dirty, so the change is sent with the next frame.
    [HarmonyPatch(typeof(WgoPartData), nameof(WgoPartData.TryApplyState))]
    internal static class MirrorPartState
    {
        private static void Prefix(WgoPartData __instance, out int __state)
        {
            // Hashed before and after the call, so a state that applies but leaves the same hash
            // sends nothing.
            __state = __instance.GetStateHash();
        }

        private static void Postfix(WgoPartData __instance, bool __result, SGuid parent, int __state)
        {
            // The parent object is marked, not the part.
            if (__result && parent != null && __instance.GetStateHash() != __state)
            {
                WorldSync.MarkStateDirty(parent);
            }
        }
    }

    // Game resource changes on an object - set, add, subtract, multiply - are
    // handed to WorldSync around each call.
    [HarmonyPatch]
    internal static class MirrorObjectValues
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // DeclaredOnly plus matching by name patches every public overload of the four calls
            // declared on WgoData itself.
            foreach (var method in typeof(WgoData).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
            {
                if (method.Name == nameof(WgoData.SetGameRes) || method.Name == nameof(WgoData.AddGameRes)
                    || method.Name == nameof(WgoData.SubGameRes) || method.Name == nameof(WgoData.MultiplyGameRes))
                {
                    yield return method;
                }
            }
        }

        /// <summary>
        /// Every call is bracketed, so WorldSync sees the object both before and after each change.
        /// </summary>
        private static void Prefix(WgoData __instance)
        {
            WorldSync.BeforeResChange(__instance);
        }

        private static void Postfix(WgoData __instance)
        {
            WorldSync.OnResChanged(__instance);
        }
    }

    // The changes made while a catch succeeds are this machine's own.
    [HarmonyPatch(typeof(FishingMiniGame), nameof(FishingMiniGame.HandleSuccess))]
    internal static class SendOwnCatch
    {
        private static void Prefix()
        {
            // The Finalizer ends the scope even if HandleSuccess throws, so the scope is never
            // left open.
            WorldSync.BeginOwnChange();
        }

        private static void Finalizer()
        {
            WorldSync.EndOwnChange();
        }
    }

    // A change of an object's hidden or interactable flag marks it dirty.
    [HarmonyPatch(typeof(WgoData), "IsHidden", MethodType.Setter)]
    internal static class MirrorHiddenState
    {
        private static void Prefix(WgoData __instance, out bool __state)
        {
            // Read before the setter runs; setting the same value marks nothing.
            __state = __instance.IsHidden;
        }

        private static void Postfix(WgoData __instance, bool __state)
        {
            if (__instance.IsHidden != __state)
            {
                WorldSync.MarkStateDirty(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(WgoData), "IsInteractable", MethodType.Setter)]
    internal static class MirrorInteractableState
    {
        private static void Prefix(WgoData __instance, out bool __state)
        {
            // Compared before and after, as for IsHidden.
            __state = WorldSync.InteractableField(__instance);
        }

        private static void Postfix(WgoData __instance, bool __state)
        {
            if (WorldSync.InteractableField(__instance) != __state)
            {
                WorldSync.MarkStateDirty(__instance);
            }
        }
    }

    // Adding or removing a part changes the object's state.
    [HarmonyPatch(typeof(WgoData), nameof(WgoData.AddWgoPart))]
    internal static class MirrorPartAdded
    {
        private static void Postfix(WgoData __instance)
        {
            // Marked on every call, without comparing the state.
            WorldSync.MarkStateDirty(__instance);
        }
    }

    [HarmonyPatch(typeof(WgoData), nameof(WgoData.RemoveWgoPart))]
    internal static class MirrorPartRemoved
    {
        private static void Postfix(WgoData __instance)
        {
            WorldSync.MarkStateDirty(__instance);
        }
    }

    // Joining or leaving a workbench, as extension or as parent, changes the
    // object's state.
    [HarmonyPatch]
    internal static class MirrorWorkbenchLinks
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "AddWorkbenchExtension", "AddWorkbenchParent", "RemoveWorkbenchExtension", "RemoveWorkbenchParent" })
            {
                // Each name must exist with a single SGuid parameter, or no method is found.
                yield return AccessTools.Method(typeof(WgoData), name, new[] { typeof(SGuid) });
            }
        }

        private static void Postfix(WgoData __instance)
        {
            WorldSync.MarkStateDirty(__instance);
        }
    }
}
