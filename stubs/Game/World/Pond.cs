// Stand-in of the game's own assembly (not the real game): a new game's pond, two steps south of the worker zombie
// (south-west of the start). Its view (made with the fight world's views, FightWorld.View) has the water's handler
// (ReservoirInteractionHandler: U beside it uses it) and, on its north bank, a spot where a worker zombie may stand
// (a DockPoint for zombies).
using UnityEngine;

public static class Pond
{
    public const string Id = "reservoir_pond";
    public static readonly Vector3 Position = new Vector3(-4f, 0f, -6f), Bank = new Vector3(0f, 0f, 1f);

    internal static void AddDefs(GameBalance balance) => balance.data[Id] = new WGODef { id = Id };

    internal static void FillWorld(WorldData world, string sceneId) => world.AddWgoData(Id, Position, sceneId, "", out _, true);

    internal static void MakeView(Wgo view)
    {
        view.InteractionHandler = new ReservoirInteractionHandler { AssignedWgo = view };
        var dock = new GameObject("ZombieDock").AddComponent<DockPoint>();
        dock.transform.SetParent(view.transform, false);
        dock.transform.localPosition = Bank;
        dock.IsForZombie = true;
        dock.Direction = Direction.Down;
        view.dockPoints.Add(dock);
    }
}
