// Stand-in of the game's own assembly (not the real game): MainGame (game state, loading a world, its clock, menu,
// pause) and GameStandIn.Boot, the entry the host's part calls to start the game stand-in.
using System;
using System.Collections.Generic;
using UnityEngine;
using LazyBearTechnology;

public class MainGame : MonoBehaviour
{
    // Playing in a world is one state, read by the plugin under three names.
    public enum GameState { Menu, InGame, GameScene = InGame, Normal = InGame }

    public static MainGame Instance;
    public static event Action OnGoToMainMenu;
    public static UpdateManager UpdateManager = new UpdateManager();
    public static Dictionary<string, FightingLevel> fightingLevels = new Dictionary<string, FightingLevel>();

    public GameState gameState = GameState.Menu;
    public GameSave GameSave;
    public SaveSlotData SaveSlotData;
    public DropSystem dropSystem = new DropSystem();
    public ConveyorSystem conveyorSystem = new ConveyorSystem();
    public RiverDropSystem riverDropSystem;
    public bool mainMenuInfoPanelEnabled = true;
    public bool completed;
    private bool startingNewGame;
    private GameObject playerPrefab;
    private PlayerController playerController;
    private bool paused;

    public static PlayerController PlayerController => Instance != null ? Instance.playerController : null;
    public static PlayerData PlayerData { get; private set; }
    public static WorldData WorldData => Instance?.GameSave?.worldData;
    public static ZombieSystemData ZombieSystemData => Instance?.GameSave?.zombieSystemData;
    public static bool IsGamePaused => Instance != null && Instance.paused;

    private void Awake()
    {
        Instance = this;
    }

    public static FightingLevel GetFightingLevel(string id) =>
        id != null && fightingLevels.TryGetValue(id, out var level) ? level : null;

    public void CreateGameSaveAndStart()
    {
        startingNewGame = true;
        var save = new GameSave { worldData = new WorldData(), environmentData = new EnvironmentData(), playerData = PlayerData.CreatePlayerData(),
            knowledgeSystem = new KnowledgeSystem(), questSystemData = WorldQuests.NewQuestLog(), achievementsSystem = new AchievementsSystem(),
            vendorSystem = WorldTown.NewVendorSystem(), weatherData = new WeatherData { stateName = WorldWeather.First } };
        save.playerData.TryApplyStartState();
        StartGame(save);
        StartingBag.FillWorld(save.worldData, PlayerData.currentGameSceneId);
        WorldTown.FillWorld(save.worldData, PlayerData.currentGameSceneId);
        FightWorld.FillWorld(save, PlayerData.currentGameSceneId);
        ShopControls.FillWorld(save.worldData, PlayerData.currentGameSceneId);
        WorldStory.FillWorld(save, PlayerData.currentGameSceneId);
        WorldYard.FillWorld(save.worldData, PlayerData.currentGameSceneId);
        WorldWorkshop.FillWorld(save.worldData, PlayerData.currentGameSceneId);
        startingNewGame = false;
        GlobalEventsSystem.FireTrigger(GlobalEventsSystem.Event.Type.GameStarted, "");
    }

    public void ContinueGame(SaveSlotData saveSlotData, GameSave gameSave)
    {
        SaveSlotData = saveSlotData;
        StartGame(gameSave);
    }

    private void StartGame(GameSave save)
    {
        GameSave = save;
        if (SaveSlotData == null) SaveSlotData = new SaveSlotData { slotName = "slot0" };
        if (save.playerData == null) save.playerData = PlayerData.CreatePlayerData();
        SaveFixer.Apply(save);
        // The pre-order check: the stand-in's player has no pre-order (unpaid), so a reward in the world is taken away.
        save.TryRemovePreorderReward();
        PlayerData = save.playerData;
        if (save.environmentData != null) EnvironmentEngine.Instance.SetTimeOfDay(save.environmentData.timeOfDay);
        if (playerController != null) Destroy(playerController.gameObject);
        var player = Instantiate(playerPrefab);
        player.name = "Player";
        playerController = player.GetComponent<PlayerController>();
        playerController.PlayerData = PlayerData;
        playerController.PhysicalBody.playerData = PlayerData;
        player.transform.position = PlayerData.position.Value;
        var sceneId = PlayerData.currentGameSceneId ?? (PlayerData.currentGameSceneId = "main");
        if (save.worldData != null && save.worldData.GetGameSceneDataById(sceneId) == null)
            save.worldData.gameSceneDataList.Add(new GameSceneData { id = sceneId });
        var scenes = LazySingleton<GameSceneManager>.Instance;
        scenes?.LoadScene(sceneId, null);
        playerController.CurrentGameScene = scenes?.LoadedGameScenes.Find(s => s != null && s.Id == sceneId);
        player.SetActive(true);
        CameraSystem.Instance?.ActiveCameraController?.SetTargetInstant(playerController.View.transform);
        gameState = GameState.InGame;
        paused = false;
        LazyUI.Get<HUD>()?.gameObject.SetActive(true);
        LazyUI.GetWindow<UIMainMenuWindow>()?.Close();
    }

