// Stand-in of the Unity engine (not Unity): Transform and RectTransform (hierarchy and plain TRS math),
// and Object.Instantiate's cloning of a hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPosField;
        internal virtual Vector3 LocalPos { get { return localPosField; } set { localPosField = value; } }
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        protected internal Transform() { }

        internal void CopyFrom(Transform o)
        {
            var lp = o.LocalPos;
            parentT = o.parentT;
            LocalPos = lp; localRot = o.localRot; localScl = o.localScl;
            if (parentT != null) { int i = parentT.children.IndexOf(o); if (i >= 0) parentT.children[i] = this; }
            foreach (var ch in o.children) { children.Add(ch); ch.parentT = this; }
            o.children.Clear();
            o.parentT = null;
        }

        public Transform parent { get { return parentT; } set { SetParent(value, true); } }
        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= children.Count) throw new UnityException("Transform child out of bounds");
            return children[index];
        }
        public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }

        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            bool wasActive = gameObject != null && gameObject.activeInHierarchy;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = parentT != null ? parentT.lossyScale : Vector3.one;
                localScl = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            if (p != null && gameObject != null && p.gameObject != null) gameObject.scene = p.gameObject.scene;
            if (gameObject != null && gameObject.activeInHierarchy != wasActive) Lifecycle.SyncTree(gameObject);
        }
        static float Div(float a, float b) { return b == 0f ? a : a / b; }
        internal void SetParentRaw(Transform p)
        {
            if (parentT != null) parentT.children.Remove(this);
            parentT = p;
            if (p != null) p.children.Add(this);
        }

        /// <summary>
        /// A root object always gives 0 here, and SetSiblingIndex leaves it in place; Unity orders
        /// root objects within their scene and reports that position.
        /// </summary>
        public int GetSiblingIndex() { return parentT != null ? parentT.children.IndexOf(this) : 0; }
        public void SetSiblingIndex(int index)
        {
            if (parentT == null) return;
            var l = parentT.children;
            l.Remove(this);
            l.Insert(Math.Max(0, Math.Min(index, l.Count)), this);
        }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parentT) if (t == p) return true;
            return false;
        }
        public Transform Find(string n)
        {
            if (n == null) return null;
            var parts = n.Split('/');
            Transform cur = this;
            foreach (var part in parts)
            {
                if (part.Length == 0) continue;
                cur = cur.children.FirstOrDefault(c => c.name == part);
                if (cur == null) return null;
            }
            return cur;
        }

        public Vector3 localPosition { get { return LocalPos; } set { LocalPos = value; } }
        public Quaternion localRotation { get { return localRot; } set { localRot = value; } }
        public Vector3 localScale { get { return localScl; } set { localScl = value; } }
        public Vector3 localEulerAngles { get { return localRot.eulerAngles; } set { localRot = Quaternion.Euler(value); } }
        public Vector3 position
        {
            get { return parentT != null ? parentT.TransformPoint(LocalPos) : LocalPos; }
            set { LocalPos = parentT != null ? parentT.InverseTransformPoint(value) : value; }
        }
        public Quaternion rotation
        {
            get { return parentT != null ? parentT.rotation * localRot : localRot; }
            set { localRot = parentT != null ? Quaternion.Inverse(parentT.rotation) * value : value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        /// <summary>
        /// Scales are multiplied axis by axis, and the rotations along the chain are ignored; Unity
        /// derives lossyScale from the world matrix, so under a rotated parent with uneven scale it
        /// gives other values.
        /// </summary>
        public Vector3 lossyScale { get { return parentT != null ? Vector3.Scale(parentT.lossyScale, localScl) : localScl; } }

        public Vector3 TransformPoint(Vector3 p)
        {
            var w = localRot * Vector3.Scale(localScl, p) + LocalPos;
            return parentT != null ? parentT.TransformPoint(w) : w;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var l = parentT != null ? parentT.InverseTransformPoint(p) : p;
            var r = Quaternion.Inverse(localRot) * (l - LocalPos);
            return new Vector3(Div(r.x, localScl.x), Div(r.y, localScl.y), Div(r.z, localScl.z));
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        // localPosition follows from the anchors: the anchor point in the parent's rect plus anchoredPosition.
        Vector2 AnchorReference()
        {
            var p = parent as RectTransform;
            if (p == null) return Vector2.zero;
            var pr = p.rect;
            return new Vector2(pr.x + pr.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                               pr.y + pr.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
        }
        internal override Vector3 LocalPos
        {
            get { var a = AnchorReference() + anchoredPosition; return new Vector3(a.x, a.y, localPosField.z); }
            set { anchoredPosition = new Vector2(value.x, value.y) - AnchorReference(); localPosField = new Vector3(0f, 0f, value.z); }
        }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        Vector2 ParentSize()
        {
            var p = parent as RectTransform;
            if (p == null) return new Vector2(Screen.width, Screen.height);
            return p.rect.size;
        }
        public Rect rect
        {
            get
            {
                var ps = ParentSize();
                var size = new Vector2(ps.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, ps.y * (anchorMax.y - anchorMin.y) + sizeDelta.y);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                var offset = value - (anchoredPosition - Vector2.Scale(sizeDelta, pivot));
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                var offset = value - (anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot));
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var ps = ParentSize();
            var sd = sizeDelta;
            int i = (int)axis;
            sd[i] = size - ps[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = sd;
        }
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }

    static class Cloner
    {
        static readonly HashSet<string> standInAssemblies = new HashSet<string> { "Unity", "Game", "Netcode", "BepInEx", "Steamworks", "Odin" };

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var so = original.CloneShell();
                so.name = original.name + "(Clone)";
                return so;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = CopyTree(srcGo, map);
            copy.name = srcGo.name + "(Clone)";
            foreach (var pair in map.ToList())
                if (pair.Key is Component sc) FixFields(sc, (Component)pair.Value, map);
            var tr = copy.transform;
            if (parent != null) tr.SetParentRaw(parent);
            if (pos.HasValue) tr.position = pos.Value;
            else if (parent != null && worldStays) tr.position = srcGo.transform.position;
            if (rot.HasValue) tr.rotation = rot.Value;
            if (parent != null) copy.scene = parent.gameObject.scene;
            Lifecycle.SyncTree(copy);
            return (Object)map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var g = new GameObject(true);
            g.name = src.name;
            g.layer = src.layer; g.tag = src.tag; g.hideFlags = src.hideFlags; g.scene = src.scene;
            map[src] = g;
            if (!src.activeSelf) g.SetActiveRaw(false);
            foreach (var c in src.components)
            {
                if (c.destroyed) continue;
                Component nc;
                if (c is Transform t)
                {
                    var nt = (Transform)Activator.CreateInstance(t.GetType(), true);
                    nc = nt;
                }
                else nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.go = g;
                g.components.Add(nc);
                map[c] = nc;
            }
            foreach (var ch in src.transform.children)
            {
                var cg = CopyTree(ch.gameObject, map);
                cg.transform.SetParentRaw(g.transform);
            }
            return g;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] Fields(Type t)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(t, out var f)) return f;
                var list = new List<FieldInfo>();
                for (var k = t; k != null && k != typeof(Object); k = k.BaseType)
                    list.AddRange(k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                f = list.Where(x => x.DeclaringType != typeof(Component) && x.DeclaringType != typeof(MonoBehaviour)
                    && !(x.DeclaringType == typeof(Transform) && x.Name == "children")).ToArray();
                fieldCache[t] = f;
                return f;
            }
        }

        /// <summary>
        /// Every instance field declared in the listed assemblies counts as serialized, private and
        /// readonly ones included; Unity copies only serialized fields: public or [SerializeField],
        /// and not [NonSerialized].
        /// </summary>
        static bool Serialized(FieldInfo f)
        {
            if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly && !standInAssemblies.Contains(f.DeclaringType.Assembly.GetName().Name)) return false;
            if (standInAssemblies.Contains(f.DeclaringType.Assembly.GetName().Name)) return true;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true);
        }

        static void FixFields(Component src, Component dst, Dictionary<object, object> map)
        {
            foreach (var f in Fields(src.GetType()))
            {
                if (src is Transform && f.Name == "parentT") continue;
                if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                // UnityEvent fields keep whatever the new component's constructor gave them, so
                // their persistent listeners are not copied; Unity serializes UnityEvents, and the
                // clone keeps its listeners, with targets inside the copied hierarchy remapped.
                if (typeof(Events.UnityEventBase).IsAssignableFrom(f.FieldType)) continue;
                if (src is Behaviour && f.DeclaringType == typeof(Behaviour)) { f.SetValue(dst, f.GetValue(src)); continue; }
                if (!Serialized(f)) continue;
                f.SetValue(dst, Map(f.GetValue(src), map));
            }
        }

        static object Map(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (map.TryGetValue(v, out var m)) return m;
            if (v is Array arr)
            {
                var na = (Array)arr.Clone();
                if (!arr.GetType().GetElementType().IsValueType)
                    for (int i = 0; i < na.Length; i++) na.SetValue(Map(na.GetValue(i), map), i);
                return na;
            }
            var t = v.GetType();
            // An object of a non-generic class, such as a [Serializable] class held in a field, is
            // returned as is, so the clone shares it with the original; Unity gives the clone its
            // own copy of such serialized objects.
            if (!t.IsGenericType) return v;
            var def = t.GetGenericTypeDefinition();
            if (def == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var x in (IList)v) nl.Add(Map(x, map));
                return nl;
            }
            // Dictionary and HashSet fields are copied here with their contents remapped; Unity
            // does not serialize these types, so its clone keeps only what the constructor and
            // field initializers set.
            if (def == typeof(Dictionary<,>))
            {
                var nd = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry e in (IDictionary)v) nd[Map(e.Key, map)] = Map(e.Value, map);
                return nd;
            }
            if (def == typeof(HashSet<>))
            {
                var ns = Activator.CreateInstance(t);
                var add = t.GetMethod("Add");
                foreach (var x in (IEnumerable)v) add.Invoke(ns, new[] { Map(x, map) });
                return ns;
            }
            return v;
        }
    }
}
