// Stand-in of the game's own assembly (not the real game): crafting at a station. In a world, J at the workbench
// beside the player (within 3 m) uses it (CraftInteractionHandler.Interact), which opens its craft window
// (UICraftWindow), and J again closes it. The window has, per recipe of the station, "make <output>" (starts it:
// CraftComponent.TryStartCraft) and "queue <output>" (AddToQueue), then the station's queue: a started craft with
// its work done so far and "cancel <output>" (Cancel), a finished one as done, a waiting one as "take out <output>"
// (RemoveFromQueue); and "work" ("stop working"): while the player stays at the station, each frame is one work
// tick on its running craft (CraftComponent.UpdateManual); worked to its end, the craft finishes (one locked behind a
// level of the bench's talent fails for a player below it, shown as failed).
// WorldWorkshop: the balance's workbench and its recipe, and a new game's workbench in the village's zone (a zombie set
// to work at it is ordered to deliver what a queued craft needs: AutoCrafterOrderPlacer).
using System.Collections.Generic;
using System.Linq;
using LazyBearTechnology;
using UnityEngine;

public class CraftControls : MonoBehaviour
{
    public const float Reach = 3f;
    private UICraftWindow window;
    private WgoData station, working;
    private readonly Dictionary<string, Wgo> views = new Dictionary<string, Wgo>();

    private void Awake()
    {
        WorldWorkshop.AddDefs(GameBalance.Me);
        var go = new GameObject("UICraftWindow");
        go.transform.SetParent(transform, false);
        window = go.AddComponent<UICraftWindow>();
        window.Init();
        go.SetActive(false);
    }

    private void Update()
    {
        var player = MainGame.PlayerController;
        if (player == null || MainGame.Instance.gameState != MainGame.GameState.InGame) { working = null; return; }
        if (working != null) Work(player);
        if (!LazyInput.IsInputActive()) return;
        if (Input.GetKeyDown(KeyCode.J))
        {
            if (window.IsShown) window.Close();
            else if ((station = Near(player)) != null) Use(player, station);
        }
    }

    private static WgoData Near(PlayerController player) =>
        MainGame.WorldData?.GetGameSceneDataById(player.PlayerData.currentGameSceneId)?.wgoDataList
            .Where(w => w?.CraftComponent != null && Vector3.Distance(w.Position, player.transform.position) <= Reach)
            .OrderBy(w => Vector3.Distance(w.Position, player.transform.position)).FirstOrDefault();

    private void Use(PlayerController player, WgoData data)
    {
        if (!views.TryGetValue(data.Id, out var view) || view == null)
        {
            view = new GameObject(data.id).AddComponent<Wgo>();
            view.Data = data;
            views[data.Id] = view;
        }
        view.InteractionHandler = new CraftInteractionHandler { AssignedWgo = view, AssignedCraftComponent = data.CraftComponent };
        view.InteractionHandler.Interact(player);
    }

    private void Work(PlayerController player)
    {
        if (Vector3.Distance(working.Position, player.transform.position) > Reach) { working = null; return; }
        var element = working.CraftComponent?.CurrentCraftElement;
        if (element != null && element.IsStarted && !element.IsFinished) working.CraftComponent.UpdateManual(1);
    }

    private void OnGUI()
    {
        if (MainGame.PlayerData == null || window == null || !window.IsShown || station?.CraftComponent == null) return;
        GUILayout.Window(73201, new Rect(640f, 220f, 220f, 220f), DrawCrafts, "Crafting");
    }

    private void DrawCrafts(int id)
    {
        var component = station.CraftComponent;
        foreach (var def in WorldWorkshop.Recipes(station))
        {
            var output = def.output.First().id;
            if (GUILayout.Button("make " + output)) component.TryStartCraft(WorldWorkshop.NewElement(def));
            if (GUILayout.Button("queue " + output)) component.AddToQueue(WorldWorkshop.NewElement(def), false, -1);
        }
        foreach (var element in component.craftElementsQueue.ToList())
        {
            var name = element?.Def?.output.FirstOrDefault()?.id ?? element?.CraftId;
            if (element == null) continue;
            if (element.IsFinished) GUILayout.Label(name + (element.FailedProgressTicks > 0 ? ": failed" : ": done"));
            else if (element.IsStarted)
            {
                GUILayout.Label(name + ": " + element.ProgressTicks + "/" + element.TotalProgressTicks);
                if (GUILayout.Button("cancel " + name)) component.Cancel();
            }
            else if (GUILayout.Button("take out " + name)) component.RemoveFromQueue(element, true);
        }
        if (GUILayout.Button(working == station ? "stop working" : "work")) working = working == station ? null : station;
    }
}

public static class WorldWorkshop
{
    public const string Workbench = "workbench", Village = "zone_village";
    public const int WorkTicks = 30;
    public static readonly CraftDef Plank = new CraftDef
    {
        id = "craft_plank", needs = { new Item("stick", 2) }, output = { new Item("plank", 1) }, craftsIn = { Workbench }
    };

    internal static void AddDefs(GameBalance balance)
    {
        if (balance == null || balance.data.ContainsKey(Plank.id)) return;
        balance.data[Plank.id] = Plank;
        balance.craftDefs.Add(Plank);
        balance.data[Workbench] = new WGODef { id = Workbench, talent = WorldStory.Talent };
        balance.data["plank"] = new ItemDef { id = "plank", stackCount = 20 };
    }

    // The workbench stands in the village's zone, whose chests and players' bags pay for its crafts.
    internal static void FillWorld(WorldData world, string sceneId)
    {
        var scene = world?.GetGameSceneDataById(sceneId);
        if (scene == null || !world.AddWgoData(Workbench, new Vector3(2f, 0f, -2f), sceneId, "", out var bench, true)) return;
        var zone = world.GetWorldZoneDataById(Village);
        if (zone == null) scene.worldZones.Add(zone = new WorldZoneData { id = Village });
        bench.WorldZoneData = zone;
        bench.CraftComponent = new CraftComponent { craftableObject = bench };
        bench.AutoCrafterOrderPlacer = new AutoCrafterOrderPlacer();
        bench.AutoCrafterOrderPlacer.Init(bench);
    }

    public static IEnumerable<CraftDef> Recipes(WgoData station) =>
        GameBalance.Me.craftDefs.Where(d => d.craftsIn.Contains(station.id)).ToList();

    public static CraftElement NewElement(CraftDefBase def) => new CraftElement
    {
        craftId = def.id, requirements = def.needs.Select(i => new Item(i.id, i.Count)).ToList(), totalProgressTicks = WorkTicks
    };
}