    public void GoToMenu(Action onDone)
    {
        if (GameSave != null && gameState == GameState.InGame) SaveGame(null);
        var scenes = LazySingleton<GameSceneManager>.Instance;
        if (scenes != null)
        {
            foreach (var scene in scenes.LoadedGameScenes) if (scene != null) Destroy(scene.gameObject);
            scenes.LoadedGameScenes.Clear();
        }
        if (playerController != null) Destroy(playerController.gameObject);
        playerController = null;
        PlayerData = null;
        GameSave = null;
        SaveSlotData = null;
        paused = false;
        gameState = GameState.Menu;
        LazyUI.Get<HUD>()?.gameObject.SetActive(false);
        LazyUI.GetWindow<UIGamePauseWindow>()?.Close();
        OnGoToMainMenu?.Invoke();
        LazyUI.GetWindow<UIMainMenuWindow>()?.Open(null);
        onDone?.Invoke();
    }

    public void CompleteGame(bool shouldGoToMenuOnReturn, Action onCompleted)
    {
        completed = true;
        onCompleted?.Invoke();
        if (shouldGoToMenuOnReturn) GoToMenu(null);
    }

    public void PauseGame()
    {
        paused = true;
    }

    private void UnpauseGame()
    {
        paused = false;
    }

    public void SetMainMenuInfoPanelEnabled(bool isEnabled) { mainMenuInfoPanelEnabled = isEnabled; }

    public void SaveGame(Action onDone)
    {
        if (GameSave != null) SaveSystem.Save(GameSave, SaveSlotData, onDone);
    }

    private void Update()
    {
        // The world's clock runs each frame in a world.
        if (gameState == GameState.InGame) EnvironmentEngine.Instance?.CustomUpdate(Time.deltaTime);
        if (gameState != GameState.InGame || !LazyInput.IsInputActive()) return;
        if (LazyWindowsStackController.BackHandledFrame == Time.frameCount) return;
        if (LazyWindowsStackController.ActiveWindow == null && Input.GetKeyDown(KeyCode.Escape))
        {
            LazyWindowsStackController.BackHandledFrame = Time.frameCount;
            LazyUI.GetWindow<UIGamePauseWindow>()?.Open(null);
        }
    }

    internal void SetPlayerPrefab(GameObject prefab) { playerPrefab = prefab; }

    internal void OnPauseWindowShown(bool shown)
    {
        if (shown) PauseGame(); else UnpauseGame();
    }
}

public static class GameStandIn
{
    public static bool Booted;

    // Starts the game stand-in: the mods of its mod loader (each <game folder>/Kebo/mods/<mod>/*.dll, loaded),
    // MainGame, the balance tables, audio/input/camera singletons, the player prefab, the UI root with its
    // windows (each Init'ed), and opens the main menu.
    public static void Boot()
    {
        if (Booted) return;
        Booted = true;
        var kebo = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.dataPath), "Kebo", "mods");
        if (System.IO.Directory.Exists(kebo))
            foreach (var mod in System.IO.Directory.GetFiles(kebo, "*.dll", System.IO.SearchOption.AllDirectories))
                System.Reflection.Assembly.LoadFrom(mod);
        GameBalance.Me = GameBalance.Me ?? new GameBalance();
        StartingBag.AddDefs(GameBalance.Me);

        var root = new GameObject("MainGame");
        UnityEngine.Object.DontDestroyOnLoad(root);
        var game = root.AddComponent<MainGame>();
        root.AddComponent<LazyInput>();
        root.AddComponent<LazyAudio>();
        root.AddComponent<GameSceneManager>();
        root.AddComponent<CinematicsSceneDisplayManager>();
        root.AddComponent<PlayerControls>();
        root.AddComponent<WorldControls>();
        root.AddComponent<FightControls>();
        root.AddComponent<ShopControls>();
        root.AddComponent<StoryControls>();
        root.AddComponent<WorldEditControls>();
        root.AddComponent<WeatherSystem>().states.AddRange(WorldWeather.States);
        root.AddComponent<CraftControls>();
        root.AddComponent<ConveyorSystemAnimationOrchestrator>(); root.AddComponent<ConveyorSoundSystem>();
        root.AddComponent<SteamManager>();   // the game starts Steam (Steamworks.NET's SteamManager) at boot

        var cameraGo = new GameObject("CameraSystem");
        cameraGo.transform.SetParent(root.transform, false);
        var cameras = cameraGo.AddComponent<CameraSystem>();
        var mainCam = new GameObject("MainCamera");
        mainCam.transform.SetParent(cameraGo.transform, false);
        cameras.camera = mainCam.AddComponent<Camera>();
        mainCam.transform.rotation = Quaternion.Euler(45f, 0f, 0f);
        cameras.MainCamera = mainCam.AddComponent<MainCamera>();
        foreach (CameraType type in Enum.GetValues(typeof(CameraType)))
        {
            var controller = new GameObject("Camera " + type).AddComponent<CameraController>();
            controller.transform.SetParent(cameraGo.transform, false);
            controller.CameraType = type;
            cameras.controllers.Add(controller);
        }
        cameras.ActiveCameraController = cameras.GetCameraController(CameraType.CameraTarget);

        var network = new GameObject("LazyNetwork");
        network.SetActive(false);
        network.transform.SetParent(root.transform, false);
        network.AddComponent<LazyNetwork>();

        game.SetPlayerPrefab(StandInUI.BuildPlayerPrefab(root.transform));
        StandInUI.BuildUI(root.transform);
        LazyUI.GetWindow<UIMainMenuWindow>().Open(null);
    }
}
