// Stand-in for UnityEngine's objects: null rules, GameObject, components, Transform, cloning, and the live lifecycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        internal readonly int instanceId = ++nextId;
        internal bool destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value ?? ""; }

        // A destroyed object compares equal to null and is falsy, as in the engine.
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : (o == null && !this);
        public override int GetHashCode() => instanceId;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            Engine.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            obj.DestroyNow();
        }
        /// <summary>
        /// Does nothing here, while Unity moves the object into a separate scene that survives
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        internal virtual void DestroyNow() { destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, (position, rotation));

        private static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? place)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject clone = Cloning.CopyHierarchy(source, map);
            clone.name = source.name + "(Clone)";
            if (place.HasValue) { clone.transform.localPosition = place.Value.Item1; clone.transform.localRotation = place.Value.Item2; }
            else if (parent == null) { clone.transform.localPosition = source.transform.position; clone.transform.localRotation = source.transform.rotation; }
            clone.prefabRoot = false;
            if (parent != null) clone.transform.SetParent(parent, worldPositionStays);
            else Engine.AddRoot(clone);
            Engine.Activate(clone);
            return original is GameObject ? clone : map[original];
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only runs the type's constructor; Unity's CreateInstance also calls the new object's
        /// Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        // Root of a prefab: the stand-in's content, an InstantiateClone copy. Nothing under it is live.
        internal bool prefabRoot;
        /// <summary>
        /// A plain field that takes any int here, while Unity's layer property accepts only 0 to 31
        /// and logs an error for other values.
        /// </summary>
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool addToScene)
        {
            this.name = name;
            components.Add(new Transform { gameObjectRef = this });
            if (addToScene) Engine.AddRoot(this);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        // Live: in the world, not under a prefab.
        internal bool isLive => !destroyed && !transform.root.gameObject.prefabRoot && Engine.IsInScene(transform.root.gameObject);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool wasActive = activeInHierarchy;
            if (!value && wasActive && isLive) Engine.Deactivate(this);
            activeSelfValue = value;
            if (value && isLive) Engine.Activate(this);
        }

        // The engine swaps a Transform for a RectTransform when a UI component needs one.
        public T ReplaceTransform<T>() where T : Transform, new()
        {
            var old = transform;
            var t = new T { gameObjectRef = this, localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale, parentRef = old.parentRef };
            t.children.AddRange(old.children);
            foreach (var c in t.children) c.parentRef = t;
            if (old.parentRef != null) old.parentRef.children[old.parentRef.children.IndexOf(old)] = t;
            components[0] = t;
            return t;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObjectRef = this;
            components.Add(c);
            c.OnAdded();
            if (isLive && activeInHierarchy) Engine.Awaken(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (c && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() => components.Where(c => c && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.components) if (c && c is T tc) list.Add(tc);
            foreach (var child in t.children.ToArray()) Collect(child, includeInactive, list);
        }
        public T GetComponentInParent<T>()
        {
            // Walks every ancestor whether active or not; Unity's GetComponentInParent without
            // includeInactive returns only components on active GameObjects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null && !(c is Object o && !o)) return c;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            bool live = isLive;
            if (live && activeInHierarchy) Engine.Deactivate(this);
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in components.ToArray())
            {
                if (live) Engine.CallDestroy(c);
                c.destroyed = true;
            }
            if (transform.parent != null) transform.parent.children.Remove(transform);
            Engine.RemoveRoot(this);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectRef;
        public GameObject gameObject => gameObjectRef;
        public Transform transform => gameObjectRef?.transform;
        public override string name { get => gameObjectRef != null ? gameObjectRef.name : base.name; set { if (gameObjectRef != null) gameObjectRef.name = value; } }

        internal virtual void OnAdded() { }
        // Called when the component first becomes part of the live world (engine-side components register here).
        internal virtual void OnLive() { }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform here destroys its whole GameObject and children, while Unity
            // refuses to destroy a Transform and logs an error.
            if (this is Transform) { gameObject.DestroyNow(); return; }
            if (gameObject.isLive) Engine.CallDestroy(this);
            gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                Engine.EnabledChanged(this);
            }
        }
        public bool isActiveAndEnabled => enabledValue && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentRef;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentRef; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentRef != null) t = t.parentRef; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Matrix4x4 localToWorldMatrix => parentRef != null ? parentRef.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale) : Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentRef != null ? parentRef.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentRef != null ? parentRef.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentRef != null ? parentRef.rotation * localRotation : localRotation;
            set => localRotation = parentRef != null ? Quaternion.Inverse(parentRef.rotation) * value : value;
        }
        public Vector3 lossyScale => parentRef != null ? Vector3.Scale(parentRef.lossyScale, localScale) : localScale;
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentRef) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            bool wasLive = gameObject.isLive;
            if (parentRef != null) parentRef.children.Remove(this);
            else Engine.RemoveRoot(gameObject);
            parentRef = p;
            if (p != null) p.children.Add(this);
            else if (!gameObject.prefabRoot) Engine.AddRoot(gameObject);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(ws.x / NonZero(ps.x), ws.y / NonZero(ps.y), ws.z / NonZero(ps.z));
            }
            if (!wasLive && gameObject.isLive) Engine.Activate(gameObject);
        }
        private static float NonZero(float f) => Math.Abs(f) < 1e-6f ? 1f : f;

        // A child path such as "a/b", direct children only at each step.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    public static class Time
    {
        public static float time;
        public static float fixedTime;
        /// <summary>
        /// Starts at 0.02 and changes only when something assigns it, while Unity sets it each
        /// frame to the measured length of the last frame.
        /// </summary>
        public static float deltaTime = 0.02f;
        public static float fixedDeltaTime = 0.02f;
        public static int frameCount;
        public static float unscaledTime => time;
    }

    public static class Application
    {
        public static event Action quitting;
        /// <summary>
        /// Only raises the quitting event here; Unity also shuts the player down, and ignores the
        /// call in the editor.
        /// </summary>
        public static void Quit() => quitting?.Invoke();
    }

    public static class Prefabs
    {
        // A copy of a hierarchy that stays out of the world (for the game's and R2API's prefab copies).
        public static GameObject Copy(GameObject source, Dictionary<Object, Object> map) => Cloning.CopyHierarchy(source, map);
    }

    // Copies a hierarchy as the engine does: serialized fields only, references into the copied
    // hierarchy pointed at the copies.
    internal static class Cloning
    {
        internal static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject root = CopyObjects(source, null, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component src && !(src is Transform)) CopyFields(src, (Component)pair.Value, map);
            return root;
        }

        private static GameObject CopyObjects(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, false) { layer = source.layer };
            go.activeSelfValue = source.activeSelfValue;
            map[source] = go;
            var t = go.transform;
            map[source.transform] = t;
            t.localPosition = source.transform.localPosition;
            t.localRotation = source.transform.localRotation;
            t.localScale = source.transform.localScale;
            if (parent != null) { t.parentRef = parent; parent.children.Add(t); }
            foreach (var c in source.components)
            {
                if (c is Transform || !c) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.gameObjectRef = go;
                if (c is Behaviour b) ((Behaviour)copy).enabledValue = b.enabled;
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in source.transform.children) CopyObjects(child.gameObject, t, map);
            return go;
        }

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(f)) continue;
                    f.SetValue(dst, Remap(f.GetValue(src), map, 0));
                }
            }
        }

        private static bool IsSerialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) return false;
            if (typeof(Delegate).IsAssignableFrom(f.FieldType)) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true);
        }

        private static object Remap(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null || depth > 8) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Type || v is Delegate) return v;
            if (v is Array a)
            {
                var copy = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(Remap(a.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (v is IList list && t.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(t);
                foreach (var item in list) copy.Add(Remap(item, map, depth + 1));
                return copy;
            }
            if (t.IsValueType || t.IsSerializable)
            {
                object copy = t.IsValueType ? v : Activator.CreateInstance(t, true);
                // Copies every instance field of a nested struct or serializable class, private
                // ones without SerializeField included, while Unity copies only the fields its
                // serializer would save.
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.IsInitOnly) f.SetValue(copy, Remap(f.GetValue(v), map, depth + 1));
                return copy;
            }
            return v;
        }
    }
}
