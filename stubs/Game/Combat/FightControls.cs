// Stand-in of the game's own assembly (not the real game): the player's keys for fights, zombies and the church.
// In a world:
//   H  swings the sword (sword_0, SwordDamage) at the nearest object with hit points within 2 m
//      (AttackComponent.HandleHit).
//   K  shoots an arrow ahead (north): an ArrowProjectile from the pool, launched with the "arrow" settings; it flies
//      and hits the first object with hit points in its way (Combat/Projectiles.cs).
//   U  uses what is within 2.5 m: the battle camp, a flag, a zombie, the pond (World/Pond.cs) or the order crate
//      (Core/WorldControls.cs) is used through its view's handler (the camp's script starts its fight, level fight_camp, which
//      stays on its "Fight won" window until Close;
//      the flag is taken up, the zombie picked up, what the player carries put on the crate); the grave opens the
//      grave window (Exhume); the resurrection table opens the
//      resurrection window (Resurrect); the autopsy table opens the autopsy window (World/Autopsy.cs); the pulpit
//      opens the prayer window (Hold a sermon; it lasts SermonSeconds, then its collection goes into the church's
//      box); the panic reduction machine opens its window: the days it has left and, per item in the bag,
//      "load <item>" (UIPanicReductionMachineWindowData.OnResourcePicked), on the day of gluttony.
//   Z  opens and closes the worker window of the zombie within 2.5 m (Rename gives it a new name; Work at the workbench
//      makes it the workbench's worker).
//   1  in build mode builds a barracks one step ahead, for the military base (MilitaryBaseBuildPointer).
// While an enemy is within 5 m, the Fight window lists it with its hit points and pose. Enemies, the camp, flags,
// zombies, the pond and the order crate within 12 m have views (FightWorld.View).
// FightWorld: the balance's weapons, armor, bodies, flag, barracks and sermon, the fight level (its start point at the
// battle camp), and a new game's battle camp with its enemy and a flag, a worker zombie, a grave, a resurrection table
// with a body, the pulpit and the church's box (south of the start), its empty military base, and the panic reduction
// machine (north-east of the start, eating apples on the first day).
using System.Collections.Generic;
using System.Linq;
using LazyBearTechnology;
using UnityEngine;

public class FightControls : MonoBehaviour
{
    public const float UseRange = 2.5f, SermonSeconds = 2f;
    private UIGraveWindow grave;
    private UIResurrectionWindow resurrection;
    private UIGraveWindowData graveData;
    private UIResurrectionWindowData resurrectionData;
    private UIPrayWindowData prayer;
    private UIZombieWorkerWindow zombieWindow;
    private UIPanicReductionMachineWindow machine;
    private UIPanicReductionMachineWindowData machineData;
    private ZombieWgoData zombie;
    private MilitaryBaseBuildPointer pointer;
    private bool prayerOpen;
    private float sermonEnds;

    private void Awake()
    {
        FightWorld.AddDefs(GameBalance.Me);
        grave = Child<UIGraveWindow>();
        grave.Init();
        grave.gameObject.SetActive(false);
        resurrection = Child<UIResurrectionWindow>();
        resurrection.Init();
        resurrection.gameObject.SetActive(false);
        zombieWindow = Child<UIZombieWorkerWindow>();
        zombieWindow.Init();
        zombieWindow.gameObject.SetActive(false);
        machine = Child<UIPanicReductionMachineWindow>();
        machine.Init();
        machine.gameObject.SetActive(false);
        pointer = Child<MilitaryBaseBuildPointer>();
        // The fight's end windows and its capture banners.
        EndWindow<FightWinWindow>("Fight won");
        EndWindow<FightLoseWindow>("Fight lost");
        var overlay = Child<UIFightingOverlay>();
        overlay.Init();
        overlay.gameObject.SetActive(false);
        if (LazySingleton<FightingGameController>.Instance == null)
            new GameObject("FightingGameController").AddComponent<FightingGameController>().transform.SetParent(transform, false);
        FightWorld.AddLevel(transform);
    }

