// Stand-in for UnityEngine's object model (Object, GameObject, Component, Transform, MonoBehaviour messages)
// and the frame loop: written for this mod's stand-in host, not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int _nextId;
        internal static readonly HashSet<Object> Live = new HashSet<Object>();
        readonly int _id = ++_nextId;
        internal bool destroyed;
        string _name = "";

        public Object() { Live.Add(this); }

        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => _id;

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Dead(obj)) Engine.DestroyLater(obj, Time.time + t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.Remove();
            else { obj.destroyed = true; Live.Remove(obj); }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target is Component c ? c.gameObject : target as GameObject;
            if (go != null) go.transform.root.gameObject.keptOnLoad = true;
        }

        /// <summary>
        /// Only a GameObject can be cloned here: passing a component makes the cast throw, whereas
        /// Unity clones the component's whole GameObject and returns the matching component of the
        /// copy.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object =>
            (T)(Object)Copy((GameObject)(Object)original, position, rotation, parent);

        // A GameObject tree is copied with every component and its serialized fields; references into the
        // copied tree point at the copies.
        static GameObject Copy(GameObject source, Vector3 position, Quaternion rotation, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            copy.transform.SetParent(parent, false);
            copy.transform.SetPositionAndRotation(position, rotation);
            copy.Activate();
            return copy;
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, true) { layer = source.layer, tag = source.tag };
            copy.activeSelfField = source.activeSelf;
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var component in source.components)
            {
                if (component is Transform) continue;
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                if (component is Behaviour b) ((Behaviour)clone).enabledField = b.enabled;
                copy.Attach(clone);
                map[component] = clone;
            }
            foreach (Transform child in source.transform.children)
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        static readonly Dictionary<Type, FieldInfo[]> Serialized = new Dictionary<Type, FieldInfo[]>();

        // Public and [SerializeField] fields, as Unity serializes them.
        static FieldInfo[] SerializedFields(Type type)
        {
            if (Serialized.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.Name.Contains("<"))
                        list.Add(f);
            return Serialized[type] = list.ToArray();
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (var f in SerializedFields(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _: return value;
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    for (int i = 0; i < arrayCopy.Length; i++) arrayCopy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return arrayCopy;
                case System.Collections.IList list when value.GetType().IsGenericType:
                    var listCopy = (System.Collections.IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) listCopy.Add(CopyValue(item, map));
                    return listCopy;
            }
            var type = value.GetType();
            if (type.IsClass && type.IsDefined(typeof(SerializableAttribute), false))
            {
                var copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
                CopyFields(value, copy, map);
                return copy;
            }
            return value;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.All.ToArray())
            {
                if (go.destroyed || !includeInactive && !go.activeInHierarchy) continue;
                if (go is T self) found.Add(self);
                foreach (var component in go.components)
                    if (component is T t) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true, keptOnLoad;
        public int layer;
        public string tag = "Untagged";

        public GameObject(string name) : this(name, true) { Activate(); }

        internal GameObject(string name, bool inactiveUntilActivated)
        {
            this.name = name;
            All.Add(this);
            Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => activeSelfField && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfField == value) return;
            if (!value) Deactivate();
            activeSelfField = value;
            if (value) Activate();
        }

        internal void Attach(Component component)
        {
            component.gameObjectField = this;
            components.Add(component);
        }

        // Awake then OnEnable for every behaviour that has just become active in the hierarchy.
        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (var c in components.ToArray()) (c as Behaviour)?.Wake();
            foreach (var child in transform.children.ToArray()) child.gameObject.Activate();
        }

        internal void Deactivate()
        {
            if (!activeInHierarchy) return;
            foreach (var c in components.ToArray()) (c as Behaviour)?.Sleep();
            foreach (var child in transform.children.ToArray()) child.gameObject.Deactivate();
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTree();
            Deactivate();
            foreach (var c in components.ToArray())
            {
                if (c is Behaviour b && b.awoken) Engine.Send(c, "OnDestroy");
                c.destroyed = true;
                Live.Remove(c);
            }
            destroyed = true;
            transform.SetParent(null, false);
            Live.Remove(this);
            All.Remove(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(required.m_Type0) == null) AddComponent(required.m_Type0);
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy) (component as Behaviour)?.Wake();
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        /// <summary>
        /// Inactive parents are searched too, unlike Unity's GetComponentInParent without
        /// includeInactive, which returns only components on active GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane: go.AddComponent<MeshCollider>().localSize = new Vector3(10f, 0f, 10f); break;
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>().localSize = new Vector3(1f, 1f, 0f); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectField;
        public GameObject gameObject => gameObjectField;
        public Transform transform => gameObjectField?.transform;
        public override string name { get => gameObjectField != null ? gameObjectField.name : base.name; set { if (gameObjectField != null) gameObjectField.name = value; } }
        public bool CompareTag(string value) => gameObject.tag == value;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal void Remove()
        {
            if (destroyed) return;
            if (this is Behaviour b)
            {
                b.Sleep();
                if (b.awoken) Engine.Send(this, "OnDestroy");
            }
            destroyed = true;
            Live.Remove(this);
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledField = true, awoken, started, onEnableSent;
        public bool isActiveAndEnabled => enabledField && !destroyed && gameObject.activeInHierarchy;

        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                if (!value) Sleep();
                enabledField = value;
                if (value && gameObject.activeInHierarchy) Wake();
            }
        }

        internal void Wake()
        {
            if (!awoken)
            {
                awoken = true;
                Engine.Send(this, "Awake");
            }
            if (enabledField && !onEnableSent && !destroyed)
            {
                onEnableSent = true;
                Engine.Send(this, "OnEnable");
            }
        }

        internal void Sleep()
        {
            if (!onEnableSent) return;
            onEnableSent = false;
            Engine.Send(this, "OnDisable");
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The new instance gets neither Awake nor OnEnable, unlike Unity, which sends both to a
        /// freshly created ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => _parent;
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>
        /// Read-only here, while Unity's Transform.eulerAngles can also be set.
        /// </summary>
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            if (gameObject.destroyed) return;
            if (!wasActive && gameObject.activeInHierarchy) gameObject.Activate();
            else if (wasActive && !gameObject.activeInHierarchy) { gameObject.activeSelfField = false; gameObject.Deactivate(); gameObject.activeSelfField = true; }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = (_parent == null ? point : _parent.InverseTransformPoint(point)) - localPosition;
            local = Quaternion.Inverse(localRotation) * local;
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public bool IsChildOf(Transform other) => other != null && (this == other || _parent != null && _parent.IsChildOf(other));

        /// <summary>
        /// Matches only a direct child's exact name, while Unity's Find also takes a
        /// slash-separated path to a deeper child.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
    }

    public static class Time
    {
        /// <summary>
        /// Plain writable fields that Engine.Step advances, unlike Unity, where these are read-only
        /// properties kept by the engine; deltaTime reads 0.02 before the first step.
        /// </summary>
        public static float time, deltaTime = 0.02f, timeSinceLevelLoad;
        public static int frameCount;
    }

    // The host's frame loop: Start, triggers, Update, LateUpdate, the render, then what is due is destroyed.
    public static class Engine
    {
        public static event Action Render;
        static readonly List<(Object obj, float at)> Doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        // A new scene: every root object not kept with DontDestroyOnLoad goes; Time runs on.
        public static void LoadLevel()
        {
            foreach (var go in GameObject.All.ToArray())
                if (go.transform.parent == null && !go.keptOnLoad) Object.DestroyImmediate(go);
            Doomed.Clear();
            Time.timeSinceLevelLoad = 0f;
        }

        internal static void DestroyLater(Object obj, float at) => Doomed.Add((obj, at));

        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.timeSinceLevelLoad += deltaTime;
            Time.frameCount++;

            var behaviours = GameObject.All.ToArray().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<Behaviour>()).Where(b => b.enabled)
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0).ToList();
            foreach (var b in behaviours)
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            Physics.RunTriggers();
            foreach (var b in behaviours) if (b.isActiveAndEnabled) Send(b, "Update");
            foreach (var b in behaviours) if (b.isActiveAndEnabled) Send(b, "LateUpdate");
            try { Render?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            foreach (var doomed in Doomed.Where(d => d.at <= Time.time + 1e-4f).ToList())
            {
                Doomed.Remove(doomed);
                Object.DestroyImmediate(doomed.obj);
            }
        }

        // Calls a message by name on the component's type, as Unity does; an exception is logged, not thrown.
        public static void Send(Component target, string message, params object[] args)
        {
            var type = target.GetType();
            if (!Messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args.Length);
                Messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.WriteLine("[Unity exception] " + e);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => !o.destroyed).ToArray();
    }

    public struct LayerMask
    {
        static readonly string[] Names = new string[32];
        static LayerMask()
        {
            Names[0] = "Default"; Names[3] = "Player"; Names[5] = "UI"; Names[6] = "Props"; Names[8] = "Room";
            Names[11] = "Colliders"; Names[14] = "MapRadar"; Names[19] = "Enemies"; Names[22] = "ScanNode";
            Names[23] = "HelmetVisor"; Names[26] = "PlaceableShipObjects";
        }
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

}
