// Stand-in for the engine's object model: Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour, ScriptableObject and the physics and render components the plug-in touches.
// Objects live in a plain scene list that Engine steps frame by frame (see Runtime.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool _destroyed;
        private string _name = string.Empty;
        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value;
        public int GetInstanceID() => _id;

        public static implicit operator bool(Object o) => o is not null && !o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aLive = a, bLive = b;
            if (!aLive || !bLive) return aLive == bLive;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, position, rotation);

        /// <summary>
        /// Destruction happens at once in this stub, whereas Unity's Destroy takes effect after the
        /// current Update loop, so the object stays usable until then.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            // A Transform reaches the last branch and is only flagged destroyed; Unity refuses to
            // destroy a Transform and logs an error.
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Component c && c is not Transform) c.Detach();
            else obj._destroyed = true;
        }

        /// <summary>
        /// Empty in this stub, which has no scene loading; in Unity this keeps the object alive
        /// across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        /// <summary>Copies the whole GameObject; for a component, returns its counterpart in the copy.</summary>
        private static Object Clone(Object original, Vector3? position, Quaternion? rotation)
        {
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            GameObject copy = source.CloneHierarchy(position, rotation);
            return original is Component c ? copy.Components[source.Components.IndexOf(c)] : copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;
        /// <summary>
        /// Any integer is stored here, while Unity accepts only layers 0 to 31 and logs an error
        /// otherwise.
        /// </summary>
        public int layer { get; set; }
        public Transform transform { get; private set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public GameObject(string name) : this(name, true) { }

        private GameObject(string name, bool addTransform)
        {
            this.name = name;
            if (addTransform) transform = (Transform)AddComponent(typeof(Transform));
            Engine.Register(this);
        }

        /// <summary>
        /// Deactivating calls nothing in this stub, while Unity calls OnDisable on the enabled
        /// behaviours in the hierarchy.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            if (value && activeInHierarchy) Engine.AwakeHierarchy(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            if (component is Transform t && transform == null) transform = t;
            if (activeInHierarchy) Engine.Awake(component);
            return component;
        }

        public T GetComponent<T>() => Components.Where(c => c).OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        internal void DestroyHierarchy()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyHierarchy();
            foreach (Component c in Components.ToArray()) Engine.OnDestroy(c);
            foreach (Component c in Components) c._destroyed = true;
            transform.SetParent(null, false);
            _destroyed = true;
            Engine.Unregister(this);
        }

        /// <summary>
        /// Copies this object, its children and their components. References between members of the
        /// copied hierarchy are pointed at the copies; serializable plain classes are copied too.
        /// </summary>
        internal GameObject CloneHierarchy(Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CopyNode(this, null, map);
            root.name = name + "(Clone)";
            foreach (Object copy in map.Values.ToArray())
            {
                if (copy is Component component && copy is not Transform) Remap(component, map);
            }
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            if (root.activeInHierarchy) Engine.AwakeHierarchy(root);
            return root;
        }

        private static GameObject CopyNode(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, false) { layer = source.layer, _activeSelf = source._activeSelf };
            map[source] = copy;
            foreach (Component c in source.Components)
            {
                if (!c) continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                foreach (FieldInfo field in SerializedFields(c.GetType())) field.SetValue(clone, field.GetValue(c));
                clone.Attach(copy);
                if (clone is Transform t) { copy.transform = t; t.ClearHierarchy(); }
                map[c] = clone;
            }
            copy.transform._parent = parent;
            parent?.Children.Add(copy.transform);
            foreach (Transform child in source.transform.Children) CopyNode(child.gameObject, copy.transform, map);
            return copy;
        }

        private static readonly Dictionary<Type, FieldInfo[]> Serialized = new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// The fields a copy takes over, as the engine serializes them: the engine's own component
        /// state and every public, writable field; other fields start fresh.
        /// </summary>
        private static FieldInfo[] SerializedFields(Type type)
        {
            if (Serialized.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            // SerializeField and NonSerialized are ignored: a private field of a plug-in type is
            // never copied and a public one always is. Unity copies a private field marked
            // SerializeField and skips a public one marked NonSerialized.
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Component).Assembly || t.Namespace == "UnityEngine.UI";
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.IsInitOnly && (engine || f.IsPublic)));
            }
            return Serialized[type] = list.ToArray();
        }

        private static void Remap(object target, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo field in SerializedFields(target.GetType())) field.SetValue(target, RemapValue(field.GetValue(target), map));
        }

        private static object RemapValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case Array array when typeof(Object).IsAssignableFrom(array.GetType().GetElementType()):
                    var copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(RemapValue(copy.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]):
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) newList.Add(RemapValue(item, map));
                    return newList;
                default:
                    if (value.GetType().IsClass && value.GetType().IsSerializable && !(value is string) && !(value is Delegate) && !(value is IEnumerable))
                    {
                        object clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
                        foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                        {
                            field.SetValue(clone, RemapValue(field.GetValue(clone), map));
                        }
                        return clone;
                    }
                    return value;
            }
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        internal bool _awoken, _started;
        internal List<Coroutine> _coroutines;

        internal override string GetName() => _gameObject != null ? _gameObject.name : base.GetName();
        internal override void SetName(string value) { if (_gameObject != null) _gameObject.name = value; else base.SetName(value); }

        internal void Attach(GameObject owner)
        {
            _gameObject = owner;
            owner.Components.Add(this);
        }

        internal void Detach()
        {
            Engine.OnDestroy(this);
            _destroyed = true;
            _gameObject?.Components.Remove(this);
        }


        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(transform, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            result.AddRange(t.gameObject.Components.Where(c => c).OfType<T>());
            foreach (Transform child in t.Children) Collect(child, includeInactive, result);
        }
    }

    public sealed class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> Children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => _parent;

        internal void ClearHierarchy() { _parent = null; Children = new List<Transform>(); }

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

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = _parent == null ? point : _parent.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        /// <summary>
        /// Local scale is left as it is, so the world scale changes under a scaled parent; Unity's
        /// SetParent with worldPositionStays also adjusts the local scale to keep the world scale.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
            if (gameObject.activeInHierarchy) Engine.AwakeHierarchy(gameObject);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.Children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                if (t == other) return true;
            }
            return false;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Toggling this only stores the flag; Unity calls OnEnable or OnDisable when it changes.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// This stub does not check for an inactive GameObject; Unity refuses to start a coroutine
        /// on one and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            (_coroutines ??= new List<Coroutine>()).Add(coroutine);
            Engine.Advance(this, coroutine);
            return coroutine;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs in this stub; Unity also calls Awake and OnEnable on a new
        /// ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
    }

    public class MeshFilter : Component { }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64
    }

    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }

    /// <summary>Holds velocity and constraints; no physics runs in the stand-in.</summary>
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public float mass { get; set; } = 1f;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>
        /// Force and Acceleration change velocity by the full amount at once in this stub, and
        /// frozen axes in constraints are not applied; Unity applies these modes over a physics
        /// step, scaled by Time.fixedDeltaTime.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            linearVelocity += mode == ForceMode.VelocityChange || mode == ForceMode.Acceleration ? force : force / mass;
        }
    }
}
