// Stands for the UI part of Unity's player loop: once a frame it runs the scheduled items
// (VisualElement.schedule) that are due and repaints the elements marked dirty, calling their
// generateVisualContent with a painter that draws nothing. Time is a frame clock: the sum of
// Time.deltaTime in milliseconds.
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
                    element.generateVisualContent(new MeshGenerationContext(element));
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

        internal static IVisualElementScheduledItem Schedule(VisualElement element, Action<TimerState> action)
        {
            var item = new ScheduledItem(element, action);
            item.Resume();
            return item;
        }

        /// <summary>
        /// One scheduled action. By default it runs once; Every repeats it, Until and ForDuration
        /// end the repeats. It only runs while its element is on a panel.
        /// </summary>
        private sealed class ScheduledItem : IVisualElementScheduledItem
        {
            private readonly Action<TimerState> _action;
            private long _startMs;
            private long _delayMs;
            private long _intervalMs;
            private Func<bool> _stopCondition = () => true;

            public ScheduledItem(VisualElement element, Action<TimerState> action)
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

            public IVisualElementScheduledItem StartingIn(long delayMs)
            {
                _delayMs = delayMs;
                return this;
            }

            public IVisualElementScheduledItem Every(long intervalMs)
            {
                _intervalMs = intervalMs;
                _stopCondition = () => false;
                return this;
            }

            public IVisualElementScheduledItem Until(Func<bool> stopCondition)
            {
                _stopCondition = stopCondition ?? (() => false);
                return this;
            }

            public IVisualElementScheduledItem ForDuration(long durationMs)
            {
                var end = Now + durationMs;
                _stopCondition = () => Now >= end;
                return this;
            }

            public void Update(long now)
            {
                if (!isActive || element.panel == null || now - _delayMs < _startMs)
                {
                    return;
                }

                var state = new TimerState { start = _startMs, now = now };
                _startMs = now;
                _delayMs = _intervalMs;
                try
                {
                    _action(state);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }

                if (_stopCondition())
                {
                    Pause();
                }
            }
        }
    }
}
