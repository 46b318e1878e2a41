// Stand-in of the game's own assembly (not the real game): building, moving and taking down objects.
using System;
using System.Collections.Generic;
using System.Linq;
using LazyBearTechnology;
using UnityEngine;

[Serializable]
public class BuildingDef
{
    public enum BuildingMode { Add, RemoveAndAdd, Remove, Move }
    public string id;
    public string wgoId;
    public List<LazyExpression> expressionAfterBuilding = new List<LazyExpression>();
    public List<string> builders = new List<string>();

    public static List<BuildData> GetBuildingsInBuilder(Wgo builder)
    {
        var builds = new List<BuildData>();
        foreach (BuildingDef def in (GameBalance.Me?.data.Values ?? Enumerable.Empty<object>()).OfType<BuildingDef>())
            if (builder?.Data != null && def.builders.Contains(builder.Data.id)) builds.Add(new BuildData(def));
        return builds;
    }
}

[Serializable] public class TownBuildingDef { public string id; public string lvlUpId; }

public class BuildData
{
    public BuildingDef Definition;
    public BuildingDef.BuildingMode BuildingMode;
    public bool IsMoveSelection;
    public BuildData(BuildingDef definition) { Definition = definition; }
}

public class NeedItemData
{
    public Item item;
}

public class UIBuildingWindowData : LazyWidgetDataBase
{
    public Wgo AssignedWgo;
    public PlayerData PlayerData;
    public Dictionary<string, List<BuildData>> TabSortedBuilds = new Dictionary<string, List<BuildData>>();
    public Action<BuildData, List<NeedItemData>> OnBuildPressed;
    public Func<BuildData, List<NeedItemData>, bool> CanBuild;
    public List<Inventory> Inventories;

    public UIBuildingWindowData(Wgo assignedWgo, PlayerData playerData, List<BuildData> builds,
        Action<BuildData, List<NeedItemData>> onBuildPressed, Func<BuildData, List<NeedItemData>, bool> canBuild, List<Inventory> inventories)
    {
        AssignedWgo = assignedWgo;
        PlayerData = playerData;
        TabSortedBuilds[""] = builds ?? new List<BuildData>();
        OnBuildPressed = onBuildPressed;
        CanBuild = canBuild;
        Inventories = inventories;
    }
}

public class BuildManager
{
    public BuildData pressed;
    public UIBuildingWindowData OpenBuildingWindow(Wgo builder, PlayerData player)
    {
        void OnBuildPressed(BuildData buildData, List<NeedItemData> needs)
        {
            pressed = buildData;
            BuildController.Instance?.EnableBuildMode(buildData);
        }
        return new UIBuildingWindowData(builder, player, BuildingDef.GetBuildingsInBuilder(builder), OnBuildPressed,
            (build, needs) => build != null, new List<Inventory> { player?.inventory });
    }
}

public class BuildController
{
    public static BuildController Instance;
    public BuildData CurrentBuild;
    public bool IsBuildModeActive { get; private set; }
    public int movePlacementReturns;
    public void EnableBuildMode(BuildData build)
    {
        CurrentBuild = build;
        IsBuildModeActive = true;
    }
    public void DisableBuildMode()
    {
        CurrentBuild = null;
        IsBuildModeActive = false;
    }
    public void ReturnFromMovePlacement() => movePlacementReturns++;
}

public class BuildMoveData
{
    public Wgo RootData;
    public List<Wgo> Members = new List<Wgo>();
    public List<MovedZombie> Zombies = new List<MovedZombie>();
    public class MovedZombie { public ZombieWgoData Zombie; }
    public IEnumerable<SGuid> MemberIds => Members.Where(m => m?.Data != null).Select(m => m.Data.UniqueId);
}

