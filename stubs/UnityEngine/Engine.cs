// Stand-in for the engine's player loop: scene roots, the live objects' lifecycle in DefaultExecutionOrder, delayed Destroy.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> roots = new List<GameObject>();
        private static readonly HashSet<Component> awakened = new HashSet<Component>();
        private static readonly HashSet<Component> started = new HashSet<Component>();
        private static readonly HashSet<Behaviour> enabledCalled = new HashSet<Behaviour>();
        private static readonly List<(Object obj, float time)> pendingDestroy = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // Runs after each frame; the host hooks its own per-frame work here.
        public static event Action afterFrame;

        internal static void AddRoot(GameObject go) { if (!go.prefabRoot && !roots.Contains(go)) roots.Add(go); }
        internal static void RemoveRoot(GameObject go) => roots.Remove(go);
        internal static bool IsInScene(GameObject root) => roots.Contains(root);

        // Marks a root as a prefab: it and everything under it stop being live.
        public static void MakePrefab(GameObject go)
        {
            go.prefabRoot = true;
            roots.Remove(go);
        }

        public static IEnumerable<GameObject> SceneRoots => roots.ToArray();

        private static MethodInfo Find(Type t, string name)
        {
            if (methods.TryGetValue((t, name), out var m)) return m;
            for (Type b = t; b != null && b != typeof(MonoBehaviour); b = b.BaseType)
            {
                m = b.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            methods[(t, name)] = m;
            return m;
        }

        internal static void Call(Component c, string name)
        {
            var m = Find(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        private static int Order(Component c) => c.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;

        // Awake and OnEnable for a component on a live, active object.
        internal static void Awaken(Component c)
        {
            if (!c) return;
            if (awakened.Add(c)) { c.OnLive(); if (c is MonoBehaviour) Call(c, "Awake"); }
            if (c is Behaviour b && b && b.enabled && b.gameObject.activeInHierarchy && enabledCalled.Add(b)) Call(b, "OnEnable");
        }

        // Everything active under go that has not woken yet wakes now.
        internal static void Activate(GameObject go)
        {
            if (!go.isLive || !go.activeInHierarchy) return;
            foreach (var c in go.GetComponentsInChildren<Component>(false)) if (!(c is Transform)) Awaken(c);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var b in go.GetComponentsInChildren<Behaviour>(false))
                if (enabledCalled.Remove(b)) Call(b, "OnDisable");
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!b.gameObject.isLive || !b.gameObject.activeInHierarchy) return;
            if (b.enabled) Awaken(b);
            else if (enabledCalled.Remove(b)) Call(b, "OnDisable");
        }

        internal static void CallDestroy(Component c)
        {
            if (c is Behaviour b && enabledCalled.Remove(b)) Call(b, "OnDisable");
            if (awakened.Remove(c)) Call(c, "OnDestroy");
            started.Remove(c);
        }

        internal static void ScheduleDestroy(Object obj, float delay) => pendingDestroy.Add((obj, Time.time + delay));

        private static List<Behaviour> Running()
        {
            var list = new List<Behaviour>();
            foreach (var r in roots.ToArray())
                if (r && r.activeInHierarchy) list.AddRange(r.GetComponentsInChildren<Behaviour>(false).Where(b => b.enabled && awakened.Contains(b)));
            return list.OrderBy(Order).ToList();
        }

        private static void Each(string method)
        {
            foreach (var b in Running())
                if (b && b.isActiveAndEnabled) Call(b, method);
        }

        // One frame: a fixed step, then Update, animation, LateUpdate, OnGUI and the destroys that fell due.
        public static void Step()
        {
            foreach (var b in Running())
                if (b && b.isActiveAndEnabled && started.Add(b)) Call(b, "Start");
            // Each frame here runs exactly one fixed step, and Update sees deltaTime equal to
            // fixedDeltaTime. In Unity a frame may run zero or several FixedUpdate calls, and
            // deltaTime follows real frame time.
            Time.deltaTime = Time.fixedDeltaTime;
            Each("FixedUpdate");
            Time.fixedTime += Time.fixedDeltaTime;
            Time.time += Time.deltaTime;
            Time.frameCount++;
            Each("Update");
            foreach (var b in Running()) if (b is Animator a && a.isActiveAndEnabled) a.Evaluate();
            Each("LateUpdate");
            // OnGUI is called once a frame, with a Repaint event only. Unity also calls it for the
            // Layout event and for each input event.
            Event.current = new Event { type = EventType.Repaint };
            Each("OnGUI");
            foreach (var d in pendingDestroy.ToArray())
            {
                if (d.time > Time.time + 1e-4f) continue;
                pendingDestroy.Remove(d);
                if (d.obj) d.obj.DestroyNow();
            }
            afterFrame?.Invoke();
        }

        public static void Run(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / Time.fixedDeltaTime));
            for (int i = 0; i < frames; i++) Step();
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to this delegate, the console by default, with a bracketed tag in front,
        /// rather than to Unity's console and player log.
        /// </summary>
        public static Action<string> logger = Console.WriteLine;
        public static void Log(object message) => logger("[Engine] " + message);
        public static void LogWarning(object message) => logger("[Engine][Warning] " + message);
        public static void LogException(Exception e) => logger("[Engine][Exception] " + e);
        // One line for what only shows on screen (effects, sounds, camera, overlays).
        public static void Show(string what, string text) => logger("[" + what + "] " + text);
    }
}
