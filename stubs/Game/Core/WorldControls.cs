// Stand-in of the game's own assembly (not the real game): more of the player's own keys in a world.
//   B  goes to bed (EnergySystem.StartSleeping, as the bed beside the player does); while asleep the game's sleep
//      ticks (EnergySystem.RestoreEnergyWhileSleeping); the night ends on the next morning.
//   M  opens and closes the map page (MapPageWidget: the player's icon on a map calibrated by GUIElements.
//      WorldMin/WorldMax).
//   T  opens and closes the tech tree: each tech of the balance (WorldTechs) as a button that unlocks it
//      (TechDef.Unlock), an unlocked one marked so; the first time, the game shows its tutorial page
//      (UITutorialWindow).
//   Q  takes the quest offered beside the player (WorldQuests), as its giver's talk does: the QuestStart event.
//   O  opens and closes the town board beside the player (UIVendorOrdersWindow): its slots with their orders' state
//      and deliveries; a button per active order not on the board that puts it in the first free slot; a button per
//      done order on the board not collected yet that collects its reward: the game counts it (AchievementsSystem.
//      TriggerCountable). An order's goods are delivered onto the order crate (U beside it, Combat/FightControls.cs:
//      TownPaletteInteractionHandler); the town's orders are then settled (VendorSystem.TryResolveOrders).
//   G  greets and talks to the NPC beside the player (within 3 m): the merchant says his line in a bubble (Bubble.Talk);
//      an NPC with a talk script (the bishop) runs it (StoryControls, stubs/Game/World/Story.cs, with its keys).
// Wherever the player stands is one of the world's zones (WorldZones): entering one makes it the current zone and,
// the first time, a visited one (KnowledgeSystem.visitedWorldZones). WorldTown: a new game's vendors, orders,
// town board, order crate with the meat (C carries it) beside it, merchant and the player's house bed (point
// RT_home_player).
using System.Linq;
using System.Reflection;
using UnityEngine;

public class WorldControls : MonoBehaviour
{
    public const float BedSleepSeconds = 4f;
    private MapPageWidget map;
    private bool techTreeOpen, techTreeTutorialShown;
    private UIVendorOrdersWindow board;
    public const string TechTreeTutorialPage = "tutorial_tech_tree";

    private void Start()
    {
        var tutorial = new GameObject("UITutorialWindow").AddComponent<UITutorialWindow>();
        tutorial.transform.SetParent(transform, false);
        tutorial.gameObject.SetActive(false);
        tutorial.Init();
        LazyBearTechnology.LazyUI.Register(tutorial);
        board = new GameObject("UIVendorOrdersWindow").AddComponent<UIVendorOrdersWindow>();
        board.transform.SetParent(transform, false);
    }

    private void Awake()
    {
        WorldTechs.AddDefs(GameBalance.Me);
        WorldQuests.AddDefs(GameBalance.Me);
        WorldTown.AddDefs(GameBalance.Me);
    }

    private void Update()
    {
        var data = MainGame.PlayerData;
        var energy = data?.energySystem;
        if (energy != null && energy.IsSleeping) energy.RestoreEnergyWhileSleeping(Time.deltaTime);
        if (MainGame.PlayerController == null || MainGame.Instance.gameState != MainGame.GameState.InGame || !LazyInput.IsInputActive())
        {
            if (map != null) map.gameObject.SetActive(false);
            return;
        }
        TrackZone(MainGame.PlayerController, data);
        if (Input.GetKeyDown(KeyCode.B) && energy != null && !energy.IsSleeping)
            energy.StartSleeping(() => { }, null, false, false, SleepAnimType.Bed, BedSleepSeconds);
        if (Input.GetKeyDown(KeyCode.T))
        {
            techTreeOpen = !techTreeOpen;
            if (techTreeOpen && !techTreeTutorialShown)
            {
                techTreeTutorialShown = true;
                LazyBearTechnology.LazyUI.GetWindow<UITutorialWindow>()?.Open(new UITutorialWindowData(TechTreeTutorialPage, null) { CanCloseFromAnyPage = false });
            }
        }
        if (Input.GetKeyDown(KeyCode.G))
        {
            var here = MainGame.PlayerController.transform.position;
            var npc = MainGame.WorldData?.gameSceneDataList.Where(g => g?.wgoDataList != null).SelectMany(g => g.wgoDataList)
                .FirstOrDefault(w => w != null && w.id == WorldTown.Merchant && Vector3.Distance(w.Position, here) <= 3f);
            if (npc != null) Bubble.Talk(new PhraseData(false, npc, WorldTown.MerchantLine));
        }
        if (Input.GetKeyDown(KeyCode.O))
        {
            if (board.IsShown) board.HideWindow(); else board.ShowWindow();
        }
        if (Input.GetKeyDown(KeyCode.Q))
            GlobalEventsSystem.FireTrigger(GlobalEventsSystem.Event.Type.QuestStart, WorldQuests.Offered);
        if (Input.GetKeyDown(KeyCode.M))
        {
            if (map == null) map = BuildMap();
            map.gameObject.SetActive(!map.gameObject.activeSelf);
        }
    }

