// Stand-in of the game's own assembly (not the real game): a new game's story and the scripts that run it.
// Player keys (in a world, as in WorldControls):
//   G  beside an NPC with a talk script (within 3 m) talks to him through his ScriptInteractionHandler, which fires
//      his "interaction" event: the bishop's talk (BishopTalk) runs — his line (Bubble.Talk), then his answer menu
//      (Bubble.ShowMultiAnswer, answers as buttons). "Bless me, father." gets a bat from him (Flow_AddItem); "Read the
//      burial rite." plays a scene (cutscene control taken, cinematic bars, its music, a text screen, about five seconds).
//   T  opens and closes the talent tree with the tech tree: each level of the balance's talents not studied yet as a
//      button "Study <level>" (TalentSystemData.PurchaseLevel with the talent's points).
// Bag items that can be used show "Use" in the item menu (PlayerData.UseItem runs the item's use scripts, and the
// item is used up). ScriptCalls: a script (LazyExpression) is one call, Name("text"), Name(number) or Name("text",
// number); the stand-in knows the calls its own scripts use: SpawnWgo (an object one step ahead of the player,
// OBJECT_WAS_PLACED), StartQuest, UnlockCraft, IncreaseInventorySize, AddPerk (a perk of the world's perks),
// RepairHouses (each house of that id one repair stage up, TownUtils.RepairHouse), AddWorldPar (adds to a world
// value, WorldData.worldGameRes). An object's "interaction" event runs its attached script: the bishop's talk, and the
// battle camp's, which starts the camp's fight (FightingGameController.StartFight). WorldStory: the bishop 7 m
// north of the start, the starting bag's book and grave kit, the balance's talent, perk, crafts and quest; the workbench's
// grave cross needs the burial talent's second level. With GK2COOP_GAME_INTRO=1 a new game starts in its guided intro:
// the intro's first chapter (quest 1_intro_keeper) is open.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using LazyBearTechnology;
using UnityEngine;

public static class ScriptCalls
{
    private static readonly Regex Call = new Regex(@"^\s*(\w+)\s*\(\s*(?:""([^""]*)""\s*,?\s*)?(-?\d+)?\s*\)\s*;?\s*$");

    public static void Run(string raw, Item item, WgoData wgo)
    {
        var m = Call.Match(raw ?? "");
        if (!m.Success) return;
        string text = m.Groups[2].Value;
        int number = m.Groups[3].Success ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : 0;
        var data = MainGame.PlayerData;
        var save = MainGame.Instance?.GameSave;
        switch (m.Groups[1].Value)
        {
            case "SpawnWgo":
                if (data == null || MainGame.WorldData == null) break;
                MainGame.WorldData.AddWgoData(text, data.position.Value + new Vector3(0f, 0f, PlayerControls.StepMeters),
                    data.currentGameSceneId, "", out _, true);
                GlobalEventsSystem.FireTrigger(GlobalEventsSystem.Event.Type.OBJECT_WAS_PLACED, text);
                break;
            case "StartQuest": save?.questSystemData?.StartQuest(text); break;
            case "UnlockCraft": save?.knowledgeSystem?.UnlockCraft(text); break;
            case "IncreaseInventorySize": data?.IncreaseInventorySize(number); break;
            case "AddPerk": save?.perkSystemData?.AddPerk(text); break;
            case "RepairHouses":
                foreach (var house in MainGame.WorldData?.wsoDataList.Where(w => w?.id == text).ToList() ?? new List<WsoData>())
                    TownUtils.RepairHouse(house, house.repairStage + 1);
                break;
            case "AddWorldPar": MainGame.WorldData?.worldGameRes.Add(text, number); break;
        }
    }
}

public static class WorldStory
{
    public const string Bishop = "npc_bishop", TalkScript = "talk_bishop", Grave = "grave";
    public const string Book = "book_masonry", GraveKit = "grave_kit", Bat = "bat", GraveCraft = "craft_grave_stone";
    public const string TendQuest = "quest_tend_graves", Talent = "talent_burial", Perk = "perk_steady_hands";
    public const string IntroQuest = "1_intro_keeper", CrossCraft = "craft_grave_cross", Cross = "grave_cross";
    public static readonly Vector3 BishopSpot = new Vector3(0f, 0f, 7f);

    private static LazyExpression Script(string raw) => LazyExpressionBase.ParseExpression<LazyExpression>(raw);

