// Stand-in for the Unity engine: objects, game objects, components, transforms, time, input and the frame loop.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    /// <summary>Base of every engine object. A destroyed object compares equal to null, as in Unity.</summary>
    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        private string objName = "";
        internal bool destroyed;
        public HideFlags hideFlags;

        public Object() { live.Add(this); }

        public virtual string name { get { return objName; } set { objName = value; } }

        internal static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return o is Object u ? this == u : o == null && IsNull(this); }
        public override int GetHashCode() { return base.GetHashCode(); }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        /// <summary>Destroys at once (the real engine waits for the end of the frame).</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.Kill();
        }

        /// <summary>
        /// This method does nothing in this stub; in Unity it keeps the root object alive when a
        /// new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal void Kill() { live.Remove(this); destroyed = true; }

        /// <summary>Copy of an object: a GameObject tree with its components, a material with its properties.</summary>
        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null); }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject g)
            {
                return (T)(Object)GameObject.CloneTree(g, parent);
            }
            if (original is Component comp)
            {
                var map = new Dictionary<Object, Object>();
                GameObject copy = GameObject.CloneTree(comp.gameObject, parent, map);
                return (T)map[comp];
            }
            return (T)original.CloneObject();
        }

        /// <summary>A plain copy of a non-scene object; Material overrides it to copy its property table.</summary>
        internal virtual Object CloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            live.Add(copy);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// In this stub, setting enabled only decides whether the frame loop runs the script. In
        /// Unity, enabled is a property whose setter also sends OnEnable or OnDisable.
        /// </summary>
        public bool enabled = true;
    }

    /// <summary>Script component. EngineLoop.Frame calls its FixedUpdate, Update and LateUpdate; Awake runs when it is added.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> all = new List<MonoBehaviour>();
        internal bool awoken;

        public MonoBehaviour() { all.Add(this); }

        internal void CallAwake()
        {
            if (awoken || destroyed || !gameObject.activeInHierarchy) return;
            // Awake is the only lifecycle message this stub sends on activation. Unity also sends
            // OnEnable, then Start before the first Update, and OnDestroy when the object is
            // destroyed; none of these reach scripts here.
            awoken = true;
            EngineLoop.Send(this, "Awake");
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        private bool selfActive = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform { get; internal set; }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return selfActive; } }
        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !selfActive) return false;
                Transform p = transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        /// <summary>
        /// Deactivating changes nothing else in this stub. In Unity, SetActive also sends OnEnable
        /// or OnDisable to the scripts whose state changes.
        /// </summary>
        public void SetActive(bool value)
        {
            selfActive = value;
            if (value) AwakeTree();
        }

        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb) mb.CallAwake();
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.AwakeTree();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            // A UI object gets a RectTransform in place of its Transform, as the engine does.
            if (type == typeof(RectTransform) || NeedsRect(type))
            {
                if (!(transform is RectTransform)) ReplaceTransform(new RectTransform());
                if (type == typeof(RectTransform)) return transform;
            }
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb) mb.CallAwake();
            return c;
        }

        private static bool NeedsRect(Type type)
        {
            return typeof(Canvas).IsAssignableFrom(type) || typeof(UnityEngine.EventSystems.UIBehaviour).IsAssignableFrom(type);
        }

        private void ReplaceTransform(RectTransform rt)
        {
            Transform old = transform;
            rt.gameObject = this;
            rt.children.AddRange(old.children);
            foreach (Transform ch in rt.children) ch.parentT = rt;
            if (old.parentT != null)
            {
                int i = old.parentT.children.IndexOf(old);
                old.parentT.children[i] = rt;
                rt.parentT = old.parentT;
            }
            rt.localPosition = old.localPosition;
            rt.localRotation = old.localRotation;
            rt.localScale = old.localScale;
            components[components.IndexOf(old)] = rt;
            transform = rt;
            old.Kill();
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is Transform t && transform == null) transform = t;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Transform) throw new InvalidOperationException("Can't destroy Transform component.");
            components.Remove(c);
            c.Kill();
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            transform.SetParent(null, false);
            foreach (Component c in components) c.Kill();
            Kill();
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t && !c.destroyed) return t;
            return default(T);
        }

        /// <summary>Every live component of that type, in the order added (how the event system finds a click's handlers).</summary>
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components)
                if (c is T t && !c.destroyed) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        /// <summary>Deep copy of a tree: components are field-by-field copies, references inside the tree point at the copies.</summary>
        internal static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map = null)
        {
            map = map ?? new Dictionary<Object, Object>();
            GameObject copy = CopyObjects(src, map);
            foreach (var pair in map)
            {
                if (!(pair.Value is Component c)) continue;
                for (Type t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out Object repl)) f.SetValue(c, repl);
            }
            copy.transform.parentT = null;
            copy.transform.SetParent(parent, false);
            copy.AwakeTree();
            return copy;
        }

        private static GameObject CopyObjects(GameObject src, Dictionary<Object, Object> map)
        {
            var copy = (GameObject)src.MemberwiseClone();
            copy.components = new List<Component>();
            live.Add(copy);
            map[src] = copy;
            foreach (Component c in src.components)
            {
                var cc = (Component)c.CloneObject();
                if (cc is Transform tc) { tc.children = new List<Transform>(); copy.transform = tc; }
                if (cc is MonoBehaviour mb) { mb.awoken = false; MonoBehaviour.all.Add(mb); }
                copy.components.Add(cc);
                cc.gameObject = copy;
                map[c] = cc;
            }
            foreach (Transform child in src.transform.children)
            {
                GameObject childCopy = CopyObjects(child.gameObject, map);
                childCopy.transform.parentT = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }
    }

    public class Transform : Component
    {
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();
        private Vector3 localPos;
        public virtual Vector3 localPosition { get { return localPos; } set { localPos = value; } }
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return parentT != null && !parentT.destroyed ? parentT : null; } }

        /// <summary>Re-parents keeping the local position (every caller passes worldPositionStays false).</summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            // worldPositionStays is ignored in this stub, so the local position, rotation and
            // scale are never changed. Unity, given true, recomputes them so the world pose stays
            // the same.
            if (parentT != null) parentT.children.Remove(this);
            parentT = p;
            if (p != null) p.children.Add(this);
            if (p != null) gameObject.AwakeTree();
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 ps = parent != null ? parent.lossyScale : Vector3.one;
                return new Vector3(localScale.x * ps.x, localScale.y * ps.y, localScale.z * ps.z);
            }
        }

        public void SetAsLastSibling()
        {
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Add(this);
        }

        /// <summary>Child by name; a path with '/' walks down several levels.</summary>
        public Transform Find(string path)
        {
            Transform cur = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in cur.children)
                    if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }
    }

    /// <summary>UI transform: anchors, pivot and size relative to the parent's rectangle.</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        /// <summary>Stored as in the engine; localPosition follows from it and the anchors.</summary>
        public Vector2 anchoredPosition;
        private float z;

        public override Vector3 localPosition
        {
            get { Vector2 p = anchoredPosition + AnchorOffset(); return new Vector3(p.x, p.y, z); }
            set { anchoredPosition = new Vector2(value.x, value.y) - AnchorOffset(); z = value.z; }
        }

        /// <summary>Where the anchor reference point (the pivot-weighted point between the anchors) sits in the parent's local space.</summary>
        private Vector2 AnchorOffset()
        {
            if (!(parent is RectTransform prt)) return Vector2.zero;
            Rect pr = prt.rect;
            Vector2 lo = new Vector2(pr.x + anchorMin.x * pr.width, pr.y + anchorMin.y * pr.height);
            Vector2 hi = new Vector2(pr.x + anchorMax.x * pr.width, pr.y + anchorMax.y * pr.height);
            return new Vector2(lo.x + (hi.x - lo.x) * pivot.x, lo.y + (hi.y - lo.y) * pivot.y);
        }

        public Rect rect
        {
            get
            {
                Vector2 size;
                if (parent is RectTransform prt)
                {
                    Rect pr = prt.rect;
                    size = new Vector2(sizeDelta.x + (anchorMax.x - anchorMin.x) * pr.width,
                                       sizeDelta.y + (anchorMax.y - anchorMin.y) * pr.height);
                }
                else
                {
                    // A root canvas covers the screen, in canvas units.
                    Canvas c = gameObject.GetComponent<Canvas>();
                    size = c != null ? new Vector2(Screen.width, Screen.height) / c.scaleFactor : sizeDelta;
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    public static class Time
    {
        public static float deltaTime;
        public static float time;
        public static float unscaledTime;
        public static float realtimeSinceStartup;
        public static int frameCount;
    }

    public enum KeyCode { None = 0, Escape = 27 }

    /// <summary>Keyboard state. The host presses a key with PressKey; GetKeyDown sees it during the next frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> pending = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        /// <summary>Host API: the key counts as pressed during the next EngineLoop.Frame only.</summary>
        public static void PressKey(KeyCode key) { pending.Add(key); }

        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }

        internal static void BeginFrame() { down.Clear(); down.UnionWith(pending); pending.Clear(); }
        internal static void EndFrame() { down.Clear(); }
    }

    public static class Screen
    {
        /// <summary>
        /// These are plain writable fields starting at 1920 by 1080. In Unity, Screen.width and
        /// Screen.height are read-only and report the actual window size.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Object.live) if (o is T t && !o.destroyed) list.Add(t);
            return list.ToArray();
        }
    }

    /// <summary>Random numbers from a fixed seed, so runs repeat.</summary>
    public static class Random
    {
        private static readonly System.Random rng = new System.Random(0);
        public static float Range(float min, float max) { return min + (float)rng.NextDouble() * (max - min); }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        /// <summary>Raised once a frame by EngineLoop.Frame, after all Update and LateUpdate calls.</summary>
        public static event WillRenderCanvases willRenderCanvases;

        public RenderMode renderMode;
        public bool overrideSorting;
        public int sortingOrder;

        /// <summary>1, or what a CanvasScaler on the same object derives from the screen size.</summary>
        public float scaleFactor
        {
            get
            {
                var scaler = gameObject.GetComponent<UnityEngine.UI.CanvasScaler>();
                return scaler != null ? scaler.ScaleFor(Screen.width, Screen.height) : 1f;
            }
        }

        internal static void RaiseWillRender() { willRenderCanvases?.Invoke(); }
    }

    /// <summary>Host API of the stand-in: runs one engine frame.</summary>
    public static class EngineLoop
    {
        public const float Step = 1f / 60f;
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>A parameterless instance method of that name (any visibility) on the type or a base, or null.</summary>
        internal static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messages[(type, name)] = m;
            return m;
        }

        /// <summary>Advances Time by a fixed step, calls FixedUpdate (one fixed step a frame), Update then LateUpdate on every
        /// active, enabled MonoBehaviour, raises Canvas.willRenderCanvases, then clears the keys pressed for this frame.</summary>
        public static void Frame()
        {
            Time.deltaTime = Step;
            Time.frameCount++;
            // In this stub, time, unscaledTime and realtimeSinceStartup all equal frameCount times
            // the fixed step, so frame 60 gives exactly 1.0. In Unity, realtimeSinceStartup
            // follows the wall clock and unscaledTime follows real frame times.
            Time.time = Time.unscaledTime = Time.realtimeSinceStartup = Time.frameCount * Step;
            Input.BeginFrame();
            MonoBehaviour.all.RemoveAll(b => b.destroyed);
            Run("FixedUpdate");
            Run("Update");
            Run("LateUpdate");
            Canvas.RaiseWillRender();
            Input.EndFrame();
        }

        private static void Run(string message)
        {
            foreach (MonoBehaviour b in MonoBehaviour.all.ToArray())
            {
                if (b.destroyed || b.gameObject == null || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                Send(b, message);
            }
        }

        /// <summary>Calls the message method if the script has one; an exception in it is logged and the
        /// engine goes on, as Unity does.</summary>
        internal static void Send(MonoBehaviour b, string message)
        {
            MethodInfo m = Message(b.GetType(), message);
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error:Unity] " + b.GetType().Name + "." + message + ": " + e.InnerException); }
        }
    }
}
