// Stand-in for the engine's object model (UnityEngine): objects, game objects, components,
// transforms, behaviours and coroutines, run by the host's frame loop. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave = 61 }

    public class Object
    {
        internal bool m_destroyed;
        private string _name = "";
        public HideFlags hideFlags;

        public virtual string name { get => _name; set => _name = value; }

        // A destroyed object compares equal to null and is false as a bool, as in the engine.
        private static bool Dead(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && Dead(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Any other Object type throws here, while Unity can also copy a component, cloning its
        /// whole GameObject and returning the copy's matching component.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object =>
            original is GameObject go ? (T)(Object)Clone(go, null) : throw new NotSupportedException("Instantiate copies GameObjects only");

        /// <summary>
        /// worldPositionStays is ignored: the copy keeps the original's local position and scale
        /// under the new parent, as Unity does only when the flag is false.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays) => Clone(original, parent);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Clone(original, null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }

        public static void Destroy(Object obj, float t = 0f) => Engine.DestroyLater(obj, t);

        public static void DestroyImmediate(Object obj)
        {
            // A Transform falls through to the last branch and is only flagged as destroyed while
            // staying attached; Unity refuses to destroy a Transform.
            if (obj is GameObject go) go.Kill();
            else if (obj is Component c && !(c is Transform)) c.gameObject.RemoveComponent(c);
            else if (obj != null) obj.m_destroyed = true;
        }

        /// <summary>
        /// Empty here; in Unity this keeps the object alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        // Copies the tree with its components; fields that point into the copied tree are pointed
        // at the copies.
        private static GameObject Clone(GameObject original, Transform parent)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(original, map);
            foreach (Object o in map.Values)
                if (o is Component c && !(c is Transform))
                    Remap(c, map);
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localScale = original.transform.localScale;
            // Only Awake is sent to the copy's behaviours; Unity also sends OnEnable to the
            // enabled ones on an active copy.
            copy.WakeTree();
            return copy;
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.m_activeSelf = src.m_activeSelf;
            map[src] = copy;
            Transform st = src.transform, ct = copy.transform;
            ct.CopyPose(st);
            map[st] = ct;
            foreach (Component c in src.Components)
            {
                if (c is Transform) continue;
                Component cc = (Component)c.MemberwiseCloneObject();
                cc.Attach(copy);
                map[c] = cc;
            }
            foreach (Transform child in st.Children)
            {
                GameObject cg = CloneTree(child.gameObject, map);
                cg.transform.SetParent(ct, false);
            }
            return copy;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType.IsValueType) continue;
                    object v = f.GetValue(c);
                    if (v is Object o && map.TryGetValue(o, out Object to)) f.SetValue(c, to);
                    else if (v is Object[] arr)
                        f.SetValue(c, arr.Select(e => e != null && map.TryGetValue(e, out Object m) ? m : e).ToArray().CastTo(f.FieldType));
                }
        }

        internal object MemberwiseCloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            copy.m_destroyed = false;
            if (copy is Behaviour b) b.m_awake = false;
            return copy;
        }

        public override string ToString() => name;
    }

    internal static class ArrayCast
    {
        internal static object CastTo(this Object[] items, Type arrayType)
        {
            Array a = Array.CreateInstance(arrayType.GetElementType(), items.Length);
            Array.Copy(items, a, items.Length);
            return a;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool m_activeSelf = true;
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.Attach(this);
            Engine.Objects.Add(this);
            foreach (Type t in components)
                if (t != typeof(RectTransform) && t != typeof(Transform))
                    AddComponent(t);
        }

        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            List<Behaviour> before = Live();
            m_activeSelf = value;
            List<Behaviour> after = Live();
            foreach (Behaviour b in before.Except(after)) Engine.Send(b, "OnDisable");
            WakeTree();
            foreach (Behaviour b in after.Except(before)) Engine.Send(b, "OnEnable");
        }

        // Wakes every object of the tree that is now active.
        internal void WakeTree()
        {
            foreach (GameObject g in GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList()) g.WakeAll();
        }

        private List<Behaviour> Live() =>
            GetComponentsInChildren<Behaviour>(true).Where(b => b.enabled && b.gameObject.activeInHierarchy).ToList();

        internal void WakeAll()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in Components.ToList())
                if (c is Behaviour b && !b.m_awake) { b.m_awake = true; Engine.Send(b, "Awake"); }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            if (c is Behaviour b && activeInHierarchy)
            {
                b.m_awake = true;
                Engine.Send(b, "Awake");
                if (b.enabled && !b.m_destroyed) Engine.Send(b, "OnEnable");
            }
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            Retire(c, activeInHierarchy);
            Components.Remove(c);
        }

        // A component's end: disabled if it was live, told it is destroyed, then dead.
        private static void Retire(Component c, bool active)
        {
            if (c is Behaviour b && b.enabled && active) Engine.Send(b, "OnDisable");
            // OnDestroy goes to every behaviour, even one never awakened; Unity sends it only to
            // components whose object was once active.
            if (c is Behaviour) Engine.Send(c, "OnDestroy");
            c.m_destroyed = true;
        }

        internal void Kill()
        {
            if (m_destroyed) return;
            foreach (Transform child in transform.Children.ToList()) child.gameObject.Kill();
            bool active = activeInHierarchy;
            foreach (Component c in Components.ToList()) Retire(c, active);
            transform.SetParent(null, false);
            m_destroyed = true;
            Engine.Objects.Remove(this);
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault(c => (c as Object) != null);

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool inactive, List<T> found)
        {
            if (!inactive && !go.activeInHierarchy) return;
            found.AddRange(go.Components.OfType<T>());
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, inactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        private GameObject _go;
        internal void Attach(GameObject go) { _go = go; go.Components.Add(this); }
        public GameObject gameObject => _go;
        public Transform transform => _go.transform;
        public override string name { get => _go.name; set => _go.name = value; }
        public T GetComponent<T>() => _go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        internal bool m_awake;
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy && m_awake) Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// The routine's first step runs even when the object is inactive, where Unity refuses to
        /// start it; Resume then drops it on the next frame.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal float WakeAt;
        internal bool EndOfFrame;
        internal int Frame;
    }

    public sealed class WaitForSecondsRealtime
    {
        public float waitTime;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public sealed class WaitForEndOfFrame { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;

        internal void CopyPose(Transform t) { localPosition = t.localPosition; localScale = t.localScale; localRotation = t.localRotation; }

        public Transform parent => _parent;
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        /// <summary>
        /// worldPositionStays is ignored and local values are always kept, whereas Unity by default
        /// keeps the world pose and changes the local values.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (_parent != null) _parent.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at.Children.FirstOrDefault(c => c.name == part);
                if (at == null) return null;
            }
            return at;
        }

        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Max(0, Math.Min(index, _parent.Children.Count)), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (t == p) return true;
            return false;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        /// <summary>
        /// Rotation is not applied, unlike Unity's TransformPoint: the point is only scaled and
        /// offset, so position and lossyScale ignore rotation too.
        /// </summary>
        public Vector3 TransformPoint(Vector3 local) => position + Vector3.Scale(lossyScale, local);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set
            {
                if (_parent == null) { localPosition = value; return; }
                Vector3 s = _parent.lossyScale, d = value - _parent.position;
                localPosition = new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
            }
        }

        /// <summary>
        /// Reads and writes the local rotation; Unity's rotation is the world rotation, combined
        /// with every parent's.
        /// </summary>
        public Quaternion rotation { get => localRotation; set => localRotation = value; }
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// Plain storage: rect uses only sizeDelta and pivot, whereas in Unity the anchors and
        /// offsets also shape the rect.
        /// </summary>
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax;
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
            corners[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0f));
            corners[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
            corners[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0f));
        }
    }

    // The frame loop: time, Update, coroutines and delayed destroys, driven by the host.
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<Coroutine> Routines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> Doomed = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static int _frame;

        internal static void Send(Component c, string message)
        {
            Type type = c.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
            }
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine { Owner = owner, Routine = routine };
            Routines.Add(co);
            Step(co);
            return co;
        }

        private static void Step(Coroutine co)
        {
            bool more;
            try { more = co.Routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more) { Routines.Remove(co); return; }
            object y = co.Routine.Current;
            // Any yield other than these two resumes on the next frame, so a yielded Coroutine or
            // IEnumerator is not waited for as it is in Unity.
            co.EndOfFrame = y is WaitForEndOfFrame;
            co.WakeAt = y is WaitForSecondsRealtime w ? Time.unscaledTime + w.waitTime : 0f;
            co.Frame = _frame;
        }

        internal static void DestroyLater(Object obj, float t)
        {
            if (obj != null) Doomed.Add((obj, Time.unscaledTime + t));
        }

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Frame(float dt)
        {
            _frame++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            foreach (Behaviour b in All<Behaviour>().Where(b => b.gameObject.activeInHierarchy).ToList())
                if (b.enabled && b.gameObject != null && b.gameObject.activeInHierarchy && !b.m_destroyed) Send(b, "Update");
            Resume(co => !co.EndOfFrame && co.Frame < _frame && Time.unscaledTime >= co.WakeAt);
            Resume(co => co.EndOfFrame);
            foreach ((Object obj, float at) in Doomed.Where(d => d.at <= Time.unscaledTime).ToList())
            {
                Doomed.Remove((obj, at));
                Object.DestroyImmediate(obj);
            }
            Input.EndFrame();
        }

        private static void Resume(Func<Coroutine, bool> due)
        {
            foreach (Coroutine co in Routines.ToList())
            {
                if (co.Owner == null || !co.Owner.gameObject.activeInHierarchy) { Routines.Remove(co); continue; }
                if (due(co)) Step(co);
            }
        }

        /// <summary>Runs frames for the given seconds.</summary>
        public static void Run(float seconds, float dt = 1f / 30f)
        {
            for (float t = 0f; t < seconds; t += dt) Frame(dt);
        }

        /// <summary>Every live object of a type, for the engine's look-ups.</summary>
        internal static IEnumerable<T> All<T>() => Objects.ToList().SelectMany(g => g.Components.OfType<T>());
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 1f / 30f;
    }

    public static class Resources
    {
        /// <summary>
        /// Only components attached to GameObjects not yet destroyed are found, so asking for
        /// GameObject, Material or another non-component type gives an empty array, unlike Unity,
        /// which also returns those objects and loaded assets.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.All<T>().ToArray();
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.Error.WriteLine("[Exception] " + e);
    }
}