    internal static void AddDefs(GameBalance balance)
    {
        if (balance == null || balance.data.ContainsKey(Bishop)) return;
        balance.data[Bishop] = new WGODef { id = Bishop, attachedScript = TalkScript };
        balance.data[Grave] = new WGODef { id = Grave };
        balance.data[Book] = new ItemDef { id = Book, canBeUsed = true, useExpressions = { Script("UnlockCraft(\"" + GraveCraft + "\")") } };
        balance.data[GraveKit] = new ItemDef { id = GraveKit, canBeUsed = true,
            useExpressions = { Script("SpawnWgo(\"" + Grave + "\")"), Script("StartQuest(\"" + TendQuest + "\")") } };
        balance.data[Bat] = new ItemDef { id = Bat, type = ItemType.BaseballBat, isWeapon = true };
        balance.data[GraveCraft] = new CraftDef { id = GraveCraft };
        var cross = new CraftDef { id = CrossCraft, needs = { new Item("stick", 2) }, output = { new Item(Cross, 1) },
            craftsIn = { WorldWorkshop.Workbench }, talentLock = 1 };
        balance.data[CrossCraft] = cross;
        balance.craftDefs.Add(cross);
        balance.data[Cross] = new ItemDef { id = Cross };
        // Tending the graves: not offered (NONE) until a grave kit starts it; done once a grave is placed.
        var quest = new QuestData { id = TendQuest, status = QuestStatus.NONE, startExpressions = { Script("IncreaseInventorySize(2)") },
            finishCheck = { hasTrigger = true, triggerType = GlobalEventsSystem.Event.Type.OBJECT_WAS_PLACED, triggerId = Grave } };
        balance.data[TendQuest] = quest;
        balance.questDefs.Add(quest);
        var perk = new PerkDef { id = Perk };
        perk.setGameResOnAdd.List.Add(new GameResAtom("burial_speed", 1f));
        balance.data[Perk] = perk;
        var talent = new TalentDef { id = Talent };
        balance.data[Talent] = talent;
        balance.talentDefs.Add(talent);
        foreach (var level in new[]
                 {
                     new TalentLevelUpDef { id = "burial_1", talentId = Talent, availableAtStart = true },
                     new TalentLevelUpDef { id = "burial_2", talentId = Talent, talentExpPointsPrice = 1, talentValueAdd = 1,
                         linkedPerk = Perk },
                 })
        {
            balance.data[level.id] = level;
            balance.talentLevelUpDefs.Add(level);
        }
        LLBase.texts[BishopTalk.Blessing] = "Bless me, father.";
        LLBase.texts[BishopTalk.Rite] = "Read the burial rite.";
        LLBase.texts[BishopTalk.Bye] = "Goodbye.";
    }

    // A new game: the bishop north of the start, the talent tree with its free first level and a point to spend.
    internal static void FillWorld(GameSave save, string sceneId)
    {
        save.worldData?.AddWgoData(Bishop, BishopSpot, sceneId, "", out _, true);
        if (Environment.GetEnvironmentVariable("GK2COOP_GAME_INTRO") == "1") save.questSystemData?.StartQuest(IntroQuest);
        if (save.questSystemData?.questCollection.questsCache.TryGetValue(TendQuest, out var tend) == true) tend.status = QuestStatus.NONE;
        save.perkSystemData = save.perkSystemData ?? new PerkSystemData();
        if (save.talentSystemData != null) return;
        save.talentSystemData = new TalentSystemData();
        save.talentSystemData.talentData.Add(new TalentData
            { id = Talent, curTalentLevel = 1, talentExpPoints = 1, studiedLevelUps = { "burial_1" } });
    }

    internal static void FillBag(PlayerData data)
    {
        data.inventory?.AddItemToInventory(new Item(Book, 1));
        data.inventory?.AddItemToInventory(new Item(GraveKit, 1));
    }

    // The item menu's Use: the item's use scripts run (PlayerData.UseItem).
    public static void UseFromBag(Item item)
    {
        LazyUI.GetWindow<UIContextMenuWindow>()?.Close();
        MainGame.PlayerData?.UseItem(item);
    }

    // An object's event runs its attached script.
    public static void OnEvent(Wgo wgo, string eventName)
    {
        if (eventName != "interaction") return;
        if (wgo?.Definition?.attachedScript == TalkScript) BishopTalk.Begin(wgo);
        else if (wgo?.Definition?.attachedScript == FightWorld.CampScript)
            LazySingleton<FightingGameController>.Instance?.StartFight(MainGame.GetFightingLevel(FightWorld.Level));
    }
}

// The bishop's talk script (the game runs it as the NPC's graph): a line, an answer menu, and what each answer does.
public static class BishopTalk
{
    public const string Blessing = "bishop_blessing", Rite = "bishop_rite", Bye = "common_bye";
    public const string Hello = "Peace be with you, keeper.", GoodBye = "Go with God, and take this: the nights are dangerous.";
    public const string RiteLine = "Let us pray for the dead.", RiteText = "The bishop reads the rite over the old graves.";
    public const string RiteMusic = "burial_rite";
    public const float TextAt = 2f, SceneEnd = 5f;
    private static Wgo npc;
    private static float sceneSince = -1f;
    private static bool textShown;

    public static bool Talking => npc != null;

