// Stand-in of the game's own assembly (not the real game): scenes (each loaded one with its ground), teleports,
// cinematics, camera and audio.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;
using LazyBearTechnology;

public class GameSceneData
{
    public string id;
    public List<WgoData> wgoDataList = new List<WgoData>();
    public List<DropData> droppedItems = new List<DropData>();
    public List<DropData> queuedDrops = new List<DropData>();
    public List<FightingLevelData> fightingLevels = new List<FightingLevelData>();
    public List<WorldZoneData> worldZones = new List<WorldZoneData>();
    public List<DropData> techPointDrops = new List<DropData>();
    private WgoDataCache cache;

    public event Action<DropData> OnDropAdded;
    public event Action<DropData> OnDropRemoved;

    public void AddDrop(DropData drop)
    {
        droppedItems.Add(drop);
        OnDropAdded?.Invoke(drop);
    }

    public void RemoveDrop(DropData drop)
    {
        droppedItems.Remove(drop);
        OnDropRemoved?.Invoke(drop);
    }

    // A queued drop goes into the world; false when it wasn't queued here.
    public bool PlaceQueuedDrop(DropData drop)
    {
        if (!queuedDrops.Remove(drop)) return false;
        AddDrop(drop);
        return true;
    }

    public void AddWgoData(WgoData wgoData, bool initialize)
    {
        wgoDataList.Add(wgoData);
    }

    public void RemoveWgoData(WgoData wgoData)
    {
        wgoDataList.Remove(wgoData);
    }

    public void AddFightingLevelData(string id)
    {
        if (!fightingLevels.Exists(l => l != null && l.id == id))
            fightingLevels.Add(new FightingLevelData { id = id });
    }

    public void RemoveFightingLevelData(string id)
    {
        fightingLevels.RemoveAll(l => l != null && l.id == id);
    }

    public void ApplyStageForFightingLevel(string id, int stage)
    {
        var level = fightingLevels.Find(l => l != null && l.id == id);
        if (level != null) level.stage = stage;
    }

    public WorldZoneData GetWorldZoneDataById(string zoneId) => worldZones.Find(z => z != null && z.id == zoneId);
}

public class GameScene : MonoBehaviour
{
    public static List<GameScene> loaded = new List<GameScene>();

    public string Id;
    public GameSceneData GameSceneData;
    public Dictionary<Item, DropView> dropViews = new Dictionary<Item, DropView>();
    public Dictionary<SGuid, Wgo> wgoViews = new Dictionary<SGuid, Wgo>();

    private void Awake() { loaded.Add(this); }
    private void OnDestroy() { loaded.Remove(this); }

    public static Wgo GetWgoViewGlobal(SGuid uniqueId)
    {
        if (uniqueId == null) return null;
        foreach (var scene in loaded)
            if (scene.wgoViews.TryGetValue(uniqueId, out var wgo)) return wgo;
        return null;
    }

    public DropView GetDropView(Item item) => item != null && dropViews.TryGetValue(item, out var view) ? view : null;

    public bool TryGetDropView(Item item, out DropView view)
    {
        view = GetDropView(item);
        return view != null;
    }

    private DropView CreateDropView(DropData drop)
    {
        var go = new GameObject("Drop " + drop?.Item?.id);
        go.transform.SetParent(transform, false);
        var view = go.AddComponent<DropView>();
        if (drop?.Item != null) dropViews[drop.Item] = view;
        return view;
    }
}

public class GameSceneManager : LazySingleton<GameSceneManager>
{
    public const int GroundLayer = 11;
    public List<GameScene> LoadedGameScenes = new List<GameScene>();

    public void LoadScene(string sceneId, Action onSceneLoaded)
    {
        var scene = LoadedGameScenes.Find(s => s != null && s.Id == sceneId);
        if (scene == null)
        {
            var go = new GameObject("GameScene " + sceneId);
            scene = go.AddComponent<GameScene>();
            scene.Id = sceneId;
            scene.GameSceneData = MainGame.WorldData?.GetGameSceneDataById(sceneId);
            // The scene's ground: flat at height 0, on the ground layer, so a ray cast down onto it hits it.
            var ground = new GameObject("Ground") { layer = GroundLayer };
            ground.transform.SetParent(go.transform, false);
            var floor = ground.AddComponent<BoxCollider>();
            floor.center = new Vector3(0f, -0.5f, 0f);
            floor.size = new Vector3(1000f, 1f, 1000f);
            LoadedGameScenes.Add(scene);
        }
        onSceneLoaded?.Invoke();
    }
}