    private static void TrackZone(PlayerController player, PlayerData data)
    {
        var id = WorldZones.At(player.transform.position);
        if (data == null || data.CurrentWorldZoneData?.id == id) return;
        data.CurrentWorldZoneData = MainGame.WorldData?.GetWorldZoneDataById(id) ?? new WorldZoneData { id = id };
        var knowledge = MainGame.Instance.GameSave?.knowledgeSystem;
        if (knowledge != null && !knowledge.visitedWorldZones.Contains(id)) knowledge.visitedWorldZones.Add(id);
    }

    private void OnGUI()
    {
        if (MainGame.PlayerData == null) { techTreeOpen = false; return; }
        if (techTreeOpen) GUILayout.Window(73101, new Rect(430f, 10f, 220f, 200f), DrawTechTree, "Tech tree");
        if (board.IsShown) GUILayout.Window(73102, new Rect(660f, 10f, 220f, 200f), DrawBoard, "Town board");
    }

    private void DrawBoard(int id)
    {
        var system = MainGame.Instance.GameSave?.vendorSystem;
        if (system == null) return;
        var orders = system.vendors.SelectMany(v => v.Orders).ToList();
        for (var i = 0; i < system.currentOrders.Count; i++)
        {
            var slot = system.currentOrders[i];
            var order = orders.FirstOrDefault(o => slot != null && !slot.IsEmpty && o.Guid == slot);
            GUILayout.Label("Slot " + i + ": " + (order != null ? order.id : "empty"));
            if (order != null) GUILayout.Label(order.id + ": " + order.State + ", delivered " + order.Count);
            if (order != null && order.State == VendorOrderState.Completed && !order.IsFinishedThisWeek && GUILayout.Button("Collect " + order.id))
            {
                order.MarkFinishedThisWeek();
                AchievementsSystem.Instance?.TriggerCountable("order_done", 1);
            }
        }
        foreach (var order in orders.Where(o => o.State == VendorOrderState.Active && !system.currentOrders.Contains(o.Guid)).ToList())
        {
            var free = system.currentOrders.FindIndex(s => s == null || s.IsEmpty);
            if (free >= 0 && GUILayout.Button("Put " + order.id + " on the board")) system.currentOrders[free] = order.Guid;
        }
    }

    private void DrawTechTree(int id)
    {
        var knowledge = MainGame.Instance.GameSave?.knowledgeSystem;
        foreach (var tech in GameBalance.Me.data.Values.OfType<TechDef>().ToList())
        {
            if (knowledge != null && knowledge.IsTechUnlocked(tech.id)) GUILayout.Label(tech.id + " (unlocked)");
            else if (GUILayout.Button(tech.id)) tech.Unlock(false);
        }
    }

