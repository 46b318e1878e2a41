/*
 * Three Harmony patches keep the host's story movement in step with connected partners. A scene's
 * long or cross-scene Flow_GoTo walk becomes a teleport whose arrival resumes the node. Every
 * PlayerController.Teleport is reported to SceneWait and CombatSync before it runs. The callback
 * of GameSceneManager.LoadScene may be swapped for one that SceneWait holds. The GoTo prefix and
 * Resume share the resuming flag, so the node's re-invoked GoTo passes straight through.
 */
using System;
using System.Reflection;
using FlowCanvas;
using GK2;
using GK2.FlowCanvasNodes;
using HarmonyLib;
using UnityEngine;

namespace GK2Coop
{
    // --- 1. A scene's "Go To" walk -----------------------------------------
    // Story scenes walk the player somewhere with Flow_GoTo, run in the host's
    // game. While partners are connected, a walk of the replaceable kind that
    // leaves the current scene or goes far is changed into a teleport to the
    // same point, and the node's walk goes on once we have arrived; a walk
    // that stays near is let alone.
    [HarmonyPatch(typeof(Flow_GoTo), "GoTo")]
    internal static class ScenesBringTheHost
    {
        // Past this distance on the ground, a walk in the same scene becomes a teleport.
        private const float FarWalk = 30f;

        /// <summary>
        /// This is set only while Resume re-invokes GoTo, so the prefix lets that call walk instead
        /// of turning it into a teleport again.
        /// </summary>
        private static bool resuming;

        private static readonly AccessTools.FieldRef<Flow_GoTo, ValueInput<GDPointData>> PointField =
            AccessTools.FieldRefAccess<Flow_GoTo, ValueInput<GDPointData>>("gdPointData");

        private static readonly AccessTools.FieldRef<Flow_GoTo, ValueInput<string>> PointIdField =
            AccessTools.FieldRefAccess<Flow_GoTo, ValueInput<string>>("gdPointId");

        private static readonly AccessTools.FieldRef<Flow_GoTo, ValueInput<MovementType>> NavigationField =
            AccessTools.FieldRefAccess<Flow_GoTo, ValueInput<MovementType>>("navigation");

        /// <summary>
        /// If the method isn't found this is null, and the prefix then leaves every walk alone.
        /// </summary>
        private static readonly MethodInfo GoToMethod = AccessTools.Method(typeof(Flow_GoTo), "GoTo");

        private static bool Prefix(Flow_GoTo __instance, Flow flow)
        {
            if (resuming) return true;                                       // our own call coming back - let it walk
            if (__instance == null || !__instance.movePlayer
                || CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients
                || GoToMethod == null) return true;                          // no one to protect: leave the walk alone

            try
            {
                // The same lookup the node itself does: the scene's own point,
                // or - when it names one - a point anywhere in the save.
                GDPointData point = __instance.useGdDataInsteadId
                    ? PointField(__instance)?.value
                    : MainGame.Instance.GameSave.worldData.gdPointsData.GetGDPointDataById(PointIdField(__instance)?.value);

                // Without a navigation input, Running is assumed, which is not ByTeleport, so the
                // walk can still be replaced.
                MovementType navigation = NavigationField(__instance)?.value ?? MovementType.Running;

                // Bring returns false both when the walk is short and when the teleport is
                // refused, and in both cases the original walk runs.
                if (!Bring(point, navigation, () => Resume(__instance, flow)))
                    return true;                                             // short walk, same scene: walk it

                // With the original skipped, the flow goes on only when the teleport calls
                // onDestinationReady, which runs Resume.
                return false;                                                // waited on; the teleport's continuation resumes
            }
            catch (Exception e)
            {
                CoopLog.Warn("Bringing us to a scene's spot failed; walking as the game does: " + e.Message);
                return true;
            }
        }

