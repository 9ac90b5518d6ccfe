// Stands for UnityEngine.UIElements' element tree: callbacks and event dispatch, Focusable,
// VisualElement, the panel a tree sits on and its FocusController. Nothing is laid out or drawn.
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
        DynamicColor = 1 << 3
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

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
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

        public abstract void SendEvent(EventBase e);

        /// <summary>Runs the callbacks of the event's phase; at the target, trickle-down ones then bubble-up ones.</summary>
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
        FocusController focusController { get; }
    }

    /// <summary>The panel a UIDocument's tree sits on.</summary>
    internal sealed class Panel : IPanel
    {
        public Panel()
        {
            focusController = new FocusController();
            visualTree = new VisualElement();
            visualTree.SetPanel(this);
        }

        public VisualElement visualTree { get; }
        public FocusController focusController { get; }
    }

    public class FocusController
    {
        public Focusable focusedElement { get; private set; }

        /// <summary>Moves the focus: FocusIn, then Blur and Focus, as Unity does.</summary>
        internal void SwitchFocus(Focusable newFocusedElement)
        {
            var old = focusedElement;
            if (old == newFocusedElement)
            {
                return;
            }

            // Unlike Unity, which sends a FocusOutEvent to the old element before this
            // FocusInEvent, the stub sends no FocusOutEvent, and none of these focus events
            // carries a relatedTarget.
            if (newFocusedElement != null)
            {
                using var e = FocusInEvent.GetPooled();
                newFocusedElement.SendEvent(e);
            }

            focusedElement = newFocusedElement;

            if (old != null)
            {
                using var e = BlurEvent.GetPooled();
                old.SendEvent(e);
            }
            if (newFocusedElement != null)
            {
                using var e = FocusEvent.GetPooled();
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

        /// <summary>A press or click focuses the nearest focusable element from the target up, or none.</summary>
        internal void FocusOnPointer(VisualElement target)
        {
            var element = target;
            while (element != null && !element.canGrabFocus)
            {
                element = element.hierarchy.parent;
            }
            SwitchFocus(element);
        }

        /// <summary>An element leaving the panel takes the focus with it.</summary>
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

        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        /// <summary>Asks for a repaint: generateVisualContent runs on the next UI tick.</summary>
        public void MarkDirtyRepaint()
        {
            UIElementsLoop.MarkDirty(this);
        }

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !_classes.Contains(className))
            {
                _classes.Add(className);
            }
        }

        public void RemoveFromClassList(string className) => _classes.Remove(className);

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

        // -------- Enabled state --------

        public bool enabledSelf => _enabledSelf;

        public bool enabledInHierarchy => _enabledSelf && (_parent == null || _parent.enabledInHierarchy);

        /// <summary>
        /// Only the flag changes; Unity's SetEnabled also toggles the unity-disabled class and the
        /// disabled pseudo state, so ClassListContains does not see that class here after
        /// disabling.
        /// </summary>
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

        /// <summary>Moves this subtree onto another panel (or off any), DetachFromPanelEvent first.</summary>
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
                    using var detach = DetachFromPanelEvent.GetPooled();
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

            // Unlike Unity, no AttachToPanelEvent is sent when the subtree joins a panel; only the
            // detach side raises an event, so callbacks registered for AttachToPanelEvent never
            // run in this stub.
            if (newPanel != null)
            {
                foreach (var e in elements)
                {
                    if (e.generateVisualContent != null)
                    {
                        UIElementsLoop.MarkDirty(e);
                    }
                }
            }
        }

        // -------- Children --------

        /// <summary>The element children are added to; the element itself unless a control has an inner one.</summary>
        public virtual VisualElement contentContainer => this;

        public Hierarchy hierarchy => new Hierarchy(this);

        /// <summary>The element this one was added to (a ScrollView, not its inner container); hierarchy.parent is the actual one.</summary>
        public VisualElement parent => _logicalParent;

        public int childCount => contentContainer == this ? _children.Count : contentContainer.childCount;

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
        }

        // -------- Events --------

        /// <summary>Dispatches at once: trickle-down, target, bubble-up; a press or click first moves the focus.</summary>
        public override void SendEvent(EventBase e)
        {
            // Delivery here does not depend on the panel: an element on no panel still gets the
            // event, whereas Unity drops events sent to an element that is not on a panel.
            if (e.target == null)
            {
                e.target = this;
            }
            var target = e.target as VisualElement ?? this;

            if (e is ClickEvent or MouseDownEvent && target.panel != null)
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
                for (var i = ancestors.Count - 1; i >= 0; i--)
                {
                    Deliver(ancestors[i], e);
                }
            }

            e.propagationPhase = PropagationPhase.AtTarget;
            Deliver(target, e);

            if (e.bubbles)
            {
                e.propagationPhase = PropagationPhase.BubbleUp;
                for (var i = 0; i < ancestors.Count; i++)
                {
                    Deliver(ancestors[i], e);
                }
            }
        }

        private static void Deliver(VisualElement element, EventBase e)
        {
            if (e.skipDisabledElements && !element.enabledInHierarchy)
            {
                return;
            }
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

            public IVisualElementScheduledItem Execute(Action updateEvent) => UIElementsLoop.Schedule(_element, updateEvent);
        }
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    /// <summary>
    /// Unity's scheduled item also has Every, Until, StartingIn, Pause and Resume; this stub offers
    /// only ExecuteLater, so each scheduled action runs once.
    /// </summary>
    public interface IVisualElementScheduledItem
    {
        void ExecuteLater(long delayMs);
    }
}
