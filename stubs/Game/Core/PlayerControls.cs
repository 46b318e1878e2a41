// Stand-in of the game's own assembly (not the real game): the player's own keys and bag window. In a world,
// W/A/S/D walk the player's body one step (1 m) per press (they face that way), R sits down to rest / gets up (EnergySystem), I opens
// and closes the bag window listing the bag's items as buttons; clicking one opens the game's item context menu
// (PlayerInventoryUIItemOpHandler.FillContextPressData into UIContextMenuWindow), its options drawn as buttons
// (a disabled one in brackets); its Drop puts the item at the player's feet. N turns build mode on and off
// (BuildController, with the balance's one build, a fence); Space in build mode builds it one step ahead of the
// player (WorldData.AddWgoData, with the build sound); X in build mode takes down what stands one step ahead (WorldData.
// RemoveWgoDataFromGameScene). StartingBag: the item definitions of the balance and what a new game's bag holds.
using System.Linq;
using LazyBearTechnology;
using UnityEngine;

public class PlayerControls : MonoBehaviour
{
    public const float StepMeters = 1f;
    private bool bagOpen;
    private UIContextMenuWindow contextMenu;
    private UIContextMenuWindowData contextData;
    private UIChestWindow chestWindow;
    private WgoData chestData;
    private readonly System.Collections.Generic.Dictionary<string, Wgo> views = new System.Collections.Generic.Dictionary<string, Wgo>();
    private readonly PlayerInventoryUIItemOpHandler itemOps = new PlayerInventoryUIItemOpHandler();

    private void Awake()
    {
        var go = new GameObject("UIContextMenuWindow");
        go.transform.SetParent(transform, false);
        contextMenu = go.AddComponent<UIContextMenuWindow>();
        contextMenu.Init();
        go.SetActive(false);
        var chest = new GameObject("UIChestWindow");
        chest.transform.SetParent(transform, false);
        chestWindow = chest.AddComponent<UIChestWindow>();
        chestWindow.Init();
        chest.SetActive(false);
        if (BuildController.Instance == null) BuildController.Instance = new BuildController();
        Builds.AddDefs(GameBalance.Me);
    }

    private void Update()
    {
        var player = MainGame.PlayerController;
        if (player == null || MainGame.Instance.gameState != MainGame.GameState.InGame || !LazyInput.IsInputActive()) return;
        if (Input.GetKeyDown(KeyCode.I))
        {
            bagOpen = !bagOpen;
            if (!bagOpen) contextMenu.Close();
        }
        if (Input.GetKeyDown(KeyCode.R))
        {
            var energy = player.PlayerData?.energySystem;
            if (energy != null && energy.IsResting) energy.StopResting();
            else energy?.StartResting();
        }
        if (Input.GetKeyDown(KeyCode.E))
        {
            if (chestWindow.IsShown) chestWindow.Close();
            else UseChest(player);
        }
        if (Input.GetKeyDown(KeyCode.F))
        {
            var drop = MainGame.WorldData?.GetGameSceneDataById(player.PlayerData.currentGameSceneId)?.droppedItems
                .Where(d => d?.Item != null && Vector3.Distance(d.Position, player.transform.position) <= 2f)
                .OrderBy(d => Vector3.Distance(d.Position, player.transform.position)).FirstOrDefault();
            if (drop != null && drop.IsResDrop) player.PlayerData.CollectResDrop(drop);
            else if (drop != null)
            {
                var view = new GameObject("Drop " + drop.Id).AddComponent<DropView>();
                view.Data = drop;
                player.PlayerData.CollectDrop(view);
                Destroy(view.gameObject);
            }
        }
        var build = BuildController.Instance;
        if (Input.GetKeyDown(KeyCode.N))
        {
            if (build.IsBuildModeActive) build.DisableBuildMode();
            else build.EnableBuildMode(new BuildData(Builds.Fence));
        }
        if (Input.GetKeyDown(KeyCode.Space) && build.IsBuildModeActive && build.CurrentBuild?.Definition != null
            && MainGame.WorldData != null && MainGame.WorldData.AddWgoData(build.CurrentBuild.Definition.wgoId, player.transform.position + new Vector3(0f, 0f, StepMeters),
                player.PlayerData.currentGameSceneId, "", out _, true))
            LazyAudio.PlayAndForget("build_place");
        if (Input.GetKeyDown(KeyCode.X) && build.IsBuildModeActive && MainGame.WorldData != null)
        {
            var ahead = player.transform.position + new Vector3(0f, 0f, StepMeters);
            var there = MainGame.WorldData.gameSceneDataList.Where(s => s?.wgoDataList != null).SelectMany(s => s.wgoDataList)
                .FirstOrDefault(w => w != null && Vector3.Distance(w.Position, ahead) < 0.5f);
            if (there != null) MainGame.WorldData.RemoveWgoDataFromGameScene(there, true);
        }
        var step = Vector3.zero;
        if (Input.GetKeyDown(KeyCode.W)) step.z += StepMeters;
        if (Input.GetKeyDown(KeyCode.S)) step.z -= StepMeters;
        if (Input.GetKeyDown(KeyCode.A)) step.x -= StepMeters;
        if (Input.GetKeyDown(KeyCode.D)) step.x += StepMeters;
        if ((step.x != 0f || step.z != 0f) && player.IsControlEnabledByType(TakenControlType.Movement))
        {
            player.SetPosition(player.transform.position + step);
            player.PlayerData.Direction = new Vector2(step.x, step.z).normalized;
        }
    }