    // An end window: its title and a Close button that closes it.
    private void EndWindow<T>(string title) where T : LazyWindow<FightEndWindowData>
    {
        var window = Child<T>();
        StandInUI.Text("Title", window.transform, title);
        StandInUI.Set(window, "closeButton", StandInUI.Button("CloseButton", window.transform, "Close"));
        window.Init();
        window.gameObject.SetActive(false);
    }

    private T Child<T>() where T : MonoBehaviour
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.SetParent(transform, false);
        return go.AddComponent<T>();
    }

    private void Update()
    {
        if (prayer != null && prayer.IsPraying && Time.time >= sermonEnds) prayer.FinishSermon();
        var player = MainGame.PlayerController;
        if (player == null || MainGame.Instance.gameState != MainGame.GameState.InGame || !LazyInput.IsInputActive()) return;
        foreach (var near in FightWorld.Near(player.transform.position, 12f, FightWorld.HasView)) FightWorld.View(near);
        if (Input.GetKeyDown(KeyCode.H)) Swing(player);
        if (Input.GetKeyDown(KeyCode.K)) Shoot(player);
        if (Input.GetKeyDown(KeyCode.U)) Use(player);
        if (Input.GetKeyDown(KeyCode.Z))
        {
            zombie = FightWorld.Nearest(player.transform.position, UseRange, w => w is ZombieWgoData) as ZombieWgoData;
            if (zombieWindow.IsShown || zombie == null) zombieWindow.Close();
            else zombieWindow.Open(new UIZombieWorkerWindowData(zombie));
        }
        if (Input.GetKeyDown(KeyCode.Alpha1) && BuildController.Instance?.IsBuildModeActive == true)
        {
            pointer.PointAt(new BuildData(GameBalance.Me.GetDataOrNull<BuildingDef>(FightWorld.BuildBarracks)), player.transform.position + Vector3.forward);
            pointer.TryDoBuildAction();
        }
    }

    private static void Swing(PlayerController player)
    {
        var target = FightWorld.Nearest(player.transform.position, 2f, w => w.HpComponent != null && w.HpComponent.Hp > 0);
        var view = target != null ? FightWorld.View(target) : null;
        if (view == null) return;
        var from = player.transform.position;
        player.AttackComponent.HandleHit(view, new AttackContext(player.PhysicalBody, LazyConsts.Fighting.TeamType.Player,
            GameBalance.Me.GetDataOrNull<ItemDef>(FightWorld.Sword), null, from, (target.Position - from).normalized, target.Position, FightWorld.SwordDamage));
    }

    private static void Shoot(PlayerController player)
    {
        var from = player.transform.position + Vector3.up;
        var arrow = ProjectilePool.GetOrCreate<ArrowProjectile>();
        arrow.Activate(new AttackContext(player.PhysicalBody, LazyConsts.Fighting.TeamType.Player, GameBalance.Me.GetDataOrNull<ItemDef>(FightWorld.Bow),
            null, from, Vector3.forward, default, FightWorld.ArrowDamage));
        arrow.Launch(FightWorld.ArrowStats, from, Vector3.forward);
    }

    private void Use(PlayerController player)
    {
        var near = FightWorld.Nearest(player.transform.position, UseRange, w => FightWorld.Places.Contains(w.id) || FightWorld.HasView(w) && !FightWorld.IsEnemy(w));
        if (near == null) return;
        if (FightWorld.HasView(near))
            FightWorld.View(near)?.InteractionHandler?.Interact(player);
        else if (near.id == FightWorld.Grave)
            grave.Open(graveData = new UIGraveWindowData(FightWorld.View(near)));
        else if (near.id == FightWorld.Table)
            resurrection.Open(resurrectionData = new UIResurrectionWindowData(near) { ZombieName = "Grim", ZombieNameRandomed = true });
        else if (near.id == AutopsyRoom.Table)
            AutopsyRoom.Open(near);
        else if (near.id == FightWorld.Machine)
            machine.Open(machineData = new UIPanicReductionMachineWindowData(near, null));
        else if (near.id == FightWorld.Pulpit)
        {
            prayerOpen = true;
            prayer = new UIPrayWindowData { WgoData = near, CollectionBox = FightWorld.Nearest(near.Position, 5f, w => w.id == FightWorld.Box) };
        }
    }

    private void OnGUI()
    {
        var player = MainGame.PlayerController;
        if (player == null) { prayerOpen = false; return; }
        if (FightWorld.EnemiesNear(player.transform.position).Any()) GUILayout.Window(73301, new Rect(10f, 520f, 220f, 100f), DrawFight, "Fight");
        if (grave.IsShown && graveData != null) GUILayout.Window(73302, new Rect(230f, 520f, 200f, 80f), _ =>
        {
            if (GUILayout.Button("Exhume")) graveData.ExhumeBody();
            if (GUILayout.Button("Close")) grave.Close();
        }, "Grave");
        if (resurrection.IsShown && resurrectionData != null) GUILayout.Window(73303, new Rect(230f, 520f, 200f, 80f), _ =>
        {
            GUILayout.Label("Body: " + (resurrectionData.IsEmpty ? "none" : resurrectionData.Wgo.Inventory.GetItemByGroupId("body").id));
            if (GUILayout.Button("Resurrect")) { resurrectionData.PrepareResurrection(); resurrection.Close(); }
        }, "Resurrection");
        if (zombieWindow.IsShown && zombie != null) GUILayout.Window(73305, new Rect(230f, 520f, 200f, 80f), _ =>
        {
            GUILayout.Label("Name: " + zombie.Name);
            if (GUILayout.Button("Rename")) zombie.SetName(zombie.Name + " the Second", false);
            if (GUILayout.Button("Work at the workbench")) MainGame.WorldData.GetWgoData(WorldWorkshop.Workbench)?.TrySetWorker(zombie, null);
        }, "Zombie");
        if (machine.IsShown && machineData != null) GUILayout.Window(73306, new Rect(230f, 520f, 200f, 80f), _ =>
        {
            GUILayout.Label("Days left: " + MainGame.PlayerData.GetResInt("pr_machine_left_active_days"));
            foreach (var item in MainGame.PlayerData.inventory.Data.inventory.Where(i => i != null && !i.IsEmpty).ToList())
                if (GUILayout.Button("load " + item.id))
                {
                    var cell = new GameObject("UIItemCell").AddComponent<UIItemCell>();
                    cell.DisplayingItem = item;
                    machineData.OnResourcePicked(cell, item.Count);
                    Destroy(cell.gameObject);
                }
            if (GUILayout.Button("Close")) machine.Close();
        }, "Panic reduction machine");
        if (prayerOpen && prayer != null) GUILayout.Window(73304, new Rect(230f, 520f, 200f, 80f), _ =>
        {
            if (prayer.IsPraying) GUILayout.Label("Preaching " + prayer.ChosenSermon?.id);
            else if (GUILayout.Button("Hold " + FightWorld.Sermon))
            {
                prayer.ChosenSermon = GameBalance.Me.GetDataOrNull<SermonDef>(FightWorld.Sermon);
                sermonEnds = Time.time + SermonSeconds;
                prayer.BeginSermon();
            }
            if (GUILayout.Button("Close")) prayerOpen = false;
        }, "Pulpit");
    }

    private static void DrawFight(int id)
    {
        foreach (var enemy in FightWorld.EnemiesNear(MainGame.PlayerController.transform.position))
        {
            var pose = GameScene.GetWgoViewGlobal(enemy.UniqueId)?.MainWgoPart?.AnimationComponent?.GetState() ?? AnimationState.None;
            GUILayout.Label(enemy.id + ": HP " + enemy.HpComponent.Hp + "/" + enemy.HpComponent.MaxHpValue + ", " + pose);
        }
    }
}

