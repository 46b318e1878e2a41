// Stand-in of the game's own assembly (not the real game): more of the player's keys for the yard and the
// world's own life.
//   C  picks up the log (wood) or the meat lying beside the player and carries it over the head; C again drops it.
//   P  strokes with the pickaxe at what stands one step ahead: the player's animation takes the tool-use state,
//      whose work event (PlayerView) hits the object (PlayerHPActivity): one HP off; at none left it dies.
//   Y  repairs the house beside the player: the house's repair spot within 5 m is used through its view's handler
//      (CustomInteractionHandler), whose script (RepairHouses) takes the house up one stage (TownUtils.RepairHouse).
//   L  opens and closes the look-around panel: the day and time, the objects, houses and other characters within 6 m,
//      with what can be seen of them (place, turn, HP, repair stage, belt links, orders for it, which way a character
//      faces and what it carries), the sounds last heard (each of the last twelve once), and the music playing.
//   In build mode, for what stands one step ahead: P upgrades it (a fence to a stone fence, WorldData.
//   ReplaceWgoData), Y turns it (its part's state), C lifts it (BuildMoveHelper.TryLift) and C again sets it down
//   one step ahead of the player (BuildMoveHelper.TryPlace); 5 lays a conveyor belt piece one step ahead
//   (ConveyorBuildPointer; the look panel shows a piece's belt links and what it carries), F6 a conveyor chest (the look panel shows its slots).
//   F7 beside a conveyor chest (within 2 m) chooses the first item of the bag for its first empty slot (WorldBelts.ChooseSlot).
//   F11 rings the village bell within 5 m, through its view's handler (CustomInteractionHandler): its script
//      (AddWorldPar) counts the rings in the world's own values (WorldData.worldGameRes, bell_rings).
//   F12 sends the bag's first item to the field (WorldYard.SendToField).
// The world's scheduled systems (the NPC life simulator, the zombie system, the delayed spawns and the conveyors) run
// every frame in a world (the look panel shows how long each has run); the first brings the merchant, within 6 m of
// the player, over to stand 2 m west of them. WorldYard: a new game's log, rock, house (with its repair spot), village
// bell and field.
using System.Collections.Generic;
using System.Linq;
using LazyBearTechnology;
using UnityEngine;

public class WorldEditControls : MonoBehaviour
{
    public const float LookMeters = 6f, SwingSeconds = 0.4f;
    private bool lookOpen;
    private float swingEnds = -1f;
    private readonly ScheduledUpdate worldSystems = new ScheduledUpdate();
    private ConveyorBuildPointer beltPointer;

    private void Awake()
    {
        worldSystems.customUpdatables.Add(new NPCLifeSimulator());
        worldSystems.customUpdatables.Add(new ZombieSystem());
        worldSystems.customUpdatables.Add(new WgoDelayedSpawnSystem());
        worldSystems.customUpdatables.Add(MainGame.Instance.conveyorSystem);
        WorldYard.AddDefs(GameBalance.Me);
        WorldBelts.AddDefs(GameBalance.Me);
        beltPointer = new GameObject("ConveyorBuildPointer").AddComponent<ConveyorBuildPointer>();
        beltPointer.transform.SetParent(transform, false);
    }

