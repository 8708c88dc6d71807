// Stand-in for the Unity engine (not rebuilt here): objects, components and a plain frame loop,
// with only the members that the plug-in and the other stand-ins use.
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
        private int id = ++nextId;
        internal bool destroyed;
        internal void Renew() { id = ++nextId; destroyed = false; }
        public string name { get; set; } = "";
        public int GetInstanceID() => id;
        public static implicit operator bool(Object value) => !(value is null) && !value.destroyed;
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object value ? this == value : other == null && !this;
        public override int GetHashCode() => id;
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        /// <summary>
        /// Position and rotation are set only after the copy has already run Awake and OnEnable, so
        /// those callbacks see the original's pose in this stub; Unity places the clone before
        /// calling them.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject result = Instantiate(original);
            result.transform.position = position; result.transform.rotation = rotation;
            return result;
        }
        private static Object Clone(Object original, Transform parent)
        {
            if (original is GameObject source)
            {
                var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                GameObject copy = GameObject.Copy(source, parent, map);
                foreach (var pair in map.ToArray()) if (pair.Value is Component component) Serialization.CopyFields(pair.Key, component, map);
                copy.name = source.name + "(Clone)";
                copy.Activate();
                return copy;
            }
            if (original is Component part) return Instantiate(part.gameObject, parent).GetComponent(part.GetType());
            Object value = Serialization.Copy(original);
            value.name = original.name + "(Clone)";
            return value;
        }
        public static T[] FindObjectsOfType<T>() => GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
        public static void Destroy(Object value) { Destroy(value, 0f); }
        public static void Destroy(Object value, float delay)
        {
            if (!value) return;
            // With no delay the object is torn down at once, and OnDisable and OnDestroy run
            // inside this call in this stub; Unity defers destruction until after the current
            // Update loop.
            if (delay <= 0f) DestroyImmediate(value);
            else Frames.Later(Time.time + delay, () => DestroyImmediate(value));
        }
        public static void DestroyImmediate(Object value)
        {
            if (!value) return;
            if (value is GameObject go) go.Remove();
            else if (value is Component component) component.gameObject.RemoveComponent(component);
            else value.destroyed = true;
        }
    }

    internal sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        internal static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
        public new bool Equals(object a, object b) => ReferenceEquals(a, b);
        public int GetHashCode(object value) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
    }

    /// <summary>Copies what Unity would serialize: plain classes deeply, engine objects by reference
    /// (remapped to the copy when they belong to the copied hierarchy).</summary>
    internal static class Serialization
    {
        internal static object Duplicate(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value is Delegate || value.GetType().IsValueType) return value;
            if (map.TryGetValue(value, out object known)) return known;
            if (value is Array array)
            {
                Array copy = (Array)array.Clone(); map[value] = copy;
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Element(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list)
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType()); map[value] = copy;
                foreach (object item in list) copy.Add(Element(item, map));
                return copy;
            }
            if (value is IDictionary dictionary)
            {
                IDictionary copy = (IDictionary)Activator.CreateInstance(value.GetType()); map[value] = copy;
                foreach (DictionaryEntry entry in dictionary) copy[entry.Key] = Element(entry.Value, map);
                return copy;
            }
            object result = MemberwiseCopy(value); map[value] = result;
            if (result is Object engine) engine.Renew();
            CopyFields(value, result, map);
            return result;
        }
        private static object Element(object item, Dictionary<object, object> map) =>
            item is Object ? (map.TryGetValue(item, out object mapped) ? mapped : item) : Duplicate(item, map);
        private static readonly MethodInfo Memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        internal static object MemberwiseCopy(object value) => Memberwise.Invoke(value, null);
        /// <summary>
        /// Every instance field is copied, public or private, whether or not it is marked
        /// SerializeField, and delegates are carried over by reference; Unity's Instantiate copies
        /// only serialized fields and leaves the rest at their defaults.
        /// </summary>
        internal static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            for (Type type = source.GetType(); type != null && type != typeof(Component) && type != typeof(Object) && type != typeof(object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.DeclaringType != typeof(Transform) || field.FieldType.IsValueType) field.SetValue(target, Element(field.GetValue(source), map));
        }
        internal static Object Copy(Object original) { var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance); Object copy = (Object)MemberwiseCopy(original); map[original] = copy; copy.Renew(); CopyFields(original, copy, map); return copy; }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        public int layer;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Live.Add(this);
            Transform root = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(root);
            foreach (Type type in types) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }
        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            if (value) Activate(); else foreach (Behaviour behaviour in GetComponentsInChildren<Behaviour>(true)) behaviour.Disabled();
        }
        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (Component component in components.ToArray()) component.Wake();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Activate();
        }
        private void Attach(Component component) { component.owner = this; components.Add(component); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy) component.Wake();
            return component;
        }
        internal static GameObject Copy(GameObject source, Transform parent, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, active = source.active };
            copy.components.Clear();
            map[source] = copy;
            foreach (Component component in source.components)
            {
                Component clone = (Component)Serialization.MemberwiseCopy(component);
                clone.owner = copy; clone.awake = false; clone.enabledNow = false; clone.Renew();
                if (clone is Transform t) { t.children = new List<Transform>(); t.parentTransform = null; }
                copy.components.Add(clone); map[component] = clone;
            }
            copy.transform.SetParent(parent, false);
            foreach (Transform child in source.transform.children) Copy(child.gameObject, copy.transform, map);
            return copy;
        }
        internal void RemoveComponent(Component component)
        {
            if (component.awake && component is MonoBehaviour behaviour) { behaviour.Disabled(); behaviour.Call("OnDestroy"); }
            component.destroyed = true; components.Remove(component);
        }
        internal void Remove()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Remove();
            foreach (Component component in components.ToArray()) if (!(component is Transform)) RemoveComponent(component);
            transform.SetParent(null, false);
            destroyed = true; transform.destroyed = true; Live.Remove(this);
        }
        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T);
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            void Walk(GameObject go) { if (!includeInactive && !go.activeInHierarchy) return; result.AddRange(go.components.OfType<T>()); foreach (Transform child in go.transform.children) Walk(child.gameObject); }
            Walk(this);
            return result.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            // Components on inactive objects are returned too, since this walk never checks
            // activeInHierarchy; Unity's default form skips inactive objects.
            for (Transform t = transform; t != null; t = t.parent) { T found = t.gameObject.GetComponent<T>(); if (found != null) return found; }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awake, enabledNow;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public new string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        internal virtual void Wake() { awake = true; }
    }

    public class Behaviour : Component
    {
        private bool enabledFlag = true;
        public bool enabled
        {
            get => enabledFlag;
            set { enabledFlag = value; if (awake && owner.activeInHierarchy) { if (value) Enabled(); else Disabled(); } }
        }
        public bool isActiveAndEnabled => enabledFlag && owner != null && owner.activeInHierarchy;
        internal virtual void Enabled() { enabledNow = true; }
        internal virtual void Disabled() { enabledNow = false; }
    }

    /// <summary>Awake, OnEnable, Update, LateUpdate, OnDisable and OnDestroy are found by name, as the engine does.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal void Call(string method)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) { found.Invoke(this, null); return; }
            }
        }
        internal override void Wake()
        {
            if (awake) { if (enabled && !enabledNow) Enabled(); return; }
            awake = true;
            Call("Awake");
            if (enabled && owner.activeInHierarchy && !destroyed) Enabled();
        }
        internal override void Enabled() { if (enabledNow) return; base.Enabled(); Call("OnEnable"); }
        internal override void Disabled() { if (!enabledNow) return; base.Disabled(); Call("OnDisable"); }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs in this stub; Unity also calls Awake and OnEnable on a new
        /// ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        internal Transform parentTransform;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent => parentTransform;
        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.position + parentTransform.rotation * Vector3.Scale(parentTransform.lossyScale, localPosition);
            set => localPosition = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 eulerAngles => rotation.eulerAngles;
        /// <summary>
        /// The worldPositionStays argument is ignored, and localPosition and localRotation always
        /// keep their values; Unity, given true, adjusts them so that the world pose is unchanged.
        /// </summary>
        public void SetParent(Transform value, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
            if (value != null && owner.activeInHierarchy) owner.Activate();
        }
        /// <summary>
        /// Only direct children are matched, by exact name; Unity also accepts slash-separated
        /// paths that reach into grandchildren.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.gameObject.name == childName);
    }

    /// <summary>Runs the engine's frame loop: Update then LateUpdate on every active behaviour.</summary>
    public static class Frames
    {
        private static readonly List<KeyValuePair<float, Action>> Pending = new List<KeyValuePair<float, Action>>();
        internal static void Later(float at, Action action) => Pending.Add(new KeyValuePair<float, Action>(at, action));
        public static void Step(float deltaTime = 0.02f)
        {
            Time.Advance(deltaTime);
            foreach (var due in Pending.Where(p => p.Key <= Time.time).ToArray()) { Pending.Remove(due); due.Value(); }
            // Start is never called in this loop, and only Update and LateUpdate run; Unity calls
            // Start once before a behaviour's first Update.
            Run("Update");
            Run("LateUpdate");
        }
        private static void Run(string method)
        {
            foreach (GameObject go in GameObject.Live.ToArray())
                if (go.activeInHierarchy)
                    foreach (MonoBehaviour behaviour in go.components.OfType<MonoBehaviour>().ToArray())
                        if (behaviour.awake && behaviour.isActiveAndEnabled && !behaviour.destroyed) behaviour.Call(method);
        }
        /// <summary>Destroys every scene object, as closing the game does.</summary>
        public static void Quit() { foreach (GameObject go in GameObject.Live.ToArray()) if (!go.destroyed && go.transform.parent == null) go.Remove(); Pending.Clear(); }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; } = 0.02f;
        public static int frameCount { get; private set; }
        internal static void Advance(float dt) { deltaTime = dt; time += dt; unscaledTime += dt; frameCount++; }
    }
}