    public static void Begin(Wgo wgo)
    {
        var player = MainGame.PlayerController;
        if (npc != null || player == null) return;
        npc = wgo;
        player.SetControlTakenType(TakenControlType.DialogUIBlockControls, false);
        Bubble.Talk(new PhraseData(false, wgo.Data, Hello));
        var answers = new List<AnswerVisualData> { new AnswerVisualData(Blessing), new AnswerVisualData(Rite), new AnswerVisualData(Bye) };
        Bubble.ShowMultiAnswer(answers, wgo.transform, wgo.Data, Chosen, null, false);
    }

    private static void Chosen(string answer)
    {
        if (npc == null) return;
        if (answer == Rite)
        {
            MainGame.PlayerController.SetControlTakenType(TakenControlType.GamePlayCutscene, false);
            LazyUI.Get<UICinematic>()?.EnableCinematic(null, false);
            GK2.FlowCanvasNodes.Flow_PlaylistControl.Run(GK2.FlowCanvasNodes.Flow_PlaylistControl.ControlType.Play, RiteMusic);
            sceneSince = Time.time;
            textShown = false;
            Bubble.Talk(new PhraseData(false, npc.Data, RiteLine));
            return;
        }
        if (answer == Blessing)
        {
            Bubble.Talk(new PhraseData(false, npc.Data, GoodBye));
            GK2.FlowCanvasNodes.Flow_AddItem.Give(WorldStory.Bat, 1);
        }
        End();
    }

    // The scene's timeline, each frame.
    public static void Tick()
    {
        if (sceneSince < 0f) return;
        if (!textShown && Time.time - sceneSince >= TextAt)
        {
            textShown = true;
            LazyUI.Get<UIFadeWithText>()?.ScreenTextFade(RiteText, 0.5f, 0.5f, 0f, 2f, null, null, null);
        }
        if (Time.time - sceneSince < SceneEnd) return;
        sceneSince = -1f;
        LazyUI.Get<UICinematic>()?.DisableCinematic(null, false);
        GK2.FlowCanvasNodes.Flow_PlaylistControl.Run(GK2.FlowCanvasNodes.Flow_PlaylistControl.ControlType.Stop, RiteMusic);
        MainGame.PlayerController?.SetControlTakenType(TakenControlType.GamePlayCutscene, true);
        End();
    }

    private static void End()
    {
        npc = null;
        MainGame.PlayerController?.SetControlTakenType(TakenControlType.DialogUIBlockControls, true);
    }
}

public class StoryControls : MonoBehaviour
{
    public const float TalkMeters = 3f;
    private bool talentsOpen;

    private void Awake() => WorldStory.AddDefs(GameBalance.Me);

    private void Update()
    {
        BishopTalk.Tick();
        var player = MainGame.PlayerController;
        if (player == null || MainGame.Instance.gameState != MainGame.GameState.InGame || !LazyInput.IsInputActive()) return;
        var scene = player.CurrentGameScene;
        var here = MainGame.WorldData?.GetGameSceneDataById(player.PlayerData.currentGameSceneId);
        // The scene shows its NPCs: each one with a script has its view (drawn where the NPC stands), with the handler
        // that runs the script.
        if (scene != null && here != null)
            foreach (var data in here.wgoDataList.Where(w => w?.Definition?.attachedScript != null).ToList())
            {
                if (!scene.wgoViews.TryGetValue(data.UniqueId, out var view) || view == null)
                {
                    view = new GameObject(data.id).AddComponent<Wgo>();
                    view.transform.SetParent(scene.transform, false);
                    view.gameObject.AddComponent<SpriteRenderer>().sprite = new Sprite();
                    view.Data = data;
                    view.InteractionHandler = new ScriptInteractionHandler { AssignedWgo = view };
                    scene.wgoViews[data.UniqueId] = view;
                }
                view.transform.position = data.Position;
            }
        if (Input.GetKeyDown(KeyCode.T)) talentsOpen = !talentsOpen;
        if (Input.GetKeyDown(KeyCode.G) && scene != null && here != null)
        {
            var npc = here.wgoDataList.FirstOrDefault(w => w?.Definition?.attachedScript != null
                && Vector3.Distance(w.Position, player.transform.position) <= TalkMeters);
            if (npc != null && scene.wgoViews.TryGetValue(npc.UniqueId, out var view)) view.InteractionHandler.Interact(player);
        }
    }

    private void OnGUI()
    {
        if (MainGame.PlayerData == null) { talentsOpen = false; return; }
        if (talentsOpen) GUILayout.Window(73201, new Rect(430f, 220f, 220f, 150f), DrawTalents, "Talents");
    }

    private void DrawTalents(int id)
    {
        var talents = MainGame.Instance.GameSave?.talentSystemData;
        if (talents == null) return;
        foreach (var branch in talents.talentData.ToList())
        {
            GUILayout.Label(branch.id + ": " + branch.talentExpPoints + " points");
            foreach (var level in GameBalance.Me.talentLevelUpDefs
                         .Where(l => l.talentId == branch.id && !branch.studiedLevelUps.Contains(l.id)).ToList())
                if (GUILayout.Button("Study " + level.id)) talents.PurchaseLevel(level.id, false);
        }
    }
}
