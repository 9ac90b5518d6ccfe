// Stands for the UI part of Unity's player loop: once a frame, the due scheduled items and the
// repaints (generateVisualContent) of dirty elements; its clock sums Time.deltaTime.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    internal static class UIElementsLoop
    {
        private static readonly List<ScheduledItem> s_items = new();
        private static readonly List<VisualElement> s_dirty = new();
        private static double s_nowMs;

        internal static long Now => (long)s_nowMs;

        /// <summary>Called by the engine once a frame.</summary>
        internal static void Tick()
        {
            s_nowMs += Time.deltaTime * 1000.0;

            foreach (var item in s_items.ToList())
            {
                item.Update(Now);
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
            item.Resume();
            return item;
        }

        /// <summary>One scheduled action: it runs once, while its element is on a panel.</summary>
        private sealed class ScheduledItem : IVisualElementScheduledItem
        {
            private readonly Action _action;
            private long _startMs;
            private long _delayMs;

            public ScheduledItem(VisualElement element, Action action)
            {
                this.element = element;
                _action = action;
                _startMs = Now;
            }

            public VisualElement element { get; }

            public bool isActive { get; private set; }

            public void Resume()
            {
                if (!isActive)
                {
                    isActive = true;
                    s_items.Add(this);
                }
            }

            public void Pause()
            {
                isActive = false;
                s_items.Remove(this);
            }

            public void ExecuteLater(long delayMs)
            {
                Resume();
                _startMs = Now;
                _delayMs = delayMs;
            }

            public void Update(long now)
            {
                if (!isActive || element.panel == null || now - _delayMs < _startMs)
                {
                    return;
                }

                try
                {
                    _action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                Pause();
            }
        }
    }
}
