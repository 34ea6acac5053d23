/*
 * Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour,
 * MonoBehaviour and Transform, with Time and a frame loop that the host drives through Engine.
 * Written from the calls of the plug-in and of the game stand-in; nothing is rendered. Instantiate
 * copies a whole hierarchy the way Unity does: every component keeps its field values except
 * [NonSerialized] ones, and references into the copied hierarchy point at the copies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontUnloadUnusedAsset = 32,
    }

    public class Object
    {
        string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        /// <summary>False for null and for an object that has been destroyed, as in Unity.</summary>
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aLive = a, bLive = b;
            if (!aLive || !bLive) return !aLive && !bLive;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => $"{name} ({GetType().Name})";

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>
        /// Copies the original's whole GameObject hierarchy under parent, keeping local placement.
        /// A component original returns the matching component of the copy.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var source = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new NotSupportedException("Only GameObjects and components are instantiated here.");
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(source, parent, map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from && from is not Transform) CopyFields(from, (Component)pair.Value, map);
            // Unity also sends OnEnable to each enabled behaviour after Awake, but this stub sends
            // only Awake.
            if (copy.activeInHierarchy)
                foreach (var b in copy.GetComponentsInChildren<MonoBehaviour>()) b.Send("Awake");
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer };
            go.SetActive(source.activeSelf);
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (var c in source.components.Where(c => c is not Transform))
            {
                var made = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(made);
                map[c] = made;
            }
            foreach (var child in source.transform.children) CloneTree(child.gameObject, go.transform, map);
            return go;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            // Unity copies only what it serializes, so a private field without SerializeField, or
            // a dictionary, keeps whatever the new instance's constructor set. This stub copies
            // every instance field except [NonSerialized] and delegate fields, and it shares
            // values that are not engine objects, arrays or generic lists with the original.
            for (var t = from.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false) && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                        f.SetValue(to, Remap(f.GetValue(from), map));
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out var copy) ? copy : o;
                case Array a:
                    var array = (Array)a.Clone();
                    for (int i = 0; i < array.Length; i++) array.SetValue(Remap(array.GetValue(i), map), i);
                    return array;
                case IList list when value.GetType().IsGenericType:
                    var fresh = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) fresh.Add(Remap(item, map));
                    return fresh;
                default:
                    return value;
            }
        }

        /// <summary>Unity waits for the end of the frame; nothing here looks at an object in between, so it goes at once.</summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            // Unity sends OnDisable and OnDestroy to destroyed behaviours, but this stub sends no
            // message.
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyImmediate(child.gameObject);
                go.transform.parent?.children.Remove(go.transform);
                foreach (var c in go.components) { c.destroyed = true; Component.live.Remove(c); }
            }
            else if (obj is Component c && c is not Transform)
            {
                c.gameObject.components.Remove(c);
                Component.live.Remove(c);
            }
            // A Transform reaches this line without being detached, so it is only marked
            // destroyed. Unity instead refuses to destroy a Transform and logs an error.
            obj.destroyed = true;
        }

        /// <summary>There are no scene loads here, so every object already outlives them.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Live components of type T on active GameObjects, in creation order.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Component.live.OfType<T>().Where(c => (c as Component).gameObject.activeInHierarchy).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public int layer { get; set; }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Unity sends OnEnable or OnDisable when this changes, and sends Awake on first
        /// activation. This stub only stores the flag, so a behaviour added while inactive never
        /// gets Awake.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Awake runs at once when the GameObject is active, as in Unity.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy && c is MonoBehaviour b) b.Send("Awake");
            return c;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            Component.live.Add(c);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>This object's components first, then each child's, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            // Unity's GetComponentInParent without includeInactive skips inactive GameObjects, but
            // this walk includes them.
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        /// <summary>Every live component, in creation order: the frame loop and FindObjectsOfType walk it.</summary>
        internal static readonly List<Component> live = new List<Component>();

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Unity sends OnEnable or OnDisable when enabled changes, but this property only stores
        /// the value.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls a message method such as Awake or Update, private ones included; an exception is logged, as Unity does.</summary>
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error  : Unity] {message} of {this}: {e.InnerException}"); }
        }
    }

    public class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentTransform;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Transform root
        {
            get
            {
                var t = this;
                while (t.parentTransform != null) t = t.parentTransform;
                return t;
            }
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        /// <summary>With worldPositionStays the world placement is kept, else the local one.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var pos = position;
            var rot = rotation;
            var scale = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            var ps = newParent == null ? Vector3.one : newParent.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(Mathf.Clamp(index, 0, parentTransform.children.Count), this);
        }

        /// <summary>
        /// Unity's Find also takes a slash-separated path to a deeper descendant. Here only a
        /// direct child whose name matches exactly is found.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);

        public Matrix4x4 localToWorldMatrix =>
            (parentTransform != null ? parentTransform.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }

        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>Game time, advanced one frame at a time by Engine.</summary>
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        internal static void Advance(float seconds)
        {
            time += seconds;
            unscaledTime += seconds;
        }
    }

    /// <summary>
    /// The host's handle on the frame loop (not a Unity API): each frame advances Time, then calls
    /// Update and then LateUpdate on every enabled behaviour of an active GameObject, then ends the
    /// keyboard's frame.
    /// </summary>
    public static class Engine
    {
        public const float FrameTime = 1f / 60f;

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Time.Advance(FrameTime);
                var behaviours = Component.live.OfType<MonoBehaviour>().ToList();
                // Unity calls Start once on each behaviour before its first Update, but this loop
                // never sends Start.
                foreach (var b in behaviours) if (b && b.isActiveAndEnabled) b.Send("Update");
                foreach (var b in behaviours) if (b && b.isActiveAndEnabled) b.Send("LateUpdate");
                InputSystem.Keyboard.current.EndFrame();
            }
        }

        public static void RunFor(float seconds) => RunFrames(Mathf.CeilToInt(seconds / FrameTime));
    }
}