public static class FightWorld
{
    public const string Camp = "battle_camp", Enemy = "enemy_skeleton", Level = "fight_camp", Grave = "grave_old",
        Table = "resurrection_table", Pulpit = "church_pulpit", Box = "sermon_box", Sermon = "sermon_basic",
        Sword = "sword_0", Armor = "armor_0", Bow = "bow_0", Corpse = "body_corpse", Flag = "fight_flag", Barracks = "barracks",
        BuildBarracks = "build_barracks", ZombieBody = "body_zombie", Machine = "pr_machine_1", CampScript = "battle_camp_" + Level,
        LevelStart = "fight_camp_start";
    public const int SwordDamage = 25, ArrowDamage = 15, EnemyDamage = 40, EnemyHp = 100;
    public static readonly string[] Places = { Grave, Table, Pulpit, Machine, AutopsyRoom.Table };
    public static ProjectileStats ArrowStats;

    public static bool IsEnemy(WgoData data) => data?.id != null && data.id.StartsWith("enemy_");

    // The objects whose views this stand-in makes: enemies, the camp, flags, zombies, the pond and the order crate.
    public static bool HasView(WgoData data) => IsEnemy(data) || data is ZombieWgoData || data?.id == Camp || data?.id == Flag || data?.id == Pond.Id
        || data?.id == WorldTown.Crate;