public abstract class TeleportDataBase
{
    public string environmentPreset;
    public string soundId;
    public Action onDestinationReady;
    public bool withoutFade;
    public float fadeTime;

    protected TeleportDataBase(string environmentPreset, string soundId, Action onDestinationReady, bool withoutFade, float fadeTime)
    {
        this.environmentPreset = environmentPreset;
        this.soundId = soundId;
        this.onDestinationReady = onDestinationReady;
        this.withoutFade = withoutFade;
        this.fadeTime = fadeTime;
    }

    public abstract string GetDestinationId();
    public abstract GameSceneData GetDestinationSceneData();
    public abstract Vector3 GetPosition();
}

public class CinematicsSceneDisplayManager : LazySingleton<CinematicsSceneDisplayManager>
{
    public string currentId;
    public PlayableDirector director;
    private Action onFinished;

    public void DisplayCinematicsScene(string id, Action onFinished)
    {
        currentId = id;
        this.onFinished = onFinished;
    }

    public bool Cancel()
    {
        if (currentId == null) return false;
        OnDirectorStopped(director);
        return true;
    }

    private void OnDirectorStopped(PlayableDirector stopped)
    {
        currentId = null;
        var then = onFinished;
        onFinished = null;
        then?.Invoke();
    }
}

public enum CameraType { Main, CameraTarget }

public enum CameraNoiseType { Default, Strong }

public class CameraController : MonoBehaviour
{
    public CameraType CameraType;
    public Transform Target;
    private Transform dollyTarget;
    private object currentState;
    public float shakeTime;

    public float panTime;

    public void SetTarget(Transform target) { Target = target; }

    public void SetTarget(Transform target, float time, Action onReached)
    {
        Target = target;
        panTime = time;
        onReached?.Invoke();
    }

    public void SetTargetInstant(Transform target)
    {
        Target = target;
        if (target != null) transform.position = target.position;
    }

    public void ShakeCamera(CameraNoiseType type, float duration, float fadeDuration, float amplitude, Action onFinished = null)
    {
        shakeTime = duration;
        onFinished?.Invoke();
    }

    public void ShakeCamera(float duration, float fadeDuration, float amplitude)
    {
        shakeTime = duration;
    }
}

public class MainCamera : MonoBehaviour
{
    public string lastAnimation;
    public string postProcessProfile;

    public void PlayAnimation(string animationName, Action onFinished)
    {
        lastAnimation = animationName;
        onFinished?.Invoke();
    }
    public void SetPostProcessProfile(string profileName) { postProcessProfile = profileName; }
    public void ResetPostProcessProfile() { postProcessProfile = null; }
}

// The main camera follows the active camera controller's target: each frame it stands 10 m above and 10 m south
// of it, looking down at it (tilted 45 degrees, set at boot).
public class CameraSystem : MonoBehaviour
{
    public static readonly Vector3 Offset = new Vector3(0f, 10f, -10f);
    public static CameraSystem Instance;
    public List<CameraController> controllers = new List<CameraController>();
    public CameraController ActiveCameraController;
    public MainCamera MainCamera;
    public Camera camera;

    private void Awake() { Instance = this; }

    private void LateUpdate()
    {
        var target = ActiveCameraController != null ? ActiveCameraController.Target : null;
        if (camera != null && target != null) camera.transform.position = target.position + Offset;
    }

    public CameraController GetCameraController(CameraType type) => controllers.Find(c => c != null && c.CameraType == type);

    public static Vector3 WorldToScreenPoint(Vector3 position)
    {
        var cam = Instance != null && Instance.camera != null ? Instance.camera : Camera.main;
        return cam != null ? cam.WorldToScreenPoint(position) : position;
    }
}

public class Microphone : MonoBehaviour
{
    public Transform target;

    public void SetTarget(Transform target) { this.target = target; }
}

public class SoundZoneCollider : MonoBehaviour
{
    public List<Collider> inside = new List<Collider>();

    private void OnTriggerEnter(Collider other) { inside.Add(other); }

    private void OnTriggerExit(Collider other) { inside.Remove(other); }
}

public class VerticalFogDisableZone : MonoBehaviour
{
    public List<Collider> inside = new List<Collider>();

    private void OnTriggerEnter(Collider other) { inside.Add(other); }

