// Stand-in for Unity's object model, not Unity: GameObjects with components and a transform tree,
// Unity's "destroyed equals null" rule, messages sent by name, and a frame step the host drives
// (Start, Update, coroutines, end-of-frame destroys).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        public string name { get; set; } = "";

        /// <summary>Takes effect at the end of the current frame, as in Unity.</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null) Frames.PendingDestroy.Add(obj);
        }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject(string name, params System.Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            m_components.Add(transform);
            Frames.Objects.Add(this);
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only pending Awake calls run here; Unity would also send OnEnable and OnDisable as
        /// activity changes, and this stub never sends either.
        /// </summary>
        public void SetActive(bool value)
        {
            m_active = value;
            if (activeInHierarchy) AwakeTree();
        }

        private void AwakeTree()
        {
            foreach (var b in m_components.OfType<MonoBehaviour>().ToList()) b.AwakeOnce();
            foreach (Transform child in transform) if (child.gameObject.activeSelf) child.gameObject.AwakeTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Runs the component's Awake at once when the object is active, as Unity does.</summary>
        public Component AddComponent(System.Type type)
        {
            var component = (Component)System.Activator.CreateInstance(type, true);
            component.gameObject = this;
            m_components.Add(component);
            if (component is MonoBehaviour b && activeInHierarchy) b.AwakeOnce();
            return component;
        }

        public T GetComponent<T>() => (T)(object)m_components.FirstOrDefault(c => c is T && !c.m_destroyed);

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var found = GetComponent<T>();
            if (found != null) return found;
            foreach (Transform child in transform)
            {
                found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        /// <summary>Calls the named method on every component that has it, as Unity's physics events do.</summary>
        public void SendMessage(string methodName, object value)
        {
            foreach (var c in m_components.ToList()) Frames.Call(c, methodName, value);
        }

        /// <summary>
        /// OnDestroy goes to every component, even on objects that were never active, while Unity
        /// calls it only for objects that were active and sends OnDisable first.
        /// </summary>
        internal void DestroyNow()
        {
            if (m_destroyed) return;
            foreach (Transform child in transform) child.gameObject.DestroyNow();
            foreach (var c in m_components) { Frames.Call(c, "OnDestroy"); c.m_destroyed = true; }
            m_destroyed = true;
            transform.SetParent(null);
            Frames.Objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> m_children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Vector3 position
        {
            // No scale exists here, so world position is the parent's position plus its rotation
            // applied to the local offset; Unity also applies the parents' scale.
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var pos = position;
            var rot = rotation;
            parent?.m_children.Remove(this);
            parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        /// <summary>
        /// Only a direct child with that exact name is found; Unity's Find also follows paths such
        /// as "A/B".
        /// </summary>
        public Transform Find(string n) => m_children.FirstOrDefault(c => c.gameObject.name == n);
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
        /// <summary>
        /// Size is sizeDelta alone; Unity adds the parent's extent between the anchors, so the two
        /// agree only when the anchors coincide.
        /// </summary>
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class Collider : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        private bool m_awoken;
        internal bool m_started;

        internal void AwakeOnce()
        {
            if (m_awoken) return;
            m_awoken = true;
            Frames.Call(this, "Awake");
        }

        /// <summary>Runs the routine up to its first yield now, then from the frame step on.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Starts even on an inactive object, where Unity refuses with an error.
            var coroutine = new Coroutine { m_owner = this, m_routine = routine };
            Frames.Advance(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal float m_resumeAt;
        internal int m_yieldFrame;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) => m_seconds = seconds;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// The host's frame loop: each step advances Time, calls Start once and then Update on the active
    /// behaviours, resumes due coroutines, ends the frame's key presses and applies destroys.
    /// </summary>
    public static class Frames
    {
        public static float StepSeconds = 0.02f;
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly List<Coroutine> Routines = new List<Coroutine>();

        public static void Step()
        {
            Time.deltaTime = StepSeconds;
            Time.time += StepSeconds;
            Time.frameCount++;
            var behaviours = Objects.Where(o => o.activeInHierarchy)
                .SelectMany(o => o.m_components.OfType<MonoBehaviour>()).ToList();
            foreach (var b in behaviours.Where(b => !b.m_started && b.enabled && !b.m_destroyed))
            {
                b.m_started = true;
                Call(b, "Start");
            }
            foreach (var b in behaviours.Where(b => b.enabled && !b.m_destroyed && b.gameObject.activeInHierarchy)) Call(b, "Update");
            foreach (var c in Routines.ToList())
            {
                if (c.m_owner.m_destroyed || !c.m_owner.gameObject.activeInHierarchy) Routines.Remove(c);
                else if (Time.frameCount > c.m_yieldFrame && Time.time >= c.m_resumeAt - 1e-4f) Advance(c);
            }
            Input.EndFrame();
            global::ZInput.EndFrame();
            foreach (var o in PendingDestroy.ToList())
            {
                if (o is GameObject go) go.DestroyNow();
                else if (o is Component c) { c.gameObject.m_components.Remove(c); c.m_destroyed = true; }
                else o.m_destroyed = true;
            }
            PendingDestroy.Clear();
        }

        public static void Run(float seconds)
        {
            var end = Time.time + seconds;
            while (Time.time < end - 1e-4f) Step();
        }

        internal static void Advance(Coroutine c)
        {
            Routines.Remove(c);
            if (!c.m_routine.MoveNext()) return;
            c.m_yieldFrame = Time.frameCount;
            // Any other yielded value, including a nested Coroutine or IEnumerator that Unity
            // would wait for, resumes on the next frame here.
            c.m_resumeAt = Time.time + (c.m_routine.Current is WaitForSeconds w ? w.m_seconds : 0f);
            Routines.Add(c);
        }

        /// <summary>Calls a message method by name, whatever its visibility, as Unity does.</summary>
        internal static void Call(object target, string method, params object[] args)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, args.Select(a => a?.GetType() ?? typeof(object)).ToArray(), null);
                if (m == null) continue;
                try { m.Invoke(target, args); }
                catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return;
            }
        }
    }
}
