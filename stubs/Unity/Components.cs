// Stand-in of the Unity engine (not Unity): engine components that hold plain state — Animator, Camera,
// renderers, sprites and textures, physics bodies and colliders, audio listener, Resources, PlayableDirector,
// SortingGroup.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    // The controller an Animator plays: its parameters, layer count and the state name hashes it has.
    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public int layerCount = 1;
        public HashSet<int> stateHashes = new HashSet<int>();
    }

    public class AnimationClip : Object { }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    public class Animator : Behaviour
    {
        RuntimeAnimatorController controller;
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        readonly Dictionary<int, float> weights = new Dictionary<int, float>();
        readonly Dictionary<int, AnimatorStateInfo> states = new Dictionary<int, AnimatorStateInfo>();
        readonly Dictionary<int, AnimationClip> clips = new Dictionary<int, AnimationClip>();
        public AnimatorCullingMode cullingMode { get; set; }

        public RuntimeAnimatorController runtimeAnimatorController { get { return controller; } set { controller = value; Rebind(); } }
        public bool isInitialized => controller != null && isActiveAndEnabled;
        public int layerCount => controller != null ? controller.layerCount : 0;
        public AnimatorControllerParameter[] parameters => controller != null ? controller.parameters.ToArray() : new AnimatorControllerParameter[0];

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        public void Rebind() { Rebind(true); }
        internal void Rebind(bool writeDefaultValues)
        {
            values.Clear(); states.Clear(); clips.Clear(); weights.Clear();
            if (controller == null) return;
            foreach (var p in controller.parameters)
                values[p.nameHash] = p.type == AnimatorControllerParameterType.Float ? p.defaultFloat
                    : p.type == AnimatorControllerParameterType.Int ? p.defaultInt : (object)p.defaultBool;
        }

        /// <summary>
        /// Reading a parameter that the controller does not define gives the type's default without
        /// a warning, and the Set methods store any id with any value type. Unity logs a warning
        /// for a parameter that does not exist and leaves it unset.
        /// </summary>
        T Get<T>(int id) { return values.TryGetValue(id, out var v) && v is T t ? t : default; }
        public bool GetBool(string name) { return GetBool(StringToHash(name)); }
        public bool GetBool(int id) { return Get<bool>(id); }
        public void SetBool(string name, bool value) { SetBool(StringToHash(name), value); }
        public void SetBool(int id, bool value) { values[id] = value; }
        public float GetFloat(string name) { return GetFloat(StringToHash(name)); }
        public float GetFloat(int id) { return Get<float>(id); }
        public void SetFloat(string name, float value) { SetFloat(StringToHash(name), value); }
        public void SetFloat(int id, float value) { values[id] = value; }
        public int GetInteger(string name) { return GetInteger(StringToHash(name)); }
        public int GetInteger(int id) { return Get<int>(id); }
        public void SetInteger(string name, int value) { SetInteger(StringToHash(name), value); }
        public void SetInteger(int id, int value) { values[id] = value; }
        public void SetTrigger(string name) { SetTrigger(StringToHash(name)); }
        /// <summary>
        /// Nothing here ever uses up the trigger, so it stays set until ResetTrigger or Rebind. In
        /// Unity, a transition that fires on the trigger resets it.
        /// </summary>
        public void SetTrigger(int id) { values[id] = true; }
        public void ResetTrigger(string name) { ResetTrigger(StringToHash(name)); }
        public void ResetTrigger(int id) { values[id] = false; }

        public float GetLayerWeight(int layerIndex) { return weights.TryGetValue(layerIndex, out var w) ? w : layerIndex == 0 ? 1f : 0f; }
        public void SetLayerWeight(int layerIndex, float weight) { weights[layerIndex] = weight; }
        /// <summary>
        /// Any state hash in the controller counts for every layer in range, whereas Unity checks
        /// only the given layer.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) { return controller != null && layerIndex >= 0 && layerIndex < layerCount && controller.stateHashes.Contains(stateID); }
        /// <summary>
        /// This is always false, since this stub has no transitions. Unity returns true while the
        /// layer blends between states.
        /// </summary>
        public bool IsInTransition(int layerIndex) { return false; }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { return states.TryGetValue(layerIndex, out var s) ? s : default; }
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            return clips.TryGetValue(layerIndex, out var c) && c != null ? new[] { new AnimatorClipInfo { clip = c, weight = 1f } } : new AnimatorClipInfo[0];
        }
        public void Play(string stateName) { Play(StringToHash(stateName), -1, 0f); }
        public void Play(string stateName, int layer) { Play(StringToHash(stateName), layer, 0f); }
        public void Play(string stateName, int layer, float normalizedTime) { Play(StringToHash(stateName), layer, normalizedTime); }
        public void Play(int stateNameHash) { Play(stateNameHash, -1, 0f); }
        public void Play(int stateNameHash, int layer) { Play(stateNameHash, layer, 0f); }
        /// <summary>
        /// Play only records the hash and the time. A layer below zero becomes layer 0, an unknown
        /// state is accepted silently, and normalizedTime never advances afterwards. Unity plays
        /// the first matching state for layer -1, warns about a missing state and advances the
        /// state over time.
        /// </summary>
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            int l = layer < 0 ? 0 : layer;
            states[l] = new AnimatorStateInfo { fullPathHash = stateNameHash, shortNameHash = stateNameHash, normalizedTime = normalizedTime };
        }
    }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    public class AudioListener : Behaviour { }

    // An orthographic camera looking down +z; WorldToScreenPoint/ScreenToWorldPoint use that projection.
    public class Camera : Behaviour
    {
        public float orthographicSize { get; set; } = 5f;
        /// <summary>
        /// With no enabled camera tagged MainCamera, this falls back to any enabled camera, whereas
        /// Unity returns null.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera")) ?? FindObjectOfType<Camera>();

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = transform.InverseTransformPoint(position);
            float unitsPerPixel = orthographicSize * 2f / Screen.height;
            return new Vector3(local.x / unitsPerPixel + Screen.width / 2f, local.y / unitsPerPixel + Screen.height / 2f, local.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float unitsPerPixel = orthographicSize * 2f / Screen.height;
            return transform.TransformPoint(new Vector3((position.x - Screen.width / 2f) * unitsPerPixel, (position.y - Screen.height / 2f) * unitsPerPixel, position.z));
        }
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
    }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect rect { get; set; }
        public Vector4 border { get; set; }
    }

    public class Material : Object { }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
    }
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }
    public class MeshFilter : Component { }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        internal readonly HashSet<Collider> ignored = new HashSet<Collider>();
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// Rotation is ignored here, because the box is only moved and scaled. Unity's bounds
        /// enclose the rotated collider.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        /// <summary>
        /// The velocity is only stored, and no physics step moves the body as Unity would.
        /// </summary>
        public Vector3 linearVelocity { get; set; }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
    }
    public class Joint : Component { }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    // Ray casts test the enabled colliders' bounds along the ray.
    public static class Physics
    {
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) { collider1.ignored.Add(collider2); collider2.ignored.Add(collider1); }
            else { collider1.ignored.Remove(collider2); collider2.ignored.Remove(collider1); }
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                // A ray that starts inside a box hits it at distance 0, because tmin starts at 0.
                // Unity's ray casts do not detect colliders that contain the origin. The hit
                // normal is always the reversed ray direction, not the surface normal that Unity
                // reports.
                if (RayBox(origin, dir, c.bounds, out float t) && t <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + dir * t, distance = t, collider = c, normal = -dir });
            }
            return hits.ToArray();
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction).OrderBy(h => h.distance).ToList();
            hitInfo = all.FirstOrDefault();
            return all.Count > 0;
        }
        static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float t)
        {
            float tmin = 0f, tmax = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float mn = i == 0 ? b.min.x : i == 1 ? b.min.y : b.min.z, mx = i == 0 ? b.max.x : i == 1 ? b.max.y : b.max.z;
                if (Math.Abs(di) < 1e-9f) { if (oi < mn || oi > mx) { t = 0f; return false; } continue; }
                float t1 = (mn - oi) / di, t2 = (mx - oi) / di;
                if (t1 > t2) { var s = t1; t1 = t2; t2 = s; }
                tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2);
                if (tmin > tmax) { t = 0f; return false; }
            }
            t = tmin;
            return true;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.FindAllIncludingInactive<T>(); }
    }
}

namespace UnityEngine.Playables
{
    public enum PlayState { Paused, Playing }
    public enum DirectorWrapMode { Hold, Loop, None }

    // Plays for `duration` seconds of game time (Time.time), then stops and raises `stopped`.
    public class PlayableDirector : Behaviour
    {
        public event Action<PlayableDirector> stopped;
        public PlayState state { get; private set; }
        public double time { get; set; }
        public double duration { get; set; }
        public DirectorWrapMode extrapolationMode { get; set; } = DirectorWrapMode.None;
        float startedAt;

        public void Play()
        {
            state = PlayState.Playing;
            startedAt = Time.time - (float)time;
            StandIn.Watch(this);
        }
        public void Pause() { state = PlayState.Paused; }
        public void Stop()
        {
            if (state == PlayState.Paused && time == 0) return;
            state = PlayState.Paused;
            time = 0;
            stopped?.Invoke(this);
        }
        internal bool Tick()
        {
            if (state != PlayState.Playing) return false;
            time = Time.time - startedAt;
            if (time >= duration && extrapolationMode == DirectorWrapMode.None) { Stop(); return false; }
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public class SortingGroup : Behaviour
    {
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct Update { }
}
