// Stands for UnityEngine.UIElements' events: EventBase and the event types the scripts handle
// (GetPooled makes a new one; VisualElement.SendEvent dispatches it).
using System;

namespace UnityEngine.UIElements
{
    public enum PropagationPhase { None, TrickleDown, AtTarget, BubbleUp }

    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface IEventHandler { }

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool bubbles { get; protected set; }
        public bool tricklesDown { get; protected set; }

        /// <summary>Pointer, mouse and click events skip the callbacks of disabled elements.</summary>
        internal bool skipDisabledElements { get; set; }

        // There are no default actions to prevent.
        public void PreventDefault() { }

        public virtual void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    // -------- Pointer and mouse --------

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        protected PointerEventBase()
        {
            bubbles = true;
            tricklesDown = true;
            skipDisabledElements = true;
        }
    }

    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public abstract class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new()
    {
        protected MouseEventBase()
        {
            bubbles = true;
            tricklesDown = true;
            skipDisabledElements = true;
        }
    }

    public sealed class MouseDownEvent : MouseEventBase<MouseDownEvent> { }

    public sealed class MouseUpEvent : MouseEventBase<MouseUpEvent> { }

    public sealed class MouseLeaveEvent : MouseEventBase<MouseLeaveEvent> { }

    // -------- Values --------

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T newValue { get; private set; }

        public ChangeEvent()
        {
            bubbles = true;
            tricklesDown = true;
        }

        public static ChangeEvent<T> GetPooled(T newValue)
        {
            var e = GetPooled();
            e.newValue = newValue;
            return e;
        }
    }

    // -------- Panel and layout --------

    /// <summary>Sent to each element of a subtree that leaves its panel.</summary>
    public sealed class DetachFromPanelEvent : EventBase<DetachFromPanelEvent> { }

    // Never sent: nothing is laid out.
    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect newRect { get; }
    }

    // -------- Focus --------

    /// <summary>Sent to the element about to get focus; bubbles.</summary>
    public sealed class FocusInEvent : EventBase<FocusInEvent>
    {
        public FocusInEvent()
        {
            bubbles = true;
            tricklesDown = true;
        }
    }

    /// <summary>Sent to the element that got focus; does not bubble.</summary>
    public sealed class FocusEvent : EventBase<FocusEvent>
    {
        public FocusEvent() => tricklesDown = true;
    }

    /// <summary>Sent to the element that lost focus; does not bubble.</summary>
    public sealed class BlurEvent : EventBase<BlurEvent>
    {
        public BlurEvent() => tricklesDown = true;
    }

    // -------- Navigation --------

    /// <summary>An arrow key's move, sent to the focused element; bubbles.</summary>
    public sealed class NavigationMoveEvent : EventBase<NavigationMoveEvent>
    {
        public enum Direction { None, Up, Down }

        public Direction direction { get; private set; }

        public NavigationMoveEvent()
        {
            bubbles = true;
            tricklesDown = true;
        }

        public static NavigationMoveEvent GetPooled(Direction direction)
        {
            var e = GetPooled();
            e.direction = direction;
            return e;
        }
    }
}