    private void OnGUI()
    {
        if (MainGame.PlayerData == null) { bagOpen = false; return; }
        if (bagOpen) GUILayout.Window(73001, new Rect(10f, 10f, 200f, 300f), DrawBag, "Bag");
        if (chestWindow.IsShown && chestData != null) GUILayout.Window(73003, new Rect(430f, 220f, 200f, 200f), DrawChest, "Chest");
        if (contextMenu.IsShown && contextData != null) GUILayout.Window(73002, new Rect(220f, 10f, 200f, 200f), DrawMenu, "Item");
    }

    private void DrawBag(int id)
    {
        GUILayout.Label("money " + MainGame.PlayerData.GetResInt("money"));
        foreach (var item in MainGame.PlayerData.Inventory.Data.inventory.ToList())
        {
            if (item == null || item.IsEmpty) continue;
            if (GUILayout.Button(item.Count > 1 ? item.id + " x" + item.Count : item.id))
            {
                contextData = new UIContextMenuWindowData();
                itemOps.FillContextPressData(item, contextData);
                contextMenu.Open(contextData);
            }
        }
    }

    private void UseChest(PlayerController player)
    {
        var scene = MainGame.WorldData?.GetGameSceneDataById(player.PlayerData.currentGameSceneId);
        var near = scene?.wgoDataList.Where(w => w != null && w.id == StartingBag.Chest && Vector3.Distance(w.Position, player.transform.position) <= 3f)
            .OrderBy(w => Vector3.Distance(w.Position, player.transform.position)).FirstOrDefault();
        if (near == null) return;
        if (!views.TryGetValue(near.Id, out var view) || view == null)
        {
            view = new GameObject(near.id).AddComponent<Wgo>();
            view.Data = near;
            view.InteractionHandler = new ChestInteractionHandler { AssignedWgo = view };
            views[near.Id] = view;
        }
        chestData = near;
        view.InteractionHandler.Interact(player);
    }

    private void DrawChest(int id)
    {
        foreach (var item in chestData.Inventory.Data.inventory.ToList())
        {
            if (item == null || item.IsEmpty || !GUILayout.Button("take " + (item.Count > 1 ? item.id + " x" + item.Count : item.id))) continue;
            if (chestData.Inventory.RemoveItemFromInventoryByUID(item)) MainGame.PlayerData.inventory.AddItemToInventory(item);
        }
    }

