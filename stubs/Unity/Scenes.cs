// Stand-in of the Unity engine (not Unity): UnityEngine.SceneManagement — one active scene plus the
// DontDestroyOnLoad scene; objects carry the scene they are in.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal int handle;
        internal static readonly Dictionary<int, string> names = new Dictionary<int, string> { { 1, "Main" }, { -1, "DontDestroyOnLoad" } };
        internal static Scene DontDestroyOnLoadScene => new Scene { handle = -1 };
        public string name { get { return names.TryGetValue(handle, out var n) ? n : ""; } }
        public GameObject[] GetRootGameObjects()
        {
            int h = handle;
            return Object.LiveSnapshot().OfType<GameObject>().Where(g => g.transform != null && g.transform.parent == null && g.scene.handle == h).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) { return a.handle == b.handle; }
        public static bool operator !=(Scene a, Scene b) { return a.handle != b.handle; }
        public bool Equals(Scene o) { return handle == o.handle; }
        public override bool Equals(object o) { return o is Scene s && Equals(s); }
        public override int GetHashCode() { return handle; }
    }

    public static class SceneManager
    {
        static readonly Scene active = new Scene { handle = 1 };
        public static Scene GetActiveScene() { return active; }
        /// <summary>
        /// Unity accepts only root objects here; this stub sets the scene on any object given,
        /// child or not, and on all its descendants.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null) return;
            foreach (var g in go.SelfAndDescendants(true)) g.scene = scene;
        }
    }
}
