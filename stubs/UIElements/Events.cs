// Stands for UnityEngine.UIElements' events: EventBase and the event types the scripts handle.
// Events are plain objects (GetPooled makes a new one); VisualElement.SendEvent dispatches them
// through the tree with trickle-down, at-target and bubble-up phases as Unity does.
using System;

namespace UnityEngine.UIElements
{
    public enum PropagationPhase { None, TrickleDown, AtTarget, DefaultActionAtTarget, BubbleUp, DefaultAction }

    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public delegate void EventCallback<in TEventType, in TCallbackArgs>(TEventType evt, TCallbackArgs userArgs);

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
        void HandleEvent(EventBase evt);
        bool HasTrickleDownHandlers();
        bool HasBubbleUpHandlers();
    }

    public abstract class EventBase : IDisposable
    {
        private static long s_nextTypeId;

        public long timestamp { get; private set; } = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool bubbles { get; protected set; }
        public bool tricklesDown { get; protected set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        public abstract long eventTypeId { get; }

        /// <summary>
        /// Pointer, mouse and click events skip the callbacks of disabled elements.
        /// </summary>
        internal bool skipDisabledElements { get; set; }

        protected static long RegisterEventType() => ++s_nextTypeId;

        public void StopPropagation() => isPropagationStopped = true;

        public void StopImmediatePropagation()
        {
            isPropagationStopped = true;
            isImmediatePropagationStopped = true;
        }

        public void PreventDefault() => isDefaultPrevented = true;

        public virtual void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        private static readonly long s_typeId = RegisterEventType();

        public static long TypeId() => s_typeId;

        public override long eventTypeId => s_typeId;

        public static T GetPooled() => new T();
    }

    // -------- Pointer and mouse --------

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }

        protected PointerEventBase()
        {
            bubbles = true;
            tricklesDown = true;
            skipDisabledElements = true;
        }
    }

    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }

    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }

    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }

    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        public PointerEnterEvent() => bubbles = false;
    }

    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        public PointerLeaveEvent() => bubbles = false;
    }

    public abstract class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new()
    {
        public int button { get; set; }
        public int clickCount { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 localMousePosition { get; set; }

        protected MouseEventBase()
        {
            bubbles = true;
            tricklesDown = true;
            skipDisabledElements = true;
        }
    }

    public sealed class MouseDownEvent : MouseEventBase<MouseDownEvent> { }

    public sealed class MouseUpEvent : MouseEventBase<MouseUpEvent> { }

    public sealed class MouseMoveEvent : MouseEventBase<MouseMoveEvent> { }

    public sealed class MouseEnterEvent : MouseEventBase<MouseEnterEvent>
    {
        public MouseEnterEvent() => bubbles = false;
    }

    public sealed class MouseLeaveEvent : MouseEventBase<MouseLeaveEvent>
    {
        public MouseLeaveEvent() => bubbles = false;
    }

    // -------- Values --------

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; private set; }
        public T newValue { get; private set; }

        public ChangeEvent()
        {
            bubbles = true;
            tricklesDown = true;
        }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            var e = GetPooled();
            e.previousValue = previousValue;
            e.newValue = newValue;
            return e;
        }
    }

    // -------- Panel and layout --------

    public abstract class PanelChangedEventBase<T> : EventBase<T> where T : PanelChangedEventBase<T>, new()
    {
        public IPanel originPanel { get; private set; }
        public IPanel destinationPanel { get; private set; }

        public static T GetPooled(IPanel originPanel, IPanel destinationPanel)
        {
            var e = GetPooled();
            e.originPanel = originPanel;
            e.destinationPanel = destinationPanel;
            return e;
        }
    }

    /// <summary>Sent to each element of a subtree that joins a panel.</summary>
    public sealed class AttachToPanelEvent : PanelChangedEventBase<AttachToPanelEvent> { }

    /// <summary>Sent to each element of a subtree that leaves its panel.</summary>
    public sealed class DetachFromPanelEvent : PanelChangedEventBase<DetachFromPanelEvent> { }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; private set; }
        public Rect newRect { get; private set; }

        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect)
        {
            var e = GetPooled();
            e.oldRect = oldRect;
            e.newRect = newRect;
            return e;
        }
    }

    // -------- Focus --------

    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; private set; }

        public static T GetPooled(IEventHandler target, Focusable relatedTarget)
        {
            var e = GetPooled();
            e.target = target;
            e.relatedTarget = relatedTarget;
            return e;
        }
    }

    /// <summary>Sent to the element about to get focus; bubbles.</summary>
    public sealed class FocusInEvent : FocusEventBase<FocusInEvent>
    {
        public FocusInEvent()
        {
            bubbles = true;
            tricklesDown = true;
        }
    }

    /// <summary>Sent to the element about to lose focus; bubbles.</summary>
    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent>
    {
        public FocusOutEvent()
        {
            bubbles = true;
            tricklesDown = true;
        }
    }

    /// <summary>Sent to the element that got focus; does not bubble.</summary>
    public sealed class FocusEvent : FocusEventBase<FocusEvent>
    {
        public FocusEvent() => tricklesDown = true;
    }

    /// <summary>Sent to the element that lost focus; does not bubble.</summary>
    public sealed class BlurEvent : FocusEventBase<BlurEvent>
    {
        public BlurEvent() => tricklesDown = true;
    }

    // -------- Navigation --------

    public sealed class NavigationMoveEvent : EventBase<NavigationMoveEvent>
    {
        public enum Direction { None, Left, Up, Right, Down, Next, Previous }

        public Direction direction { get; private set; }
        public Vector2 move { get; private set; }

        public NavigationMoveEvent()
        {
            bubbles = true;
            tricklesDown = true;
        }

        public static NavigationMoveEvent GetPooled(Direction direction)
        {
            var e = GetPooled();
            e.direction = direction;
            e.move = direction switch
            {
                Direction.Left => new Vector2(-1, 0),
                Direction.Right => new Vector2(1, 0),
                Direction.Up => new Vector2(0, 1),
                Direction.Down => new Vector2(0, -1),
                _ => new Vector2(0, 0)
            };
            return e;
        }

        public static NavigationMoveEvent GetPooled(Vector2 moveVector)
        {
            var e = GetPooled();
            e.move = moveVector;
            if (Math.Abs(moveVector.x) > Math.Abs(moveVector.y))
            {
                e.direction = moveVector.x > 0 ? Direction.Right : Direction.Left;
            }
            else if (Math.Abs(moveVector.y) > 0)
            {
                e.direction = moveVector.y > 0 ? Direction.Up : Direction.Down;
            }
            return e;
        }
    }
}