    private void OnTriggerExit(Collider other) { inside.Remove(other); }
}

public class LightEnvironmentPreset : ScriptableObject { }

public class SoundController : MonoBehaviour
{
    public string id;
    public float startTime;
}

public class SoundHandler
{
    public string id;
    public SoundController controller;

    public SoundHandler(string id, SoundController controller) { this.id = id; this.controller = controller; }
}

public class VoiceOverPlayer
{
    public bool HasVoiceOver;
    public string playing;

    public bool IsPlaying => playing != null;

    public void Stop() { playing = null; }
}

public static class VoiceOverSettings
{
    public static bool IsEnabled = true;
}

namespace LazyBearTechnology
{
    public class LazyAudio : MonoBehaviour
    {
        private static LazyAudio instance;
        private List<SoundController> activeSources = new List<SoundController>();
        private float minDelayTimeBetweenSounds = 0.05f;
        private readonly Dictionary<string, float> lastPlayed = new Dictionary<string, float>();

        public static VoiceOverPlayer VoiceOverPlayer = new VoiceOverPlayer();
        public static List<string> playingPlaylists = new List<string>();
        public static List<string> pausedPlaylists = new List<string>();
        public static List<string> played = new List<string>();

        private void Awake() { instance = this; }

        private bool IsValidTimePlaybackSound(string id)
        {
            if (lastPlayed.TryGetValue(id, out var at) && Time.time - at < minDelayTimeBetweenSounds) return false;
            lastPlayed[id] = Time.time;
            return true;
        }

        private SoundController PlaySound(string id, Vector3 position, Transform parent)
        {
            played.Add(id);
            if (instance == null || !IsValidTimePlaybackSound(id)) return null;
            var go = new GameObject("Sound " + id);
            if (parent != null) go.transform.SetParent(parent, false);
            else go.transform.position = position;
            var sound = go.AddComponent<SoundController>();
            sound.id = id;
            sound.startTime = Time.time;
            activeSources.Add(sound);
            return sound;
        }

        public static SoundHandler Play(string id, bool loop)
        {
            var sound = instance != null ? instance.PlaySound(id, Vector3.zero, null) : null;
            if (instance == null) played.Add(id);
            return new SoundHandler(id, sound);
        }

        public static SoundHandler Play(string id) => Play(id, false);

        public static void PlayAndForget(string id)
        {
            if (instance != null) instance.PlaySound(id, Vector3.zero, null); else played.Add(id);
        }

        public static SoundHandler PlayAtPos(string id, Vector3 position)
        {
            var sound = instance != null ? instance.PlaySound(id, position, null) : null;
            if (instance == null) played.Add(id);
            return new SoundHandler(id, sound);
        }

        public static SoundHandler PlayAtGameObject(string id, Transform obj, SpatialType spatialType = default, bool loop = false)
        {
            var sound = instance != null ? instance.PlaySound(id, Vector3.zero, obj) : null;
            if (instance == null) played.Add(id);
            return new SoundHandler(id, sound);
        }

        public static void Stop(string id)
        {
            if (instance == null) return;
            foreach (var sound in instance.activeSources.FindAll(s => s != null && s.id == id))
            {
                instance.activeSources.Remove(sound);
                UnityEngine.Object.Destroy(sound.gameObject);
            }
        }

        public static void PlayPlaylist(string playlist, float duration = 0f)
        {
            if (!playingPlaylists.Contains(playlist)) playingPlaylists.Add(playlist);
            pausedPlaylists.Remove(playlist);
        }

        public static void StopPlaylist(string playlist, float duration = 0f)
        {
            playingPlaylists.Remove(playlist);
            pausedPlaylists.Remove(playlist);
        }

        public static void PausePlaylist(string playlist, float duration = 0f)
        {
            if (!pausedPlaylists.Contains(playlist)) pausedPlaylists.Add(playlist);
        }

        public static void UnPausePlaylist(string playlist, float duration = 0f) { pausedPlaylists.Remove(playlist); }

        public static void PlayNextTrack(string playlist) { PlayPlaylist(playlist); }

        public static void PlayTrackInPlaylist(string track, string playlist)
        {
            PlayPlaylist(playlist);
            played.Add(track);
        }

        public static void StopAllPlaylistsImmediately()
        {
            playingPlaylists.Clear();
            pausedPlaylists.Clear();
        }
    }
}
