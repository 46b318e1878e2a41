// Stand-in of the Unity engine (not Unity): the player loop. The host's part calls StandIn.RunFrame() to run
// one frame: time advances by 1/30 s (Time.time, unscaledTime, realtimeSinceStartup all advance by frame, so
// runs are repeatable), keys pressed since the last frame become GetKeyDown/GetKey for this frame (GetKeyUp the
// next one), then Start (first frame only), Update, coroutines, LateUpdate, OnGUI (IMGUI passes),
// end-of-frame coroutines, and the objects Destroy()ed this frame are destroyed.
// Host entries: RunFrame, PressKey, ClickLabel, TypeText, ScreenText, SetDataPath, SetPersistentDataPath.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class StandIn
    {
        public const float FrameSeconds = 1f / 30f;
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly HashSet<MonoBehaviour> known = new HashSet<MonoBehaviour>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<(Object obj, float due)> destroyQueue = new List<(Object, float)>();
        static readonly List<KeyCode> pendingKeys = new List<KeyCode>();
        static readonly Dictionary<Coroutine, int> lastStep = new Dictionary<Coroutine, int>();


        // ---- host's part ----
        public static void SetDataPath(string path) { Application.dataPath = path; }
        public static void SetPersistentDataPath(string path) { Application.persistentDataPath = path; }
        public static void PressKey(KeyCode key) { lock (pendingKeys) pendingKeys.Add(key); }
        public static bool ClickLabel(string label) { return UIInput.Click(label); }
        public static void TypeText(string text) { UIInput.Type(text); }
        public static List<string> ScreenText() { return UIInput.ScreenText(); }

        public static void RunFrame()
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = FrameSeconds;
            Time.deltaTime = FrameSeconds * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.unscaledTime += FrameSeconds;
            Time.realtimeSinceStartup += FrameSeconds;

            Input.up.Clear();
            foreach (var k in Input.held) Input.up.Add(k);
            Input.held.Clear();
            Input.down.Clear();
            lock (pendingKeys)
            {
                foreach (var k in pendingKeys) { Input.down.Add(k); Input.held.Add(k); Input.up.Remove(k); }
                pendingKeys.Clear();
            }
            UIInput.BeforeUpdate();

            var list = Live();
            foreach (var b in list)
            {
                if (b.started || !b.isActiveAndEnabled) continue;
                b.started = true;
                Lifecycle.Call(b, "Start");
            }
            foreach (var b in list) if (b.started && b.isActiveAndEnabled) Lifecycle.Call(b, "Update");
            StepRoutines(false);
            directors.RemoveAll(d => d == null || !d.Tick());
            foreach (var b in Live()) if (b.started && b.isActiveAndEnabled) Lifecycle.Call(b, "LateUpdate");
            GUIRunner.Run(Live().Where(b => b.isActiveAndEnabled && Lifecycle.Has(b, "OnGUI")).ToList());
            StepRoutines(true);
            RunDestroys();
            Input.down.Clear();
        }

        static List<MonoBehaviour> Live()
        {
            behaviours.RemoveAll(b => { if (b.destroyed) { known.Remove(b); return true; } return false; });
            return behaviours.ToList();
        }
        static readonly List<Playables.PlayableDirector> directors = new List<Playables.PlayableDirector>();
        internal static void Watch(Playables.PlayableDirector d) { if (!directors.Contains(d)) directors.Add(d); }
        internal static void Register(MonoBehaviour b) { if (known.Add(b)) behaviours.Add(b); }

        internal static void QueueDestroy(Object obj, float delay) { destroyQueue.Add((obj, Time.time + delay)); }
        static void RunDestroys()
        {
            var due = destroyQueue.Where(e => e.due <= Time.time).ToList();
            destroyQueue.RemoveAll(e => e.due <= Time.time);
            foreach (var e in due) if (!e.obj.destroyed) e.obj.DestroyNow();
        }

        // ---- coroutines ----
        static readonly object FrameWait = new object();
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.go == null || !owner.go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner, root = routine };
            c.stack.Push(routine);
            Step(c);
            if (!c.done) routines.Add(c);
            return c;
        }
        internal static void StopCoroutine(MonoBehaviour owner, Coroutine c) { if (c != null && c.owner == (object)owner) Finish(c); }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var c in routines.Where(c => c.owner == (object)owner && c.root == routine).ToList()) Finish(c);
        }
        internal static void StopCoroutine(MonoBehaviour owner, string method)
        {
            foreach (var c in routines.Where(c => c.owner == (object)owner && c.root.GetType().Name.StartsWith("<" + method + ">")).ToList()) Finish(c);
        }
        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var c in routines.Where(c => c.owner == (object)owner).ToList()) Finish(c);
        }
        static void Finish(Coroutine c) { c.done = true; c.stack.Clear(); routines.Remove(c); lastStep.Remove(c); }

        static void Step(Coroutine c)
        {
            lastStep[c] = Time.frameCount;
            while (!c.done)
            {
                if (c.stack.Count == 0) { Finish(c); return; }
                var top = c.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(c); return; }
                if (c.done) return;
                if (!moved) { c.stack.Pop(); continue; }
                var cur = top.Current;
                switch (cur)
                {
                    case null: c.waiting = FrameWait; return;
                    case WaitForSeconds ws: c.waiting = ws; c.waitUntil = Time.time + ws.seconds; return;
                    case CustomYieldInstruction cy: if (cy.keepWaiting) { c.waiting = cy; return; } continue;
                    case Coroutine other: if (!other.done) { c.waiting = other; return; } continue;
                    case WaitForEndOfFrame eof: c.waiting = eof; return;
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    default: c.waiting = FrameWait; return;
                }
            }
        }

        static void StepRoutines(bool endOfFrame)
        {
            foreach (var c in routines.ToList())
            {
                if (c.done) continue;
                var o = c.owner;
                if (o == null || o.go == null || !o.go.activeInHierarchy) { Finish(c); continue; }
                bool ready;
                switch (c.waiting)
                {
                    case WaitForEndOfFrame _: ready = endOfFrame; break;
                    case WaitForSeconds _: ready = !endOfFrame && Time.time >= c.waitUntil; break;
                    case CustomYieldInstruction cy: ready = !endOfFrame && !cy.keepWaiting; break;
                    case Coroutine other: ready = !endOfFrame && other.done; break;
                    default: ready = !endOfFrame && lastStep.TryGetValue(c, out var f) && f < Time.frameCount; break;
                }
                if (ready) Step(c);
            }
        }
    }
}