public static class BuildMoveHelper
{
    public static BuildMoveData ActiveMove { get; private set; }
    public static bool HasActiveMove => ActiveMove != null;
    public static bool IsLifted(SGuid uniqueId) => ActiveMove != null && ActiveMove.MemberIds.Any(id => id == uniqueId);
    public static bool TryLift(Wgo rootView)
    {
        if (rootView?.Data == null || HasActiveMove) return false;
        ActiveMove = new BuildMoveData { RootData = rootView, Members = new List<Wgo> { rootView } };
        return true;
    }
    public static bool TryPlace(Vector3 position, bool restoreOriginalLinks)
    {
        if (!HasActiveMove) return false;
        // The game puts the lifted objects down where they now stand.
        foreach (Wgo member in ActiveMove.Members.Where(m => m?.Data != null))
            if (MainGame.WorldData != null) MainGame.WorldData.RelocateWgoData(member.Data, position, null, -1);
            else member.Data.Position = position;
        ActiveMove = null;
        return true;
    }
    public static void Cancel() => ActiveMove = null;
}

public class BuildPointer : MonoBehaviour
{
    public Transform VisualCenter;
    public int buildInputs;
    public void TryBuildActionInput() => buildInputs++;
}

public class BuildPointerObject : MonoBehaviour
{
    protected BuildData buildData;
    public int buildActions;
    public virtual bool TryDoBuildAction()
    {
        buildActions++;
        return true;
    }
}

public class WgoBuildPointer : BuildPointerObject { public override bool TryDoBuildAction() => base.TryDoBuildAction(); }
public class UpgradeBuildPointer : BuildPointerObject { public override bool TryDoBuildAction() => base.TryDoBuildAction(); }

public class RemovePointer : BuildPointerObject
{
    private BuildingDef currentSelectedBuildingDef;
    public override bool TryDoBuildAction() => base.TryDoBuildAction();
}

// Lays a conveyor piece where it points, then links it with the pieces beside it (within 1 m): each gets the other
// among its connectors, and the new piece feeds the one it was laid against (its child); the piece joins the conveyors.
public class ConveyorBuildPointer : BuildPointerObject
{
    public const float Beside = 1.05f;

    public void PointAt(BuildData build, Vector3 position)
    {
        buildData = build;
        transform.position = position;
    }

    public override bool TryDoBuildAction()
    {
        var world = MainGame.WorldData;
        if (!base.TryDoBuildAction() || buildData?.Definition == null || world == null
            || !world.AddWgoData(buildData.Definition.wgoId, transform.position, MainGame.PlayerData.currentGameSceneId, "", out var piece, true)) return false;
        var view = new GameObject(piece.id).AddComponent<Wgo>();
        view.Data = piece;
        MakeConnections(view);
        Destroy(view.gameObject);
        return true;
    }

    public static void ConnectConveyorElement(Wgo builtWgo)
    {
        if (!(builtWgo?.Data is ConveyorWgoData piece) || piece.ConveyorComponent == null) return;
        var scene = MainGame.WorldData?.GetGameSceneDataById(piece.WorldId);
        foreach (var other in scene?.wgoDataList.OfType<ConveyorWgoData>().Where(o => o != piece && o.ConveyorComponent != null
                     && Vector3.Distance(o.Position, piece.Position) <= Beside).ToList() ?? new List<ConveyorWgoData>())
        {
            Connect(piece, other);
            Connect(other, piece);
            if (!piece.ConveyorComponent.childIds.Contains(other.UniqueId)) piece.ConveyorComponent.childIds.Add(other.UniqueId);
            other.ConveyorComponent.parentsData[piece.UniqueId] = piece;
        }
        MainGame.Instance?.conveyorSystem?.AddConveyorObject(piece.ConveyorComponent);
    }

    private static void Connect(ConveyorWgoData from, ConveyorWgoData to)
    {
        if (from.ConveyorComponent.connectorsData.Any(c => c?.connectedUniqueId == to.UniqueId)) return;
        var way = to.Position - from.Position;
        var direction = Mathf.Abs(way.x) >= Mathf.Abs(way.z) ? (way.x > 0f ? Direction.Right : Direction.Left) : (way.z > 0f ? Direction.Up : Direction.Down);
        from.ConveyorComponent.connectorsData.Add(new ConveyorConnectionData { connectedUniqueId = to.UniqueId, connectionDirection = direction });
    }

    private static void MakeConnections(Wgo builtWgo) => ConnectConveyorElement(builtWgo);
    public static void TryMakeConnectionsOutsideBuildSystem(Wgo builtWgo) => ConnectConveyorElement(builtWgo);
}
