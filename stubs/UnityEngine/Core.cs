// Stand-in for UnityEngine's object model: Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, ScriptableObject and the frame loop that calls the message methods
// (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy). Plain in-memory work with
// no engine behind it; FrameLoop.Tick plays the part of one engine frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public readonly int order; public DefaultExecutionOrder(int order) { this.order = order; } }

    public class Object
    {
        internal static readonly List<Object> all = new List<Object>();
        static readonly List<(Object target, float at)> doomed = new List<(Object, float)>();
        internal bool destroyed;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        protected Object() { all.Add(this); }

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, position, rotation, null, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, position, rotation, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, null, null, parent, worldPositionStays);

        static Object Clone(Object original, Vector3? position, Quaternion? rotation, Transform parent, bool worldStays)
        {
            if (!(original is GameObject || original is Component))
            {
                Object asset = original, copy = (Object)Activator.CreateInstance(asset.GetType(), true);
                CopyFields(asset, copy, new Dictionary<Object, Object>());
                copy.name = asset.name + "(Clone)";
                return copy;
            }
            GameObject source = original is Component c ? c.gameObject : (GameObject)original;
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            if (parent != null) root.transform.SetParent(parent, worldStays);
            if (position.HasValue) root.transform.SetPositionAndRotation(position.Value, rotation.Value);
            foreach (var pair in map) if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            root.Activate();
            return original is Component ? map[original] : root;
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.activeSelf = source.activeSelf; copy.layer = source.layer; copy.tag = source.tag;
            copy.transform.localPosition = source.transform.localPosition; copy.transform.localRotation = source.transform.localRotation; copy.transform.localScale = source.transform.localScale;
            map[source] = copy; map[source.transform] = copy.transform;
            foreach (var component in source.components)
                if (!(component is Transform)) { var clone = (Component)Activator.CreateInstance(component.GetType(), true); clone.gameObject = copy; copy.components.Add(clone); map[component] = clone; }
            foreach (Transform child in source.transform.children.ToArray()) CloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        // Copies what the engine would serialize: public and [SerializeField] instance fields,
        // with references inside the copied hierarchy pointed at their copies.
        static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || !(f.IsPublic || f.IsDefined(typeof(SerializeField)))) continue;
                    object value = f.GetValue(from);
                    if (value is Array array && value.GetType().GetElementType() is Type e && typeof(Object).IsAssignableFrom(e))
                    { var copy = Array.CreateInstance(e, array.Length); for (int i = 0; i < array.Length; i++) copy.SetValue(Remap(array.GetValue(i), map), i); value = copy; }
                    else if (value is Array plain) value = plain.Clone();
                    // Non-array values, such as a List or a serializable class instance, are
                    // assigned by reference, so the clone shares them with the original. Unity
                    // gives the copy its own list or object, and leaves types it cannot serialize,
                    // such as dictionaries, at their initial values.
                    f.SetValue(to, Remap(value, map));
                }
        }
        static object Remap(object value, Dictionary<Object, Object> map) => value is Object o && map.TryGetValue(o, out var copy) ? copy : value;

        public static void Destroy(Object obj) => Destroy(obj, 0);
        public static void Destroy(Object obj, float delay) { if (Alive(obj)) doomed.Add((obj, Time.time + delay)); }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) obj.Teardown(); }
        internal virtual void Teardown() { destroyed = true; all.Remove(this); }
        internal static void DestroyDue()
        {
            foreach (var entry in doomed.ToArray()) if (entry.at <= Time.time) { doomed.Remove(entry); DestroyImmediate(entry.target); }
        }

        static bool InScene(Object o, bool includeInactive) => o is GameObject g ? g.scene.IsValid() && (includeInactive || g.activeInHierarchy) : o is Component c ? InScene(c.gameObject, includeInactive) : o is ScriptableObject;
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => all.OfType<T>().Where(o => !o.destroyed && InScene(o, includeInactive)).ToArray();
        public static Object[] FindObjectsOfType(Type type) => all.Where(o => type.IsInstanceOfType(o) && !o.destroyed && InScene(o, false)).ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.all.OfType<T>().Where(o => !o.destroyed).ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool prefab;
        bool active = true;
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag here. Unity throws when a tag not defined in the project
        /// is assigned.
        /// </summary>
        public string tag = "Untagged";
        public Transform transform { get; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this; this.components.Add(transform);
            foreach (Type t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }
        public GameObject gameObject => this;
        public Scene scene { get { Transform t = transform; while (t.parent != null) t = t.parent; return new Scene(!t.gameObject.prefab); } }
        public bool activeSelf { get => active; internal set => active = value; }
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            if (!value) { Deactivate(); active = false; }
            else { active = true; Activate(); }
        }
        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (var c in components.ToArray()) if (c is Behaviour b) b.Wake();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Activate();
        }
        void Deactivate()
        {
            if (!activeInHierarchy) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Deactivate();
            foreach (var c in components.ToArray()) if (c is Behaviour b) b.Sleep();
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this; components.Add(c);
            if (c is Behaviour b && activeInHierarchy) b.Wake();
            return c;
        }
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public Component GetComponent(string type) => components.FirstOrDefault(c => !c.destroyed && c.GetType().Name == type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) found.AddRange(components.Where(c => !c.destroyed).OfType<T>());
            foreach (Transform child in transform.children) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Every primitive type gets the cube mesh and a BoxCollider here. In Unity, a sphere
            // gets a SphereCollider, a capsule or cylinder a CapsuleCollider, and a plane or quad
            // a MeshCollider, each with its own mesh.
            var cube = new GameObject(type.ToString());
            cube.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube();
            cube.AddComponent<MeshRenderer>();
            cube.AddComponent<BoxCollider>();
            return cube;
        }
        internal override void Teardown()
        {
            Deactivate();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Teardown();
            foreach (var c in components.ToArray()) c.Teardown();
            transform.SetParent(null, false);
            base.Teardown();
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag => gameObject.tag;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal override void Teardown() { gameObject.components.Remove(this); base.Teardown(); }
    }

    public class Behaviour : Component
    {
        [SerializeField] bool enabledFlag = true;
        bool awoken, started, live;
        internal int order;
        static int created;
        public bool enabled
        {
            get => enabledFlag;
            set { if (enabledFlag == value) return; enabledFlag = value; if (value) Wake(); else Sleep(); }
        }
        public bool isActiveAndEnabled => live;
        internal void Wake()
        {
            if (destroyed || !gameObject.activeInHierarchy) return;
            if (!awoken) { awoken = true; order = ++created; Send("Awake"); }
            if (enabledFlag && !live && !destroyed) { live = true; FrameLoop.Join(this); Send("OnEnable"); }
        }
        internal void Sleep() { if (!live) return; live = false; Send("OnDisable"); }
        internal void Frame(string message) { if (!live) return; if (!started) { started = true; Send("Start"); } if (live && !destroyed) Send(message); }
        internal void Send(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(Behaviour); t = t.BaseType)
            {
                // Only parameterless methods are found and their return value is dropped. So a
                // Start written as an IEnumerator never runs its body here, while Unity runs it as
                // a coroutine.
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                // As in the engine, an exception in a message is logged and the frame goes on.
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { Debug.LogError(GetType().Name + "." + message + ": " + e.InnerException); }
                return;
            }
        }
        internal override void Teardown() { Sleep(); if (awoken) Send("OnDestroy"); base.Teardown(); }
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>Advances the simulated clocks and calls Start, Update and LateUpdate in execution order.</summary>
    public static class FrameLoop
    {
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        public static event Action BeforeUpdate;
        internal static void Join(Behaviour b) { if (!behaviours.Contains(b)) behaviours.Add(b); }
        public static void Tick(float deltaTime = 1 / 60f)
        {
            Time.Advance(deltaTime);
            BeforeUpdate?.Invoke();
            behaviours.RemoveAll(b => b.destroyed);
            Behaviour[] ordered = behaviours.OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ThenBy(b => b.order).ToArray();
            // Only Update and LateUpdate are sent each tick. FixedUpdate is never sent, unlike
            // Unity, which calls it on the physics timestep.
            foreach (var b in ordered) b.Frame("Update");
            foreach (var b in ordered) b.Frame("LateUpdate");
            Object.DestroyDue();
        }
        public static void Run(float seconds, float deltaTime = 1 / 60f) { for (float t = 0; t < seconds; t += deltaTime) Tick(deltaTime); }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        /// <summary>
        /// The realtimeSinceStartup value follows the simulated clock advanced by Tick, not the
        /// real elapsed time Unity reports.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; private set; }
        internal static void Advance(float dt) { deltaTime = dt; time += dt; frameCount++; }
    }

    public static class Random
    {
        static readonly System.Random source = new System.Random();
        public static int Range(int min, int max) => max <= min ? min : source.Next(min, max);
        /// <summary>
        /// The result never reaches max because NextDouble stays below 1, whereas Unity's float
        /// Range includes max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)source.NextDouble() * (max - min);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Info   : Unity Log] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning: Unity Log] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error  : Unity Log] " + message);
    }

    public static class Application { public static bool isFocused = true; }
    public static class Screen { public static int width = 1920, height = 1080; }

    public struct LayerMask
    {
        /// <summary>
        /// Layer indices come from this fixed table, not from the project's layer settings as in
        /// Unity.
        /// </summary>
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor", "Room", "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers", "MapRadar", "NavigationSurface", "RoomLight", "Anomaly", "LineOfSight", "Enemies", "PlayerRagdoll", "MapHazards", "ScanNode", "EnemiesNotRendered", "MiscLevelGeometry", "Terrain", "PlaceableShipObjects", "PlacementBlocker", "Railing", "DecalStickableSurface", "Vehicle" };
        public static int GetMask(params string[] layers) => layers.Select(n => Array.IndexOf(names, n)).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
    }

    public class Transform : Component, System.Collections.IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        internal Transform() { }
        public Transform parent => parentTransform;
        public System.Collections.IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 p = position, s = lossyScale; Quaternion r = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = p; rotation = r;
                Vector3 ps = parent != null ? parent.lossyScale : Vector3.one;
                localScale = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
            }
            // Only a move that makes an inactive object active sends Awake and OnEnable. Moving an
            // active object under an inactive parent sends no OnDisable here, while Unity disables
            // its behaviours.
            if (!wasActive) gameObject.Activate();
        }
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p) { Vector3 l = Quaternion.Inverse(rotation) * (p - position), s = lossyScale; return new Vector3(l.x / s.x, l.y / s.y, l.z / s.z); }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public Vector3 InverseTransformVector(Vector3 v) { Vector3 l = Quaternion.Inverse(rotation) * v, s = lossyScale; return new Vector3(l.x / s.x, l.y / s.y, l.z / s.z); }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion turn = Quaternion.AngleAxis(angle, axis);
            position = point + turn * (position - point);
            rotation = turn * rotation;
        }
        public bool IsChildOf(Transform other) { for (Transform t = this; t != null; t = t.parent) if (t == other) return true; return false; }
        /// <summary>
        /// Only a direct child whose name matches exactly is found. Unity's Find also accepts a
        /// path through nested children.
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(c => c.name == name);
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax;
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Stand-in for a loaded scene; prefab roots made in code belong to none.</summary>
    public struct Scene
    {
        readonly bool valid;
        internal Scene(bool valid) { this.valid = valid; }
        public bool IsValid() => valid;
    }
}