    public static IEnumerable<WgoData> EnemiesNear(Vector3 position) => Near(position, 5f, w => IsEnemy(w) && w.HpComponent != null);

    public static List<WgoData> Near(Vector3 position, float range, System.Func<WgoData, bool> which) =>
        Scene()?.wgoDataList.Where(w => w != null && which(w) && Vector3.Distance(w.Position, position) <= range).ToList() ?? new List<WgoData>();

    public static WgoData Nearest(Vector3 position, float range, System.Func<WgoData, bool> which) =>
        Scene()?.wgoDataList.Where(w => w != null && which(w) && Vector3.Distance(w.Position, position) <= range)
            .OrderBy(w => Vector3.Distance(w.Position, position)).FirstOrDefault();

    private static GameSceneData Scene() => MainGame.WorldData?.GetGameSceneDataById(MainGame.PlayerData?.currentGameSceneId);

    // The object's view in its loaded scene, made the first time it is needed (drawn by its main part's sprite; an
    // enemy's view fights).
    public static Wgo View(WgoData data)
    {
        var view = GameScene.GetWgoViewGlobal(data?.UniqueId);
        if (view != null || data == null) return view;
        var scene = GameScene.loaded.Find(s => s != null && s.Id == data.WorldId);
        if (scene == null) return null;
        var go = new GameObject(data.id);
        go.transform.SetParent(scene.transform, false);
        go.transform.position = data.Position;
        view = go.AddComponent<Wgo>();
        view.Data = data;
        var part = new GameObject("MainPart");
        part.transform.SetParent(go.transform, false);
        view.MainWgoPart = part.AddComponent<WgoPart>();
        view.MainWgoPart.Wgo = view;
        view.MainWgoPart.AnimationComponent = part.AddComponent<AnimationComponent>();
        part.AddComponent<SpriteRenderer>().sprite = new Sprite();
        if (IsEnemy(data))
        {
            view.TeamType = LazyConsts.Fighting.TeamType.Enemy;
            go.AddComponent<FightingAgent>().Wgo = view;
        }
        if (data is ZombieWgoData) view.InteractionHandler = new ZombieInteractionHandler().Init(view);
        else if (data.id == Flag) view.InteractionHandler = new FlagInteractionHandler { AssignedWgo = view };
        else if (data.id == Pond.Id) Pond.MakeView(view);
        else if (data.id == Camp) view.InteractionHandler = new ScriptInteractionHandler { AssignedWgo = view };
        else if (data.id == WorldTown.Crate) view.InteractionHandler = new TownPaletteInteractionHandler { AssignedWgo = view };
        else if (data.Definition?.customInteraction != null) view.InteractionHandler = new CustomInteractionHandler { AssignedWgo = view };
        scene.wgoViews[data.UniqueId] = view;
        return view;
    }

