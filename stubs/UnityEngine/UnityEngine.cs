// Stand-in for Unity's UnityEngine (Unity, the host, is not on these machines): only the members that the game's
// scripts, host/ and the tests call, doing what Unity's documentation says, and Frames, the frame loop for the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Tests")]

namespace UnityEngine {
    public class Object {
        internal bool destroyed;
        static readonly List<Object> pending = new List<Object>();

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public static bool operator ==(Object a, Object b) { return IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return this == other as Object; }
        public override int GetHashCode() { return base.GetHashCode(); }

        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null); }

        // Clones the whole GameObject; references into the cloned hierarchy point at the clone's own parts.
        public static T Instantiate<T>(T original, Transform parent) where T : Object {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject clone = Copy(source, parent, map);
            foreach (var pair in map) {
                // Copies only public fields declared on MonoBehaviour classes; Unity also copies
                // private fields marked SerializeField and the state of built-in components.
                for (Type type = pair.Key.GetType(); type.IsSubclassOf(typeof(MonoBehaviour)); type = type.BaseType) {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)) {
                        object value = field.GetValue(pair.Key);
                        field.SetValue(pair.Value, value is Object o && map.ContainsKey(o) ? map[o] : value);
                    }
                }
            }
            if (clone.activeInHierarchy) clone.Activate();
            return (T)map[original];
        }

        static GameObject Copy(GameObject source, Transform parent, Dictionary<Object, Object> map) {
            // The copy keeps the source's name; Unity appends "(Clone)" to the name of the object
            // it returns.
            var clone = new GameObject(source.name) { activeSelf = source.activeSelf };
            clone.transform.parent = parent;
            clone.transform.position = source.transform.position;
            map[source] = clone;
            map[source.transform] = clone.transform;
            foreach (Component component in source.components.Skip(1))
                map[component] = clone.Attach((Component)Activator.CreateInstance(component.GetType(), true));
            foreach (Transform child in source.transform) Copy(child.gameObject, clone.transform, map);
            return clone;
        }

        // Carried out at the end of the frame, children with their parent.
        public static void Destroy(Object obj) {
            if (obj) pending.Add(obj);
        }

        internal static void DestroyPending() {
            for (int i = 0; i < pending.Count; i++) DestroyNow(pending[i]);
            pending.Clear();
        }

        /// <summary>
        /// Sends neither OnDisable nor OnDestroy, which Unity calls on destruction, and a destroyed
        /// component stays in its object's list, where GetComponent still finds it; Unity removes
        /// it.
        /// </summary>
        internal static void DestroyNow(Object obj) {
            if (!obj) return;
            if (obj is GameObject gameObject) {
                foreach (Transform child in gameObject.transform) DestroyNow(child.gameObject);
                gameObject.transform.parent = null;
                foreach (Component component in gameObject.components) component.destroyed = true;
                GameObject.all.Remove(gameObject);
            }
            obj.destroyed = true;
        }

        /// <summary>
        /// An empty body; Unity keeps the target alive through the next scene load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public sealed class GameObject : Object {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public string name;
        public bool activeSelf { get; internal set; } = true;
        public Transform transform { get; }
        public bool activeInHierarchy { get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public GameObject(string name) {
            this.name = name;
            transform = (Transform)Attach(new Transform());
            all.Add(this);
        }

        internal Component Attach(Component component) {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T AddComponent<T>() where T : Component {
            T component = (T)Attach((Component)Activator.CreateInstance(typeof(T), true));
            if (activeInHierarchy) Wake(component);
            return component;
        }

        public T GetComponent<T>() {
            return components.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Turning an object off sends nothing here; Unity sends OnDisable to its active
        /// components.
        /// </summary>
        public void SetActive(bool value) {
            bool was = activeInHierarchy;
            activeSelf = value;
            if (!was && activeInHierarchy) Activate();
        }

        // Awake once, then OnEnable, on every component that has just become active.
        internal void Activate() {
            foreach (Component component in components.ToList()) {
                if (activeInHierarchy) Wake(component);
            }
            foreach (Transform child in transform) {
                if (child.gameObject.activeInHierarchy) child.gameObject.Activate();
            }
        }

        static void Wake(Component component) {
            if (!component.awoken) {
                component.awoken = true;
                Frames.Send(component, "Awake");
            }
            Frames.Send(component, "OnEnable");
        }
    }

    public class Component : Object {
        internal bool awoken, started;
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    }

    public class Transform : Component, IEnumerable {
        readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        /// <summary>
        /// A plain field: moving a parent here leaves its children's positions unchanged, unlike
        /// Unity, where children move with their parent.
        /// </summary>
        public Vector3 position;

        public Transform parent {
            get { return parentTransform; }
            set {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }
    }

    public class MonoBehaviour : Component {
        // Runs to the first yield at once; the frame loop goes on with it.
        public Coroutine StartCoroutine(IEnumerator routine) {
            var coroutine = new Coroutine(this, routine);
            coroutine.Step();
            if (!coroutine.done) Frames.coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine {
        readonly MonoBehaviour owner;
        readonly IEnumerator routine;
        object waitFor;
        int yieldedAt = -1;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) {
            this.owner = owner;
            this.routine = routine;
        }

        bool Ready() {
            if (waitFor is Coroutine coroutine) return coroutine.done;
            if (waitFor is AsyncOperation operation) return operation.isDone;
            return Frames.count > yieldedAt;
        }

        internal void Step() {
            try {
                // Only the owner's destruction stops a coroutine here; Unity also stops it when
                // the owner's GameObject is deactivated.
                while (!done && !owner.destroyed && Ready()) {
                    done = !routine.MoveNext();
                    waitFor = done ? null : routine.Current;
                    yieldedAt = Frames.count;
                }
            } catch (Exception e) {
                Debug.Log(e);
                done = true;
            }
            done |= owner.destroyed;
        }
    }

    public class AsyncOperation {
        internal volatile bool done;
        public bool isDone { get { return done; } }
    }

    // The frame loop that Unity runs; not Unity's API.
    public static class Frames {
        internal static int count;
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        // Unity's messages are found by name on the most derived class, private ones included.
        internal static void Send(Component component, string message) {
            Type type = component.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method)) {
                for (Type t = type; method == null && t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            try {
                method?.Invoke(component, null);
            } catch (TargetInvocationException e) {
                Debug.Log(e.InnerException);
            }
        }

        static List<Component> Live() {
            return GameObject.all.Where(o => o.activeInHierarchy).SelectMany(o => o.components).Where(c => c.awoken && !c.destroyed).ToList();
        }

        // One frame: Start before the first Update, Update, coroutines, LateUpdate, then what was destroyed goes.
        public static void Run() {
            count++;
            foreach (Component component in Live().Where(c => !c.started)) {
                component.started = true;
                Send(component, "Start");
            }
            foreach (Component component in Live()) Send(component, "Update");
            foreach (Coroutine coroutine in coroutines.ToList()) coroutine.Step();
            coroutines.RemoveAll(c => c.done);
            foreach (Component component in Live()) Send(component, "LateUpdate");
            Object.DestroyPending();
        }

        // The game quits: OnApplicationQuit to every live object, then every object goes.
        public static void Quit() {
            foreach (Component component in Live()) Send(component, "OnApplicationQuit");
            foreach (GameObject gameObject in GameObject.all.ToList()) Object.DestroyNow(gameObject);
            Object.DestroyPending();
            coroutines.Clear();
        }
    }

    public static class Debug {
        public static void Log(object message) { Console.WriteLine(message); }
    }

    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Color {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public override string ToString() { return string.Format("RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a); }
    }

    public class SpaceAttribute : Attribute { }
}
