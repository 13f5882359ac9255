// Stand-in for Unity's engine core (UnityEngine): objects and their null semantics, game objects,
// components, the transform hierarchy, MonoBehaviour messages, Instantiate as Unity serializes,
// and a frame step. The engine itself is not rebuilt.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        // Every live object, as Resources.FindObjectsOfTypeAll sees them.
        internal static readonly List<Object> Live = new List<Object>();
        private string _name = "";
        internal bool Destroyed;

        public Object() { Live.Add(this); }

        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object left, Object right)
        {
            bool leftNull = left is null || left.Destroyed, rightNull = right is null || right.Destroyed;
            return leftNull || rightNull ? leftNull && rightNull : ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right) => !(left == right);
        public static implicit operator bool(Object value) => !(value is null) && !value.Destroyed;
        public override bool Equals(object other) => other is Object value ? this == value : other is null && this == null;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        internal virtual Object Copy() => throw new NotSupportedException("Cannot instantiate " + GetType().Name + ".");

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, true);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var copy = original is GameObject gameObject
                ? Cloning.CloneHierarchy(gameObject, parent, instantiateInWorldSpace)
                : original.Copy();
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }

        /// <summary>
        /// Destroy runs at once here, exactly as DestroyImmediate does. Unity delays the actual
        /// destruction until after the current frame's Update loop, so in Unity the object still
        /// tests as non-null for the rest of that frame.
        /// </summary>
        public static void Destroy(Object value) => DestroyImmediate(value);

        public static void DestroyImmediate(Object value)
        {
            if (value == null) return;
            switch (value)
            {
                case GameObject gameObject: gameObject.DestroyHierarchy(); break;
                // Destroying a Transform is silently ignored here. Unity also refuses to destroy
                // it, but logs an error when asked.
                case Transform _: return;
                case Component component: component.gameObject.DestroyComponent(component); break;
                default: value.MarkDestroyed(); break;
            }
        }

        // Scenes are not rebuilt, so nothing is unloaded and every object already survives.
        public static void DontDestroyOnLoad(Object target) { }

        internal void MarkDestroyed()
        {
            Destroyed = true;
            Live.Remove(this);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }
        /// <summary>
        /// Any int is stored here. Unity only accepts layers 0 to 31 and logs an error for any
        /// other value.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == _active) return;
            if (!value) Messages.Deactivate(this);
            var wasActive = activeInHierarchy;
            _active = value;
            if (!wasActive && activeInHierarchy) Messages.Activate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour) Messages.Wake(behaviour);
            return component;
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.SelfAndDescendants(includeInactive).SelectMany(node => node.gameObject.Components.OfType<T>()).ToArray();

        public T GetComponentInParent<T>()
        {
            for (var node = transform; node != null; node = node.parent)
            {
                if (!node.gameObject.activeInHierarchy) continue;
                var found = node.gameObject.Components.OfType<T>().FirstOrDefault();
                if (found != null) return found;
            }
            return default;
        }

        internal void DestroyComponent(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                if (behaviour.enabled && activeInHierarchy) Messages.Send(behaviour, "OnDisable");
                if (behaviour.Awoken) Messages.Send(behaviour, "OnDestroy");
            }
            Components.Remove(component);
            component.MarkDestroyed();
        }

        internal void DestroyHierarchy()
        {
            if (Destroyed) return;
            if (activeInHierarchy) Messages.Deactivate(this);
            foreach (var node in transform.SelfAndDescendants(true).ToArray())
            {
                foreach (var component in node.gameObject.Components.ToArray())
                    if (component is MonoBehaviour behaviour && behaviour.Awoken && !behaviour.Destroyed) Messages.Send(behaviour, "OnDestroy");
            }
            foreach (var node in transform.SelfAndDescendants(true).ToArray())
            {
                foreach (var component in node.gameObject.Components) component.MarkDestroyed();
                node.gameObject.MarkDestroyed();
            }
            transform.Link(null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour behaviour && gameObject.activeInHierarchy)
                    Messages.Send(behaviour, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken;
    }

    public sealed class Transform : Component, IEnumerable
    {
        [SerializeField] private Vector3 _localPosition;
        [SerializeField] private Quaternion _localRotation = Quaternion.identity;
        [SerializeField] private Vector3 _localScale = Vector3.one;
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Matrix4x4 localToWorldMatrix =>
            _parent is null ? Matrix4x4.TRS(_localPosition, _localRotation, _localScale)
                : _parent.localToWorldMatrix * Matrix4x4.TRS(_localPosition, _localRotation, _localScale);

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(_localPosition);
            set => _localPosition = _parent is null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        // The scale left once the world rotation is taken out of the world matrix; exact without skew.
        public Vector3 lossyScale
        {
            get
            {
                var scale = Matrix4x4.Rotate(Quaternion.Inverse(rotation)) * localToWorldMatrix;
                return new Vector3(scale.m00, scale.m11, scale.m22);
            }
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>
        /// This stub sends no OnTransformParentChanged or OnTransformChildrenChanged message when
        /// the parent changes, unlike Unity, which sends both.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            var worldScale = lossyScale;
            var wasActive = gameObject.activeInHierarchy;
            if (wasActive && newParent != null && !newParent.gameObject.activeInHierarchy) Messages.Deactivate(gameObject);
            Link(newParent);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                var parentScale = _parent is null ? Vector3.one : _parent.lossyScale;
                _localScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
            }
            if (!wasActive && gameObject.activeInHierarchy) Messages.Activate(gameObject);
        }

        internal void Link(Transform newParent)
        {
            _parent?._children.Remove(this);
            _parent = newParent;
            newParent?._children.Add(this);
        }

        public Transform Find(string path)
        {
            var node = this;
            foreach (var part in path.Split('/'))
            {
                node = node._children.FirstOrDefault(child => child.name == part);
                if (node is null) return null;
            }
            return node;
        }

        internal IEnumerable<Transform> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (var child in _children.ToArray())
                foreach (var node in child.SelfAndDescendants(includeInactive)) yield return node;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    // Stand-in only: one frame of the player loop, Update on every live behaviour, then LateUpdate.
    public static class Frame
    {
        /// <summary>
        /// Start is never sent in this stub. Unity sends Start once to each enabled behaviour
        /// before its first Update.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            foreach (var message in new[] { "Update", "LateUpdate" })
                foreach (var behaviour in Object.Live.OfType<MonoBehaviour>().ToArray())
                    if (!behaviour.Destroyed && behaviour.enabled && behaviour.Awoken && behaviour.gameObject.activeInHierarchy)
                        Messages.Send(behaviour, message);
        }
    }

    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            var type = behaviour.GetType();
            if (!Methods.TryGetValue((type, message), out var method))
            {
                for (var owner = type; method is null && owner != typeof(MonoBehaviour); owner = owner.BaseType)
                    method = owner.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, message)] = method;
            }
            try { method?.Invoke(behaviour, null); }
            // As in Unity, an exception in a message is logged and the caller goes on.
            catch (TargetInvocationException error) { Console.WriteLine(error.InnerException); }
        }

        internal static void Wake(MonoBehaviour behaviour)
        {
            if (!behaviour.Awoken)
            {
                behaviour.Awoken = true;
                Send(behaviour, "Awake");
            }
            if (behaviour.enabled && !behaviour.Destroyed && behaviour.gameObject.activeInHierarchy) Send(behaviour, "OnEnable");
        }

        internal static void Activate(GameObject root)
        {
            foreach (var node in root.transform.SelfAndDescendants(false).ToArray())
                foreach (var behaviour in node.gameObject.Components.OfType<MonoBehaviour>().ToArray())
                    Wake(behaviour);
        }

        internal static void Deactivate(GameObject root)
        {
            foreach (var node in root.transform.SelfAndDescendants(false).ToArray())
                foreach (var behaviour in node.gameObject.Components.OfType<MonoBehaviour>().ToArray())
                    if (behaviour.enabled && behaviour.Awoken) Send(behaviour, "OnDisable");
        }
    }

    // Instantiate of a game object: copies the hierarchy and every serialized field the way Unity
    // serializes it, pointing references into the copied hierarchy at the copies.
    internal static class Cloning
    {
        internal static GameObject CloneHierarchy(GameObject original, Transform parent, bool worldSpace)
        {
            var map = new Dictionary<Object, Object>();
            var root = CopyNode(original, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component source)
                    CopyFields(source, pair.Value, source.GetType(), map);
            root.transform.Link(parent);
            if (worldSpace && parent != null)
            {
                root.transform.position = original.transform.position;
                root.transform.rotation = original.transform.rotation;
            }
            if (root.activeInHierarchy) Messages.Activate(root);
            return root;
        }

        private static GameObject CopyNode(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer };
            copy.SetActive(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var component in source.Components.Where(component => !(component is Transform)))
            {
                var instance = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(instance);
                map[component] = instance;
            }
            foreach (Transform child in source.transform) CopyNode(child.gameObject, map).transform.Link(copy.transform);
            return copy;
        }

        private static void CopyFields(object source, object target, Type type, Dictionary<Object, Object> map)
        {
            for (; type != null && type != typeof(Component) && type != typeof(object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((field.IsPublic || field.IsDefined(typeof(SerializeField))) && !field.IsNotSerialized && !field.IsInitOnly && Serializable(field.FieldType))
                        field.SetValue(target, CopyValue(field.GetValue(source), map));
        }

        private static bool Serializable(Type type)
        {
            // Arrays of arrays and lists of lists pass this check and are copied here. Unity's
            // serializer leaves jagged arrays and nested containers out.
            if (type.IsArray) return Serializable(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(type.GetGenericArguments()[0]);
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type)) return true;
            if (typeof(Delegate).IsAssignableFrom(type) || type.Assembly == typeof(object).Assembly) return false;
            return type.IsValueType || type.IsDefined(typeof(SerializableAttribute), false) && !type.IsAbstract;
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                // A null field stays null in the copy. After Unity's serializer copies it, the
                // same field holds an empty array or list, or a newly built instance of a
                // serializable class.
                case null: return null;
                case Object reference: return map.TryGetValue(reference, out var copy) ? copy : reference;
                case string _: return value;
                case Array array:
                    var newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (var index = 0; index < array.Length; index++) newArray.SetValue(CopyValue(array.GetValue(index), map), index);
                    return newArray;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) newList.Add(CopyValue(item, map));
                    return newList;
            }
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return value;
            // Structs are copied by value, serializable classes made anew; both are copied deep.
            var result = type.IsValueType ? value : Activator.CreateInstance(type, true);
            CopyFields(value, result, type, map);
            return result;
        }
    }
}
