// Stands for UnityEngine.UIElements' element tree: CallbackEventHandler (callbacks and event
// dispatch), Focusable, VisualElement (children, class list, inline style, enabled state,
// scheduler), the panel an element tree sits on and its FocusController. Nothing is laid out or
// drawn: layout rects stay zero.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }

    [Flags]
    public enum UsageHints
    {
        None = 0,
        DynamicTransform = 1 << 0,
        GroupTransform = 1 << 1,
        MaskContainer = 1 << 2,
        DynamicColor = 1 << 3,
        DynamicPostProcessing = 1 << 4,
        LargePixelCoverage = 1 << 5
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        private sealed class Registration
        {
            public Type EventType;
            public Delegate Callback;
            public TrickleDown Phase;
            public Action<EventBase> Invoke;
        }

        private readonly List<Registration> _callbacks = new();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            Register(typeof(TEventType), callback, useTrickleDown, e => callback((TEventType)e));
        }

        public void RegisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TUserArgsType userArgs, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            Register(typeof(TEventType), callback, useTrickleDown, e => callback((TEventType)e, userArgs));
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            Unregister(typeof(TEventType), callback, useTrickleDown);
        }

        public void UnregisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            Unregister(typeof(TEventType), callback, useTrickleDown);
        }

        private void Register(Type eventType, Delegate callback, TrickleDown phase, Action<EventBase> invoke)
        {
            // As in Unity, registering the same callback for the same phase again does nothing.
            if (_callbacks.Any(r => r.EventType == eventType && r.Phase == phase && r.Callback.Equals(callback)))
            {
                return;
            }
            _callbacks.Add(new Registration { EventType = eventType, Callback = callback, Phase = phase, Invoke = invoke });
        }

        private void Unregister(Type eventType, Delegate callback, TrickleDown phase)
        {
            _callbacks.RemoveAll(r => r.EventType == eventType && r.Phase == phase && r.Callback.Equals(callback));
        }

        public bool HasTrickleDownHandlers() => _callbacks.Any(r => r.Phase == TrickleDown.TrickleDown);

        public bool HasBubbleUpHandlers() => _callbacks.Any(r => r.Phase == TrickleDown.NoTrickleDown);

        public abstract void SendEvent(EventBase e);

        /// <summary>
        /// Runs this handler's callbacks for the event's current phase: trickle-down callbacks while
        /// trickling, bubble-up ones while bubbling, both (trickle-down first) at the target.
        /// </summary>
        public virtual void HandleEvent(EventBase evt)
        {
            if (evt.propagationPhase == PropagationPhase.AtTarget)
            {
                Invoke(evt, TrickleDown.TrickleDown);
                Invoke(evt, TrickleDown.NoTrickleDown);
            }
            else
            {
                Invoke(evt, evt.propagationPhase == PropagationPhase.TrickleDown ? TrickleDown.TrickleDown : TrickleDown.NoTrickleDown);
            }
        }

        private void Invoke(EventBase evt, TrickleDown phase)
        {
            var type = evt.GetType();
            // A snapshot, since callbacks often unregister themselves (Dispose on detach).
            foreach (var registration in _callbacks.Where(r => r.EventType == type && r.Phase == phase).ToList())
            {
                if (evt.isImmediatePropagationStopped)
                {
                    return;
                }
                if (_callbacks.Contains(registration))
                {
                    registration.Invoke(evt);
                }
            }
        }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        protected Focusable()
        {
            focusable = true;
        }

        public abstract FocusController focusController { get; }

        public virtual bool focusable { get; set; }

        public int tabIndex { get; set; }

        public bool delegatesFocus { get; set; }

        public virtual bool canGrabFocus => focusable;

        public virtual void Focus()
        {
            focusController?.SwitchFocus(canGrabFocus ? this : null);
        }

        public virtual void Blur()
        {
            focusController?.Blur(this);
        }
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
    }

    /// <summary>
    /// The panel a UIDocument's tree sits on: its root element and its focus.
    /// </summary>
    internal sealed class Panel : IPanel
    {
        public Panel()
        {
            focusController = new FocusController();
            visualTree = new VisualElement { name = "PanelRoot" };
            visualTree.SetPanel(this);
        }

        public VisualElement visualTree { get; }
        public FocusController focusController { get; }
    }

    public class FocusController
    {
        public Focusable focusedElement { get; private set; }

        /// <summary>
        /// Moves the focus, sending FocusOut and FocusIn, then Blur and Focus, as Unity does.
        /// </summary>
        internal void SwitchFocus(Focusable newFocusedElement)
        {
            var old = focusedElement;
            if (old == newFocusedElement)
            {
                return;
            }

            if (old != null)
            {
                using var e = FocusOutEvent.GetPooled(old, newFocusedElement);
                old.SendEvent(e);
            }
            if (newFocusedElement != null)
            {
                using var e = FocusInEvent.GetPooled(newFocusedElement, old);
                newFocusedElement.SendEvent(e);
            }

            focusedElement = newFocusedElement;

            if (old != null)
            {
                using var e = BlurEvent.GetPooled(old, newFocusedElement);
                old.SendEvent(e);
            }
            if (newFocusedElement != null)
            {
                using var e = FocusEvent.GetPooled(newFocusedElement, old);
                newFocusedElement.SendEvent(e);
            }
        }

        internal void Blur(Focusable element)
        {
            if (focusedElement == element)
            {
                SwitchFocus(null);
            }
        }

        /// <summary>
        /// A press or click focuses the nearest element, from the target up, that can take focus;
        /// pressing where nothing can takes the focus away.
        /// </summary>
        internal void FocusOnPointer(VisualElement target)
        {
            var element = target;
            while (element != null && !element.canGrabFocus)
            {
                element = element.hierarchy.parent;
            }
            SwitchFocus(element);
        }

        /// <summary>
        /// An element leaving the panel takes the focus with it.
        /// </summary>
        internal void OnLeavingPanel(VisualElement element)
        {
            if (focusedElement == element)
            {
                focusedElement = null;
            }
        }
    }

    public class VisualElement : Focusable
    {
        private readonly List<VisualElement> _children = new();
        private readonly List<string> _classes = new();
        private readonly InlineStyle _style = new();
        private VisualElement _parent;
        private VisualElement _logicalParent;
        private bool _enabledSelf = true;

        public VisualElement()
        {
            focusable = false;
            schedule = new Scheduler(this);
        }

        // -------- Identity and data --------

        public string name { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public string viewDataKey { get; set; }
        public PickingMode pickingMode { get; set; }
        public UsageHints usageHints { get; set; }

        // -------- Style --------

        public IStyle style => _style;
        public IResolvedStyle resolvedStyle => _style;

        /// <summary>Whether the element is drawn (its visibility style), as in Unity.</summary>
        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>Nothing is laid out: the rects stay zero.</summary>
        public Rect layout => new Rect(0, 0, 0, 0);
        public Rect contentRect => new Rect(0, 0, 0, 0);
        public Rect worldBound => new Rect(0, 0, 0, 0);
        public Rect localBound => new Rect(0, 0, 0, 0);

        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        /// <summary>Asks for a repaint: generateVisualContent runs on the next UI tick.</summary>
        public void MarkDirtyRepaint()
        {
            UIElementsLoop.MarkDirty(this);
        }

        // -------- Class list --------

        public IEnumerable<string> GetClasses() => _classes.ToList();

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !_classes.Contains(className))
            {
                _classes.Add(className);
            }
        }

        public void RemoveFromClassList(string className) => _classes.Remove(className);

        public void ToggleInClassList(string className) => EnableInClassList(className, !ClassListContains(className));

        public void EnableInClassList(string className, bool enable)
        {
            if (enable)
            {
                AddToClassList(className);
            }
            else
            {
                RemoveFromClassList(className);
            }
        }

        public bool ClassListContains(string cls) => _classes.Contains(cls);

        public void ClearClassList() => _classes.Clear();

        // -------- Enabled state --------

        public bool enabledSelf => _enabledSelf;

        public bool enabledInHierarchy => _enabledSelf && (_parent == null || _parent.enabledInHierarchy);

        public void SetEnabled(bool value) => _enabledSelf = value;

        public override bool canGrabFocus
        {
            get
            {
                if (!focusable || !enabledInHierarchy || panel == null)
                {
                    return false;
                }
                for (var e = this; e != null; e = e._parent)
                {
                    if (e.resolvedStyle.display == DisplayStyle.None || !e.visible)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        // -------- Panel and focus --------

        public IPanel panel { get; private set; }

        public override FocusController focusController => panel?.focusController;

        /// <summary>
        /// Moves this subtree onto another panel (or off any): DetachFromPanelEvent to each of its
        /// elements while still on the old panel, AttachToPanelEvent to each once on the new one.
        /// </summary>
        internal void SetPanel(IPanel newPanel)
        {
            var oldPanel = panel;
            if (oldPanel == newPanel)
            {
                return;
            }

            var elements = new List<VisualElement>();
            void Collect(VisualElement e)
            {
                elements.Add(e);
                foreach (var child in e._children)
                {
                    Collect(child);
                }
            }
            Collect(this);

            if (oldPanel != null)
            {
                foreach (var e in elements)
                {
                    using var detach = DetachFromPanelEvent.GetPooled(oldPanel, newPanel);
                    detach.target = e;
                    e.SendEvent(detach);
                }
                foreach (var e in elements)
                {
                    oldPanel.focusController.OnLeavingPanel(e);
                }
            }

            foreach (var e in elements)
            {
                e.panel = newPanel;
            }

            if (newPanel != null)
            {
                foreach (var e in elements)
                {
                    if (e.generateVisualContent != null)
                    {
                        UIElementsLoop.MarkDirty(e);
                    }
                    using var attach = AttachToPanelEvent.GetPooled(oldPanel, newPanel);
                    attach.target = e;
                    e.SendEvent(attach);
                }
            }
        }

        // -------- Children --------

        /// <summary>The element children are added to; the element itself unless a control has an inner one.</summary>
        public virtual VisualElement contentContainer => this;

        public Hierarchy hierarchy => new Hierarchy(this);

        /// <summary>
        /// The element this one was added to: for a child of a control with an inner
        /// contentContainer (ScrollView), the control itself, as in Unity. hierarchy.parent is the
        /// actual parent.
        /// </summary>
        public VisualElement parent => _logicalParent;

        public int childCount => contentContainer == this ? _children.Count : contentContainer.childCount;

        public VisualElement this[int key] => ElementAt(key);

        public IEnumerable<VisualElement> Children() => contentContainer == this ? _children.ToList() : contentContainer.Children();

        public void Add(VisualElement child)
        {
            if (contentContainer == this)
            {
                hierarchy.Add(child);
            }
            else
            {
                contentContainer.Add(child);
                child._logicalParent = this;
            }
        }

        public void Insert(int index, VisualElement element)
        {
            if (contentContainer == this)
            {
                hierarchy.Insert(index, element);
            }
            else
            {
                contentContainer.Insert(index, element);
                element._logicalParent = this;
            }
        }

        public void Remove(VisualElement element)
        {
            if (contentContainer == this)
            {
                hierarchy.Remove(element);
            }
            else
            {
                contentContainer.Remove(element);
            }
        }

        public void RemoveAt(int index)
        {
            if (contentContainer == this)
            {
                hierarchy.RemoveAt(index);
            }
            else
            {
                contentContainer.RemoveAt(index);
            }
        }

        public void Clear()
        {
            if (contentContainer == this)
            {
                hierarchy.Clear();
            }
            else
            {
                contentContainer.Clear();
            }
        }

        public VisualElement ElementAt(int index) => contentContainer == this ? _children[index] : contentContainer.ElementAt(index);

        public int IndexOf(VisualElement element) => contentContainer == this ? _children.IndexOf(element) : contentContainer.IndexOf(element);

        /// <summary>Whether child is somewhere below this element.</summary>
        public bool Contains(VisualElement child)
        {
            for (var e = child?._parent; e != null; e = e._parent)
            {
                if (e == this)
                {
                    return true;
                }
            }
            return false;
        }

        public void RemoveFromHierarchy()
        {
            _parent?.hierarchy.Remove(this);
        }

        /// <summary>Moves the element last among its siblings, drawn over them.</summary>
        public void BringToFront()
        {
            if (_parent != null)
            {
                _parent._children.Remove(this);
                _parent._children.Add(this);
            }
        }

        /// <summary>Moves the element first among its siblings, drawn under them.</summary>
        public void SendToBack()
        {
            if (_parent != null)
            {
                _parent._children.Remove(this);
                _parent._children.Insert(0, this);
            }
        }

        public struct Hierarchy
        {
            private readonly VisualElement _owner;

            internal Hierarchy(VisualElement owner)
            {
                _owner = owner;
            }

            public VisualElement parent => _owner._parent;

            public int childCount => _owner._children.Count;

            public VisualElement this[int key] => _owner._children[key];

            public void Add(VisualElement child) => Insert(_owner._children.Count, child);

            public void Insert(int index, VisualElement child)
            {
                if (child == null)
                {
                    throw new ArgumentException("Cannot insert null child");
                }
                if (child == _owner)
                {
                    throw new ArgumentException("Cannot insert element as its own child");
                }

                if (child._parent == _owner)
                {
                    // Moving within the same parent keeps the panel, so no panel events.
                    var old = _owner._children.IndexOf(child);
                    _owner._children.RemoveAt(old);
                    if (old < index)
                    {
                        index--;
                    }
                    _owner._children.Insert(index, child);
                    child._logicalParent = _owner;
                    return;
                }

                if (child._parent != null)
                {
                    child._parent._children.Remove(child);
                }
                child._parent = _owner;
                child._logicalParent = _owner;
                _owner._children.Insert(index, child);
                child.SetPanel(_owner.panel);
            }

            public void Remove(VisualElement child)
            {
                if (child == null || child._parent != _owner)
                {
                    throw new ArgumentException("This VisualElement is not my child");
                }
                RemoveAt(_owner._children.IndexOf(child));
            }

            public void RemoveAt(int index)
            {
                var child = _owner._children[index];
                _owner._children.RemoveAt(index);
                child._parent = null;
                child._logicalParent = null;
                child.SetPanel(null);
            }

            public void Clear()
            {
                foreach (var child in _owner._children.ToList())
                {
                    Remove(child);
                }
            }

            public VisualElement ElementAt(int index) => _owner._children[index];

            public int IndexOf(VisualElement element) => _owner._children.IndexOf(element);

            public IEnumerable<VisualElement> Children() => _owner._children.ToList();
        }

        // -------- Events --------

        /// <summary>
        /// Dispatches the event at once: trickle-down from the root to the target's parent, then
        /// the target, then bubble-up to the root (for events that trickle and bubble). A press or
        /// click first moves the focus, as Unity does on pointer down.
        /// </summary>
        public override void SendEvent(EventBase e)
        {
            if (e.target == null)
            {
                e.target = this;
            }
            var target = e.target as VisualElement ?? this;

            if (e is ClickEvent or PointerDownEvent or MouseDownEvent && target.panel != null)
            {
                target.panel.focusController.FocusOnPointer(target);
            }

            var ancestors = new List<VisualElement>();
            for (var a = target._parent; a != null; a = a._parent)
            {
                ancestors.Add(a);
            }

            if (e.tricklesDown)
            {
                e.propagationPhase = PropagationPhase.TrickleDown;
                for (var i = ancestors.Count - 1; i >= 0 && !e.isPropagationStopped; i--)
                {
                    Deliver(ancestors[i], e);
                }
            }

            if (!e.isPropagationStopped)
            {
                e.propagationPhase = PropagationPhase.AtTarget;
                Deliver(target, e);
            }

            if (e.bubbles)
            {
                e.propagationPhase = PropagationPhase.BubbleUp;
                for (var i = 0; i < ancestors.Count && !e.isPropagationStopped; i++)
                {
                    Deliver(ancestors[i], e);
                }
            }

            e.propagationPhase = PropagationPhase.None;
            e.currentTarget = null;
        }

        private static void Deliver(VisualElement element, EventBase e)
        {
            if (e.skipDisabledElements && !element.enabledInHierarchy)
            {
                return;
            }
            e.currentTarget = element;
            element.HandleEvent(e);
        }

        // -------- Scheduler --------

        public IVisualElementScheduler schedule { get; }

        private sealed class Scheduler : IVisualElementScheduler
        {
            private readonly VisualElement _element;

            public Scheduler(VisualElement element)
            {
                _element = element;
            }

            public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent) => UIElementsLoop.Schedule(_element, timerUpdateEvent);

            public IVisualElementScheduledItem Execute(Action updateEvent) => UIElementsLoop.Schedule(_element, _ => updateEvent());
        }

        public override string ToString() => $"{GetType().Name} {name} ({string.Join(" ", _classes)})";
    }

    public struct TimerState
    {
        public long start { get; set; }
        public long now { get; set; }
        public long deltaTime => now - start;
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
        IVisualElementScheduledItem ForDuration(long durationMs);
    }
}