    internal static void AddDefs(GameBalance balance)
    {
        if (balance == null || balance.data.ContainsKey(Sword)) return;
        balance.data[Sword] = new ItemDef { id = Sword, type = ItemType.Sword, isWeapon = true };
        balance.data[Bow] = new ItemDef { id = Bow, type = ItemType.Bow, isWeapon = true };
        balance.data[Armor] = new ItemDef { id = Armor, type = ItemType.Armor };
        balance.data[Corpse] = new ItemDef { id = Corpse, itemGroupIds = { "body" } };
        balance.data[ZombieBody] = new ItemDef { id = ZombieBody, itemGroupIds = { "body", "zombie" }, isLinkedToWgo = true };
        balance.data[BuildBarracks] = new BuildingDef { id = BuildBarracks, wgoId = Barracks };
        balance.data["exhume_certificate"] = new ItemDef { id = "exhume_certificate" };
        balance.data[Sermon] = new SermonDef { id = Sermon };
        balance.data[Level] = new FightDef { id = Level };
        balance.data[Camp] = new WGODef { id = Camp, attachedScript = CampScript };
        balance.data[Grave] = new WGODef { id = Grave, interactionType = WGODef.InteractionType.Grave };
        foreach (var id in new[] { Enemy, Table, Pulpit, Box, Flag, Barracks, "grave_exhume", "zombie" })
            balance.data[id] = new WGODef { id = id };
        balance.data[Machine] = new WGODef { id = Machine, interactionType = WGODef.InteractionType.PanicReductionMachine };
        var apples = new PrMachineDef { id = "pr_machine_load_apple", interactionType = PrMachineDef.PrMachineInteractionType.Load, itemId = "apple", dayIncreasePerItem = 2 };
        balance.data[apples.id] = apples;
        balance.prMachineDefs.Add(apples);
        balance.data["day_gluttony"] = new ConstDef { id = "day_gluttony", IntValue = 1 };
        Pond.AddDefs(balance);
        AutopsyRoom.AddDefs(balance);
        ArrowStats = ScriptableObject.CreateInstance<ProjectileStats>();
        ArrowStats.name = "arrow";
    }

    // The battle camp's fight level: its arena holds the enemy.
    internal static void AddLevel(Transform parent)
    {
        var go = new GameObject(Level);
        go.SetActive(false);
        go.transform.SetParent(parent, false);
        var level = go.AddComponent<FightingLevel>();
        level.id = Level;
        level.WorldId = "main";
        level.LevelGdPointId = LevelStart;
        level.LevelBounds = new Bounds(new Vector3(0f, 0f, -9f), new Vector3(10f, 4f, 10f));
        MainGame.fightingLevels[Level] = level;
    }

    internal static void FillWorld(GameSave save, string sceneId)
    {
        var world = save?.worldData;
        if (world == null) return;
        save.zombieSystemData ??= new ZombieSystemData();
        save.militaryBaseData ??= new MilitaryBaseData();
        world.GetGameSceneDataById(sceneId)?.AddFightingLevelData(Level);
        world.AddWgoData(Camp, new Vector3(0f, 0f, -2f), sceneId, "", out _, true);
        world.gdPointsData.points.Add(new GDPointData { Id = LevelStart, GameSceneDataId = sceneId, Position = new Vector3(0f, 0f, -2f) });
        if (world.AddWgoData(Enemy, new Vector3(0f, 0f, -9f), sceneId, "", out var enemy, true)) enemy.HpComponent = new HPComponent(EnemyHp);
        if (world.AddWgoData(Grave, new Vector3(4f, 0f, -4f), sceneId, "", out var grave, true)) grave.Inventory.AddItemToInventory(new Item(Corpse, 1));
        if (world.AddWgoData(Table, new Vector3(-4f, 0f, -8f), sceneId, "", out var table, true)) table.Inventory.AddItemToInventory(new Item(Corpse, 1));
        world.AddWgoData(Flag, new Vector3(4f, 0f, -9f), sceneId, "", out _, true);
        var body = new Item(ZombieBody, 1);
        var zombie = new ZombieWgoData("zombie", new Vector3(-4f, 0f, -4f), sceneId) { uniqueId = body.UniqueId };
        zombie.SetZombieItem(body);
        zombie.SetName("Bob", false);
        world.AddWgoData(zombie);
        save.zombieSystemData.zombieOnSceneWgoIds.Add(zombie.UniqueId);
        world.AddWgoData(Pulpit, new Vector3(-8f, 0f, -4f), sceneId, "", out _, true);
        world.AddWgoData(Box, new Vector3(-9f, 0f, -4f), sceneId, "", out _, true);
        Pond.FillWorld(world, sceneId);
        AutopsyRoom.FillWorld(world, sceneId);
        world.AddWgoData(Machine, new Vector3(2f, 0f, 3f), sceneId, "", out _, true);
    }
}
