// Stands for the UI part of Unity's player loop: once a frame, the due scheduled items and the
// repaints (generateVisualContent) of dirty elements; its clock is game time (Time).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    internal static class UIElementsLoop
    {
        private static readonly List<ScheduledItem> s_items = new();
        private static readonly List<VisualElement> s_dirty = new();

        internal static long Now => (long)(Time.TimeSeconds * 1000.0);

        /// <summary>Called by the engine once a frame.</summary>
        internal static void Tick()
        {
            foreach (var item in s_items.ToList())
            {
                item.Update();
            }

            var dirty = s_dirty.ToList();
            s_dirty.Clear();
            foreach (var element in dirty.Where(e => e.panel != null && e.generateVisualContent != null))
            {
                try
                {
                    element.generateVisualContent(new MeshGenerationContext());
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal static void MarkDirty(VisualElement element)
        {
            if (!s_dirty.Contains(element))
            {
                s_dirty.Add(element);
            }
        }

        internal static IVisualElementScheduledItem Schedule(VisualElement element, Action action)
        {
            var item = new ScheduledItem(element, action);
            item.ExecuteLater(0);
            return item;
        }

        /// <summary>One scheduled action: it runs once, when due and its element is on a panel.</summary>
        private sealed class ScheduledItem : IVisualElementScheduledItem
        {
            private readonly VisualElement _element;
            private readonly Action _action;
            private long _dueMs;

            public ScheduledItem(VisualElement element, Action action)
            {
                _element = element;
                _action = action;
            }

            public void ExecuteLater(long delayMs)
            {
                _dueMs = Now + delayMs;
                if (!s_items.Contains(this))
                {
                    s_items.Add(this);
                }
            }

            public void Update()
            {
                if (_element.panel == null || Now < _dueMs)
                {
                    return;
                }

                // Off the list first, so the action may schedule it again.
                s_items.Remove(this);
                try
                {
                    _action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