    private MapPageWidget BuildMap()
    {
        var go = new GameObject("MapPage", typeof(RectTransform));
        go.SetActive(false);
        go.transform.SetParent(transform, false);
        var page = go.AddComponent<MapPageWidget>();
        var mapRect = (RectTransform)new GameObject("Map", typeof(RectTransform)).transform;
        mapRect.SetParent(go.transform, false);
        mapRect.sizeDelta = new Vector2(800f, 600f);
        var icon = (RectTransform)new GameObject("PlayerIcon", typeof(RectTransform)).transform;
        icon.SetParent(mapRect, false);
        const BindingFlags Own = BindingFlags.Instance | BindingFlags.NonPublic;
        typeof(MapPageWidget).GetField("playerIcon", Own).SetValue(page, icon);
        typeof(MapPageWidget).GetField("mapRect", Own).SetValue(page, mapRect);
        var gui = GUIElements.Instance;
        if (gui != null && gui.WorldMin == null)
        {
            gui.WorldMin = new GameObject("WorldMin").transform;
            gui.WorldMin.position = new Vector3(-400f, 0f, -300f);
            gui.WorldMax = new GameObject("WorldMax").transform;
            gui.WorldMax.position = new Vector3(400f, 0f, 300f);
        }
        return page;
    }
}

public static class WorldTechs
{
    private static readonly string[] Ids = { "tech_carpentry", "tech_masonry" };

    internal static void AddDefs(GameBalance balance)
    {
        if (balance == null) return;
        foreach (var id in Ids)
            if (!balance.data.ContainsKey(id)) balance.data[id] = new TechDef { id = id, techState = TechState.Unlockable };
    }
}

// The balance's quests; a new game's quest log lists each of them, not started yet.
public static class WorldQuests
{
    public const string Offered = "quest_first_grave";

    internal static void AddDefs(GameBalance balance)
    {
        if (balance == null || balance.data.ContainsKey(Offered)) return;
        var def = new QuestData { id = Offered, status = QuestStatus.NOT_STARTED };
        balance.data[Offered] = def;
        balance.questDefs.Add(def);
    }

    internal static QuestSystemData NewQuestLog()
    {
        var log = new QuestSystemData();
        foreach (var def in GameBalance.Me?.questDefs ?? new System.Collections.Generic.List<QuestData>())
        {
            var quest = new QuestData { id = def.id, status = QuestStatus.NOT_STARTED };
            log.questCollection.quests.Add(quest);
            log.questCollection.questsCache[quest.id] = quest;
        }
        return log;
    }
}

// A new game's town: one vendor with one order to take (meat), one free slot on the town board, and the order crate
// (3 m west and 3 m north of the start) with the meat lying a step south of it.
public static class WorldTown
{
    public const string Merchant = "npc_merchant", MerchantLine = "Good day, keeper.", Order = "order_meat", Meat = "meat",
        Crate = "town_palette";

    internal static void AddDefs(GameBalance balance)
    {
        if (balance == null) return;
        balance.data[Merchant] = new WGODef { id = Merchant };
        balance.data[Crate] = new WGODef { id = Crate };
        balance.data[Meat] = new ItemDef { id = Meat, stackCount = 1 };
        balance.data[Order] = new VendorOrderDef { id = Order, itemId = Meat };
    }

    internal static void FillWorld(WorldData world, string sceneId)
    {
        world?.AddWgoData(Merchant, new Vector3(-2f, 0f, 0f), sceneId, "", out _, true);
        world?.AddWgoData(Crate, new Vector3(-3f, 0f, 3f), sceneId, "", out _, true);
        world?.GetGameSceneDataById(sceneId)?.AddDrop(new DropData(new Item(Meat, 1), new Vector3(-3f, 0f, 2f), sceneId));
        // The bed in the player's house, where the game takes a player home.
        world?.gdPointsData.points.Add(new GDPointData { Id = "RT_home_player", GameSceneDataId = sceneId, Position = new Vector3(4f, 0f, 6f) });
    }

    internal static VendorSystem NewVendorSystem()
    {
        var vendor = new Vendor { id = "vendor_butcher" };
        vendor.Orders.Add(new VendorOrderData { id = Order, State = VendorOrderState.Active });
        var system = new VendorSystem();
        system.vendors.Add(vendor);
        system.currentOrders.Add(SGuid.Empty);
        return system;
    }
}

// The world's zones: the village, and the forest east of it (x of 5 m and more).
public static class WorldZones
{
    public const float ForestFromX = 5f;

    public static string At(Vector3 position) => position.x >= ForestFromX ? "zone_forest" : "zone_village";
}
