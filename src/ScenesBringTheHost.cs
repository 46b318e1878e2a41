using FlowCanvas;
using GK2;
using GK2.FlowCanvasNodes;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace GK2Coop;

/// <summary>Makes out-of-place progress play out together, in the host's world.</summary>
///
/// When the game is about to walk the host, with partners ready, to a point far away or in another
/// scene, the host is teleported to that spot instead, with the light set up near it. The walk goes
/// on once the host is there. Near the point, the game walks the host as it always did.
[HarmonyPatch(typeof(Flow_GoTo), "GoTo")]
static class ScenesBringTheHost
{
    /// <summary>How far from a walk's end the player may start and still just walk there.</summary>
    const float FarWalk = 30f;

    static readonly AccessTools.FieldRef<Flow_GoTo, ValueInput<GDPointData>> PointField =
        AccessTools.FieldRefAccess<Flow_GoTo, ValueInput<GDPointData>>("gdPointData");
    static readonly AccessTools.FieldRef<Flow_GoTo, ValueInput<string>> PointIdField =
        AccessTools.FieldRefAccess<Flow_GoTo, ValueInput<string>>("gdPointId");
    static readonly AccessTools.FieldRef<Flow_GoTo, ValueInput<MovementType>> NavigationField =
        AccessTools.FieldRefAccess<Flow_GoTo, ValueInput<MovementType>>("navigation");
    static readonly System.Reflection.MethodInfo GoToMethod =
        AccessTools.Method(typeof(Flow_GoTo), "GoTo");

    static bool resuming;

    static bool Prefix(Flow_GoTo __instance, Flow flow)
    {
        if (resuming || __instance == null || !__instance.movePlayer
            || CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients
            || GoToMethod == null)
            return true;

        try
        {
            var point = __instance.useGdDataInsteadId
                ? PointField(__instance)?.value
                : MainGame.Instance.GameSave.worldData.gdPointsData.GetGDPointDataById(PointIdField(__instance)?.value);
            var navigation = NavigationField(__instance)?.value ?? MovementType.WalkAndRunNavMesh;
            return !Bring(point, navigation, () => Resume(__instance, flow));
        }
        catch (System.Exception ex)
        {
            CoopLog.Warn($"Bringing us to a scene's spot failed; walking as the game does: {ex.Message}");
            return true;
        }
    }

    /// <summary>Brings the host playing here to the spot the story walks the player to
    /// (<paramref name="point"/>, in its own scene) when it isn't right here.
    /// <paramref name="then"/> runs once the player is there.
    /// False when it's nothing out of place — <paramref name="then"/> never runs then, so the
    /// caller must take care of its own steps.</summary>
    public static bool Bring(GDPointData point, MovementType navigation, System.Action then)
    {
        var body = MainGame.PlayerController?.PhysicalBody;
        if (point == null || body == null)
            return false;

        // Where the player is and where the story wants them.
        var current = MainGame.PlayerData.currentGameSceneId;
        string sceneId = string.IsNullOrEmpty(point.GameSceneDataId) ? current : point.GameSceneDataId;
        bool crossScene = sceneId != current;
        var position = body.transform.position;
        float away = new Vector2(point.Position.x - position.x, point.Position.z - position.z).magnitude;

        if (navigation != MovementType.WalkAndRunNavMesh || (!crossScene && away <= FarWalk))
            return false;

        // The light set up near the spot; otherwise outdoors in another scene, or the current
        // time of day in this one.
        string light = SceneWait.LightNear(sceneId, point.Position, 25f) ?? (crossScene ? "outdoor"
            : MainGame.Instance.GameSave.environmentData.timeOfDayPresetName);
        if (string.IsNullOrEmpty(light)) light = "outdoor";

        var data = new GDPointTeleportData(point, light) { onDestinationReady = then };
        if (!PlayerController.Teleport(data))
            return false;

        CoopLog.Info($"A scene walks us to '{point.Id}' ({away:0} units away" +
            (crossScene ? $", in '{sceneId}'" : "") + $"): brought there instead, light '{light}'.");
        return true;
    }

    /// <summary>Goes on with the walk from where the bringing left off.</summary>
    static void Resume(Flow_GoTo node, Flow flow)
    {
        resuming = true;
        try { GoToMethod.Invoke(node, new object[] { flow }); }
        catch (System.Exception ex) { CoopLog.Warn("Going on with the scene's walk failed: " + (ex.InnerException ?? ex).Message); }
        finally { resuming = false; }
    }
}

/// <summary>Tells the partners where a teleport takes the host, and takes them out of a fight's
/// arena.</summary>
[HarmonyPatch(typeof(PlayerController), "Teleport")]
static class TellPartnersWhereStoryGoes
{
    static void Prefix(TeleportDataBase teleportData)
    {
        try { SceneWait.OnHostTeleport(teleportData); }
        catch (System.Exception ex) { CoopLog.Error("Telling partners about our teleport failed", ex); }
        try { CombatSync.OnHostTeleport(teleportData); }
        catch (System.Exception ex) { CoopLog.Error("Taking partners out of the fight's arena failed", ex); }
    }

}

/// <summary>Lets <see cref="SceneWait"/> hold back the arrival in a loaded scene for the
/// partners.</summary>
[HarmonyPatch(typeof(GameSceneManager), "LoadScene")]
static class HoldArrivalForPartners
{
    static void Prefix(string sceneId, ref System.Action onSceneLoaded)
    {
        try
        {
            var held = SceneWait.HoldArrival(sceneId, onSceneLoaded);
            if (held != null) onSceneLoaded = held;
        }
        catch (System.Exception ex)
        {
            CoopLog.Error("Holding our arrival for partners failed", ex);
        }
    }
}