        // The host's own step: if `point` is in another scene or far from where
        // we stand, we are teleported there instead of walking; `then` runs on
        // arrival.
        public static bool Bring(GDPointData point, MovementType navigation, Action then)
        {
            PlayerPhysicalBody body = MainGame.PlayerController?.PhysicalBody;
            // With no point or no body, nothing changes and the caller walks as usual.
            if (point == null || body == null) return false;

            string here = MainGame.PlayerData.currentGameSceneId;
            // An empty scene id means the point is in the current scene.
            string there = string.IsNullOrEmpty(point.GameSceneDataId) ? here : point.GameSceneDataId;
            bool sceneChange = there != here;

            Vector3 from = body.transform.position;
            // Only the ground distance counts because y is left out: a point 20 up and 10 across
            // is 10 away and is still walked.
            float walk = new Vector2(point.Position.x - from.x, point.Position.z - from.z).magnitude;
            // A teleporting walk is left to the game. Within the scene, 30 units or less is
            // walked, so exactly 30 walks and 30.1 teleports.
            if (navigation == MovementType.ByTeleport
                || (!sceneChange && walk <= FarWalk))
                return false;                                                // let it walk its little way

            // The light preset comes from SceneWait's lookup within 25 units of the point.
            // Otherwise it is outdoor for another scene, or the current time-of-day preset for
            // this one.
            string light = SceneWait.LightNear(there, point.Position, 25f)
                           ?? (sceneChange ? "outdoor" : MainGame.Instance.GameSave.environmentData.timeOfDayPresetName);
            if (string.IsNullOrEmpty(light)) light = "outdoor";

            TeleportDataBase data = new GDPointTeleportData(point, light, "", null, false, 0.3f);
            data.onDestinationReady = then;
            // If the game refuses the teleport, the caller walks instead and `then` is never
            // called.
            if (!PlayerController.Teleport(data)) return false;

            CoopLog.Info($"A scene walks us to '{point.Id}' ({walk:0} units away{(sceneChange ? ", in '" + there + "'" : "")}): brought there instead, light '{light}'.");
            return true;
        }

        // The walk ends here; let it go on now that the host has brought us.
        private static void Resume(Flow_GoTo node, Flow flow)
        {
            resuming = true;
            // Invoke wraps anything GoTo throws in a TargetInvocationException, which is why the
            // inner exception is logged. The finally block clears the flag either way.
            try { GoToMethod.Invoke(node, new object[] { flow }); }
            catch (Exception e) { CoopLog.Warn("Going on with the scene's walk failed: " + (e.InnerException ?? e).Message); }
            finally { resuming = false; }
        }
    }

    // --- 2. Telling our partners where the story goes ----------------------
    // PlayerController.Teleport is what story scenes and doors end with; the
    // host's destination is passed on to the scene wait and to the fight sync.
    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.Teleport))]
    internal static class TellPartnersWhereStoryGoes
    {
        private static void Prefix(TeleportDataBase teleportData)
        {
            // Each partner call has its own try, so a failure in the scene wait still lets the
            // fight sync hear of the teleport, and the teleport itself always goes on.
            try { SceneWait.OnHostTeleport(teleportData); }
            catch (Exception e) { CoopLog.Error("Telling partners about our teleport failed", e); }
            try { CombatSync.OnHostTeleport(teleportData); }
            catch (Exception e) { CoopLog.Error("Taking partners out of the fight's arena failed", e); }
        }
    }

    // --- 3. Arriving with our partners -------------------------------------
    // GameSceneManager.LoadScene hands over control once the new scene is
    // loaded; its callback is given to the scene wait, which may replace it
    // to hold our arrival for partners.
    [HarmonyPatch(typeof(GameSceneManager), nameof(GameSceneManager.LoadScene))]
    internal static class HoldArrivalForPartners
    {
        private static void Prefix(string sceneId, ref Action onSceneLoaded)
        {
            try
            {
                // A null result keeps the game's own callback; otherwise the held one replaces it
                // through ref before LoadScene uses it.
                Action held = SceneWait.HoldArrival(sceneId, onSceneLoaded);
                if (held != null) onSceneLoaded = held;
            }
            catch (Exception e) { CoopLog.Error("Holding our arrival for partners failed", e); }
        }
    }
}