    // The item menu's Drop: the item leaves the bag and lies at the player's feet, dropped by the player.
    public static void DropFromBag(Item item)
    {
        LazyUI.GetWindow<UIContextMenuWindow>()?.Close();
        var player = MainGame.PlayerController;
        var data = MainGame.PlayerData;
        if (player == null || data?.inventory == null || !data.inventory.RemoveItemFromInventoryByUID(item)) return;
        var drop = new DropData(item, player.transform.position, data.currentGameSceneId) { isDroppedFromPlayer = true };
        MainGame.WorldData?.GetGameSceneDataById(data.currentGameSceneId)?.AddDrop(drop);
    }

    private void DrawMenu(int id)
    {
        foreach (var option in contextData.Options.ToList())
        {
            if (!GUILayout.Button(option.IsEnabled ? option.Text : "(" + option.Text + ")") || !option.IsEnabled) continue;
            if (option.OnPress != null) option.OnPress();
            else contextMenu.Close();
        }
    }
}

public static class StartingBag
{
    public const string Chest = "chest";
    // A story item (the game's quest items), a motivator banner (its use starts the village's first motivator
    // buff), money in the purse and a pile of coins (a resource drop) nearby.
    public const string Letter = "keeper_letter", Banner = "motivator_banner", Motivation = "buff_motivator_1", Coins = "game_res_money";
    public const int Money = 10;

    internal static void FillWorld(WorldData world, string sceneId)
    {
        if (world == null || !world.AddWgoData(Chest, new Vector3(0f, 0f, 2f), sceneId, "", out var chest, true)) return;
        chest.Inventory.AddItemToInventory(new Item("apple", 3));
        world.GetGameSceneDataById(sceneId)?.AddDrop(new DropData(new Item(Coins, 5), new Vector3(-1f, 0f, -1f), sceneId));
    }

    private static readonly string[] Ids = { "apple", "stick" };

    internal static void AddDefs(GameBalance balance)
    {
        foreach (var id in Ids)
            if (!balance.data.ContainsKey(id)) balance.data[id] = new ItemDef { id = id, stackCount = 20 };
        if (!balance.data.ContainsKey(Letter)) balance.data[Letter] = new ItemDef { id = Letter, isQuestItem = true };
        if (!balance.data.ContainsKey(Coins)) balance.data[Coins] = new ItemDef { id = Coins, stackCount = 999 };
        if (!balance.data.ContainsKey(Banner)) balance.data[Banner] = new ItemDef { id = Banner, canBeUsed = true,
            useExpressions = { LazyExpressionBase.ParseExpression<LazyExpression>("AddPerk(\"" + Motivation + "\")") } };
        if (!balance.data.ContainsKey(Motivation)) balance.data[Motivation] = new PerkDef { id = Motivation, perkType = PerkType.Buff, duration = 300f };
    }

    internal static void Fill(PlayerData data)
    {
        data.inventory?.AddItemToInventory(new Item("apple", 1));
        data.inventory?.AddItemToInventory(new Item("stick", 5));
        WorldStory.FillBag(data);
        data.inventory?.AddItemToInventory(new Item(Letter, 1));
        data.inventory?.AddItemToInventory(new Item(Banner, 1));
        data.SetRes("money", Money);
    }
}

public static class Builds
{
    public static readonly BuildingDef Fence = new BuildingDef { id = "build_fence", wgoId = "fence" };

    internal static void AddDefs(GameBalance balance)
    {
        if (balance == null || balance.data.ContainsKey(Fence.id)) return;
        balance.data[Fence.id] = Fence;
        var wgo = new WGODef { id = Fence.wgoId };
        balance.data[wgo.id] = wgo;
        balance.buildableWgos[wgo.id] = wgo;
        balance.data[StartingBag.Chest] = new WGODef { id = StartingBag.Chest };
    }
}
