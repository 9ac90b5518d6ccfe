// Stands for Unity's object model: UnityEngine.Object (with its destroyed-is-null equality),
// GameObject, Component, Behaviour, MonoBehaviour (messages sent by name as Unity does: Awake,
// OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit), Transform
// (parent and children), coroutines, and the attributes and exception the scripts use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextInstanceId;
        private readonly int _instanceId = Interlocked.Increment(ref s_nextInstanceId);
        private string _name = "";
        internal bool Destroyed;

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value;

        public int GetInstanceID() => _instanceId;

        private static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.Destroyed;

        private static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            var lhsNull = ReferenceEquals(lhs, null);
            var rhsNull = ReferenceEquals(rhs, null);
            if (lhsNull && rhsNull) return true;
            if (rhsNull) return !IsAlive(lhs);
            if (lhsNull) return !IsAlive(rhs);
            return ReferenceEquals(lhs, rhs);
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
        public static implicit operator bool(Object exists) => IsAlive(exists);

        public override bool Equals(object other)
        {
            if (other is Object o) return CompareBaseObjects(this, o);
            return other == null && !IsAlive(this);
        }

        public override int GetHashCode() => _instanceId;

        public override string ToString() => $"{name} ({GetType().FullName})";

        /// <summary>Destroys at the end of the frame (after t seconds of game time).</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (ReferenceEquals(obj, null)) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
                return;
            }
            World.ScheduleDestroy(obj, t);
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object =>
            World.FindObjects<T>(includeInactive).FirstOrDefault();

    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Owner = this;
            Components.Add(transform);
            World.Add(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy =>
            !Destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            World.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (var required in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                {
                    if (required != null && !required.IsAbstract && GetComponent(required) == null) AddComponent(required);
                }
            }

            var component = (Component)Activator.CreateInstance(componentType, true);
            component.Owner = this;
            Components.Add(component);
            World.Add(component);
            World.RefreshComponent(component);
            return component;
        }

        public Component GetComponent(Type type) => Components.FirstOrDefault(c => !c.Destroyed && type.IsInstanceOfType(c));

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => Components.Where(c => !c.Destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy) return;
                found.AddRange(go.GetComponents<T>());
                foreach (Transform child in go.transform) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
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
        internal GameObject Owner;
        /// <summary>Awake has run.</summary>
        internal bool Awoken;
        /// <summary>OnEnable has run and OnDisable has not run since.</summary>
        internal bool EnableDelivered;
        internal bool Started;

        public GameObject gameObject => Owner;
        public Transform transform => Owner.transform;

        internal override string GetName() => Owner != null ? Owner.name : base.GetName();

        internal override void SetName(string value)
        {
            if (Owner != null) Owner.name = value;
            else base.SetName(value);
        }

        internal virtual bool WantsEnabled => true;

        public Component GetComponent(Type type) => Owner.GetComponent(type);
        public T GetComponent<T>() => Owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => Owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => Owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => Owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => Owner.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (Owner != null) World.RefreshComponent(this);
            }
        }

        internal override bool WantsEnabled => _enabled;

        /// <summary>True once OnEnable has run and until OnDisable runs, as in Unity.</summary>
        public bool isActiveAndEnabled => EnableDelivered;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            World.Coroutines.Add(coroutine);
            coroutine.Resume();
            return coroutine;
        }

        public void StopAllCoroutines()
        {
            foreach (var c in World.Coroutines.Where(c => c.Owner == this).ToList()) c.Stop();
        }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        private readonly List<Transform> _children = new();

        internal Transform() { }

        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, _parent)) return;
            var worldRotation = rotation;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (worldPositionStays) rotation = worldRotation;
            World.Refresh(gameObject);
        }

        internal void Detach()
        {
            _parent?._children.Remove(this);
            _parent = null;
        }

        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    /// <summary>
    /// A running coroutine: resumed after each frame's Update, as Unity does. It yields null (next
    /// frame), WaitForSeconds, a nested IEnumerator or another Coroutine (run until done).
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        private readonly Stack<IEnumerator> _stack = new();
        private int _wakeFrame;
        private double _wakeTime;
        private Coroutine _waitingFor;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            _stack.Push(routine);
        }

        internal bool Ready => !Done && Time.frameCount >= _wakeFrame && World.TimeSeconds >= _wakeTime &&
                               (_waitingFor == null || _waitingFor.Done);

        internal void Stop()
        {
            Done = true;
            World.Coroutines.Remove(this);
        }

        internal void Resume()
        {
            _waitingFor = null;
            while (!Done)
            {
                var top = _stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (!moved)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) Stop();
                    continue;
                }
                _wakeFrame = Time.frameCount + 1;
                _wakeTime = 0;
                switch (top.Current)
                {
                    case WaitForSeconds wait:
                        _wakeTime = World.TimeSeconds + wait.Seconds;
                        return;
                    case IEnumerator nested:
                        _stack.Push(nested);
                        continue;
                    case Coroutine other:
                        _waitingFor = other;
                        return;
                    default:
                        // null or anything else: the next frame.
                        return;
                }
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) => this.header = header;
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContextMenu : Attribute
    {
        public readonly string menuItem;
        public ContextMenu(string itemName) => menuItem = itemName;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public Type m_Type1;
        public Type m_Type2;

        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;

        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) =>
            m_Type1 = requiredComponent2;

        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3)
            : this(requiredComponent, requiredComponent2) => m_Type2 = requiredComponent3;
    }

    public class MissingComponentException : SystemException
    {
        public MissingComponentException() { }
        public MissingComponentException(string message) : base(message) { }
        public MissingComponentException(string message, Exception innerException) : base(message, innerException) { }
    }
}