    private void Update()
    {
        var player = MainGame.PlayerController;
        if (player == null || MainGame.Instance.gameState != MainGame.GameState.InGame) return;
        if (!MainGame.IsGamePaused) worldSystems.CallUpdate(Time.deltaTime, true);
        var animation = player.View?.PlayerAnimation;
        if (swingEnds >= 0f && Time.time >= swingEnds)
        {
            swingEnds = -1f;
            animation?.SetState(AnimationState.Idle);
        }
        if (!LazyInput.IsInputActive()) return;
        var data = player.PlayerData;
        var here = player.transform.position;
        var ahead = Ahead(here);
        if (Input.GetKeyDown(KeyCode.L)) lookOpen = !lookOpen;
        if (Input.GetKeyDown(KeyCode.F11) && UseNear(player, here, WorldYard.Bell)) LazyAudio.PlayAndForget("bell_ring");
        if (Input.GetKeyDown(KeyCode.F12)) WorldYard.SendToField(data);
        var build = BuildController.Instance;
        if (build != null && build.IsBuildModeActive)
        {
            if (MainGame.WorldData != null) BuildModeKeys(here, ahead);
            if (Input.GetKeyDown(KeyCode.Alpha5) && MainGame.WorldData != null)
            {
                beltPointer.PointAt(new BuildData(WorldBelts.BuildBelt), here + new Vector3(0f, 0f, PlayerControls.StepMeters));
                beltPointer.TryDoBuildAction();
            }
            if (Input.GetKeyDown(KeyCode.F6) && MainGame.WorldData != null)
            {
                beltPointer.PointAt(new BuildData(WorldBelts.BuildChest), here + new Vector3(0f, 0f, PlayerControls.StepMeters));
                beltPointer.TryDoBuildAction();
            }
            return;
        }
        if (Input.GetKeyDown(KeyCode.C)) Carry(data, here);
        if (Input.GetKeyDown(KeyCode.F7)) WorldBelts.ChooseSlot(data, here);
        if (Input.GetKeyDown(KeyCode.P) && animation != null && swingEnds < 0f)
        {
            if (player.PlayerWorkComponent != null) player.PlayerWorkComponent.Activity = new PlayerHPActivity { WgoData = ahead };
            animation.SetState(AnimationState.ToolUse);
            swingEnds = Time.time + SwingSeconds;
        }
        if (Input.GetKeyDown(KeyCode.Y)) UseNear(player, here, WorldYard.HouseRepair);
    }

    // Uses the object of that id within 5 m through its view's handler; false when there is none.
    private static bool UseNear(PlayerController player, Vector3 here, string id)
    {
        var near = FightWorld.Nearest(here, 5f, w => w.id == id);
        if (near == null) return false;
        FightWorld.View(near)?.InteractionHandler?.Interact(player);
        return true;
    }

    private static void BuildModeKeys(Vector3 here, WgoData ahead)
    {
        if (Input.GetKeyDown(KeyCode.P) && ahead != null && ahead.id == Builds.Fence.wgoId)
            MainGame.WorldData.ReplaceWgoData(ahead, WorldYard.StoneFence);
        if (Input.GetKeyDown(KeyCode.Y) && ahead?.MainWgoPartData != null)
        {
            var part = ahead.MainWgoPartData;
            ahead.ApplyWgoPartState(string.IsNullOrEmpty(part.variationId) ? "default" : part.variationId, (part.rotationIndex + 1) % 4);
        }
        if (Input.GetKeyDown(KeyCode.C))
        {
            if (BuildMoveHelper.HasActiveMove) BuildMoveHelper.TryPlace(here + new Vector3(0f, 0f, PlayerControls.StepMeters), false);
            else if (ahead != null)
            {
                var view = GameScene.GetWgoViewGlobal(ahead.UniqueId) ?? new GameObject(ahead.id).AddComponent<Wgo>();
                view.Data = ahead;
                BuildMoveHelper.TryLift(view);
            }
        }
    }

    private static string SystemTime(ICustomUpdatable system) => system switch
    {
        NPCLifeSimulator npcs => "npcs " + Meters(npcs.simulatedTime),
        ZombieSystem zombies => "zombies " + Meters(zombies.time),
        WgoDelayedSpawnSystem spawns => "spawns " + Meters(spawns.time),
        ConveyorSystem conveyors => "conveyors " + Meters(conveyors.time),
        _ => system.GetType().Name
    } + " s";

    // What stands one step ahead of the player.
    private static WgoData Ahead(Vector3 here)
    {
        var spot = here + new Vector3(0f, 0f, PlayerControls.StepMeters);
        return MainGame.WorldData?.gameSceneDataList.Where(s => s?.wgoDataList != null).SelectMany(s => s.wgoDataList)
            .FirstOrDefault(w => w != null && Vector3.Distance(w.Position, spot) < 0.75f);
    }

    private static void Carry(PlayerData data, Vector3 here)
    {
        if (data == null) return;
        if (data.HasOverheadItem) { data.DropOverheadItem(data.OverheadItems[0]); return; }
        var scene = MainGame.WorldData?.GetGameSceneDataById(data.currentGameSceneId);
        var log = scene?.droppedItems.Where(d => d?.Item != null && (d.Item.id == WorldYard.Wood || d.Item.id == WorldTown.Meat) && Vector3.Distance(d.Position, here) <= 2f)
            .OrderBy(d => Vector3.Distance(d.Position, here)).FirstOrDefault();
        if (log == null) return;
        scene.RemoveDrop(log);
        data.AddOverheadItem(log.Item);
    }

