// Stands for Unity's object model: Object (destroyed equals null), GameObject, components
// (MonoBehaviour messages sent by name), Transform, coroutines, and the attributes the scripts use.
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

        public override bool Equals(object other)
        {
            if (other is Object o) return CompareBaseObjects(this, o);
            return other == null && !IsAlive(this);
        }

        public override int GetHashCode() => _instanceId;

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object =>
            World.FindObjects<T>(includeInactive).FirstOrDefault();

        /// <summary>Destroys an asset the scripts made (a material or texture): it then equals null.</summary>
        public static void Destroy(Object obj)
        {
            // Only the flag is set, and at once, unlike Unity, which defers destruction until
            // after the current Update loop and sends OnDisable and OnDestroy; this method sends
            // neither.
            if (!ReferenceEquals(obj, null)) obj.Destroyed = true;
        }

    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Owner = this;
            Components.Add(transform);
            World.Add(this);
        }

        public Transform transform { get; }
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
                if (!require.m_Type0.IsAbstract && GetComponent(require.m_Type0) == null) AddComponent(require.m_Type0);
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

        public T GetComponent<T>() => Owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => Owner.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => Owner.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => Owner.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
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

        public Transform parent => _parent;

        /// <summary>Keeps the world rotation, as in Unity.</summary>
        public void SetParent(Transform parent)
        {
            if (ReferenceEquals(parent, _parent)) return;
            // Only the world rotation is kept; localScale stays as it was, unlike Unity, whose
            // SetParent also adjusts the local position and scale so that the world position and
            // scale stay the same.
            var worldRotation = rotation;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            rotation = worldRotation;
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

    /// <summary>A running coroutine, resumed after each frame's Update; it yields null or WaitForSeconds.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        private readonly IEnumerator _routine;
        private int _wakeFrame;
        private double _wakeTime;
        private bool _done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            _routine = routine;
        }

        internal bool Ready => !_done && Time.frameCount >= _wakeFrame && Time.TimeSeconds >= _wakeTime;

        internal void Stop()
        {
            _done = true;
            World.Coroutines.Remove(this);
        }

        internal void Resume()
        {
            bool moved;
            try
            {
                moved = _routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Stop();
                return;
            }
            if (!moved)
            {
                Stop();
                return;
            }
            _wakeFrame = Time.frameCount + 1;
            // Any yielded value other than WaitForSeconds, a nested Coroutine included, waits just
            // one frame here, unlike Unity, where yielding a Coroutine waits until that coroutine
            // finishes.
            _wakeTime = _routine.Current is WaitForSeconds wait ? Time.TimeSeconds + wait.Seconds : 0;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContextMenu : Attribute
    {
        public ContextMenu(string itemName) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
    }

    public class MissingComponentException : SystemException
    {
        public MissingComponentException(string message) : base(message) { }
    }
}