    private void OnGUI()
    {
        if (MainGame.PlayerController == null) { lookOpen = false; return; }
        if (lookOpen) GUILayout.Window(73201, new Rect(10f, 320f, 260f, 220f), DrawLook, "Around you");
    }

    private static string At(Vector3 p) => "(" + Meters(p.x) + ", " + Meters(p.z) + ")";

    private static string Facing(Vector2 direction) => direction.ConvertFromVector2() switch
    {
        Direction.Up => "north", Direction.Down => "south", Direction.Left => "west", Direction.Right => "east", _ => "nowhere"
    };

    private static string Meters(float v)
    {
        var tenths = System.Math.Round(v, 1);
        return (tenths == 0 ? 0 : tenths).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void DrawLook(int id)
    {
        var player = MainGame.PlayerController;
        var here = player.transform.position;
        var world = MainGame.WorldData;
        var clock = EnvironmentEngine.Instance;
        if (clock.Data != null) GUILayout.Label("Day " + clock.Data.Day + ", " + System.TimeSpan.FromDays(clock.timeOfDay).ToString(@"hh\:mm"));
        foreach (var data in world?.gameSceneDataList.Where(s => s?.wgoDataList != null).SelectMany(s => s.wgoDataList)
                     .Where(w => w != null && Vector3.Distance(w.Position, here) <= LookMeters).ToList() ?? new List<WgoData>())
        {
            var line = data.id + " at " + At(data.Position);
            if (data.MainWgoPartData != null && data.MainWgoPartData.rotationIndex != 0) line += ", turned " + data.MainWgoPartData.rotationIndex;
            if (data.id == WorldYard.Bell) line += ", rung " + world.worldGameRes.GetInt(WorldYard.BellRings);
            if (data.HpComponent != null) line += ", HP " + data.HpComponent.Hp + "/" + data.HpComponent.MaxHpValue;
            if (data.isDead) line += ", dead";
            if (data is ConveyorWgoData piece && piece.ConveyorComponent != null) line += ", belt links " + piece.ConveyorComponent.connectorsData.Count
                + (piece.ConveyorComponent.InItem != null ? ", carries " + piece.ConveyorComponent.InItem.itemId : "");
            if (data is ConveyorWgoData { ConveyorComponent: ConveyorChestComponent chest })
                line += ", slots: " + string.Join(", ", chest.SlotsData.Select(s => s.slotPosDirection + " " + (s.slotItemId ?? "-")));
            var orders = data.WorldZoneData?.FindOrdersByTarget(data.UniqueId, null) ?? new List<OrderBase>();
            if (orders.Count > 0) line += ", orders: " + string.Join(", ", orders.Select(o => o.GetType().Name + (o.Item == null || o.Item.IsEmpty ? "" : " " + o.Item.id + " x" + o.Item.Count)));
            GUILayout.Label(line);
        }
        foreach (var house in world?.wsoDataList.Where(w => w != null && Vector3.Distance(w.Position, here) <= LookMeters).ToList() ?? new List<WsoData>())
            GUILayout.Label(house.id + " at " + At(house.Position) + ", repair stage " + house.repairStage);
        foreach (var other in FindObjectsOfType<PlayerController>().Where(c => c != player && Vector3.Distance(c.transform.position, here) <= LookMeters))
            GUILayout.Label("someone at " + At(other.transform.position) + ", facing " + Facing(other.View.PlayerAnimation.GetDirection()) +
                            (other.overheadItems.Count > 0 ? ", carrying " + string.Join(", ", other.overheadItems.Select(i => i.id)) : ""));
        var heard = LazyAudio.played.Skip(Mathf.Max(0, LazyAudio.played.Count - 12)).Distinct().ToList();
        if (heard.Count > 0) GUILayout.Label("Heard: " + string.Join(", ", heard));
        GUILayout.Label("World systems have run: " + string.Join(", ", worldSystems.customUpdatables.Select(SystemTime)));
        if (LazyAudio.playingPlaylists.Count > 0) GUILayout.Label("Music: " + string.Join(", ", LazyAudio.playingPlaylists));
    }
}

// The NPC life simulator's step: the merchant, when in the player's scene within 6 m of the player, walks (2 m a
// second) over to stand 2 m west of them.
public static class NpcLife
{
    public const float Near = 6f, Speed = 2f;

    internal static void Step(float deltaTime)
    {
        var player = MainGame.PlayerController;
        var scene = MainGame.WorldData?.GetGameSceneDataById(player?.PlayerData?.currentGameSceneId);
        if (scene == null) return;
        var here = player.transform.position;
        foreach (var npc in scene.wgoDataList.Where(w => w?.id == WorldTown.Merchant).ToList())
        {
            var way = here + new Vector3(-2f, 0f, 0f) - npc.Position;
            if (Vector3.Distance(npc.Position, here) > Near || way.sqrMagnitude < 0.0001f) continue;
            float step = Mathf.Min(way.magnitude, Speed * deltaTime);
            npc.MovableDirection = new Vector2(way.x, way.z).normalized;
            npc.Position += way.normalized * step;
        }
    }
}

// A new game's yard: a log to carry, a rock to break, a town house to repair (its repair spot's custom action runs
// RepairHouses) and the village bell (its custom action runs AddWorldPar); the field 45 m south of the start, a scene
// of its own that no one has loaded; and the stone fence a fence upgrades to.
public static class WorldYard
{
    public const string Wood = "wood", Rock = "rock", House = "house", StoneFence = "fence_stone", BellRings = "bell_rings";
    public const string HouseRepair = "house_repair", Bell = "village_bell", Field = "field";
    public static readonly Vector3 FieldSpot = new Vector3(0f, 0f, -45f);

    internal static void AddDefs(GameBalance balance)
    {
        if (balance == null || balance.data.ContainsKey(StoneFence)) return;
        balance.data[Wood] = new ItemDef { id = Wood, stackCount = 1 };
        balance.data[Rock] = new WGODef { id = Rock };
        balance.data[House] = new WSODef { id = House };
        balance.data[HouseRepair] = new WGODef { id = HouseRepair, customInteraction = Action("RepairHouses(\"" + House + "\")") };
        balance.data[Bell] = new WGODef { id = Bell, customInteraction = Action("AddWorldPar(\"" + BellRings + "\", 1)") };
        var stone = new WGODef { id = StoneFence };
        balance.data[StoneFence] = stone;
        balance.buildableWgos[StoneFence] = stone;
    }

    internal static void FillWorld(WorldData world, string sceneId)
    {
        var scene = world?.GetGameSceneDataById(sceneId);
        if (scene == null) return;
        scene.AddDrop(new DropData(new Item(Wood, 1), new Vector3(1f, 0f, -3f), sceneId));
        if (world.AddWgoData(Rock, new Vector3(3f, 0f, 1f), sceneId, "", out var rock, true)) rock.HpComponent = new HPComponent(3);
        world.AddWsoData(new WsoData(new WSODef { id = House }, new SGuid(), new Vector3(-3f, 0f, -3f), sceneId));
        world.AddWgoData(HouseRepair, new Vector3(-3f, 0f, -3f), sceneId, "", out _, true);
        world.AddWgoData(Bell, new Vector3(-1f, 0f, 3f), sceneId, "", out _, true);
        world.gameSceneDataList.Add(new GameSceneData { id = Field });
    }

    // The bag's first item is dropped at the field's spot (DropSystem.DropItem); the field isn't loaded, so its scene
    // holds the drop in its queue.
    internal static void SendToField(PlayerData player)
    {
        var item = player?.inventory?.Data?.inventory.FirstOrDefault(i => i != null && !i.IsEmpty);
        if (item != null && player.inventory.RemoveItemFromInventoryByUID(item))
            MainGame.Instance.dropSystem.DropItem(item, Field, FieldSpot);
    }

    private static CustomInteraction Action(string script) =>
        new CustomInteraction { execution = { LazyExpressionBase.ParseExpression<LazyExpression>(script) } };
}

// The world's weather states, in the order the weather system rolls them (a new one each morning).
public static class WorldWeather
{
    public const string First = "clear";
    public static readonly string[] States = { First, "rain", "fog" };
}
