// Stands for Unity's player: the player loop (EngineHost), the scene (World), Time, Application,
// Debug, the main thread's SynchronizationContext and R3's frame and time providers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using R3;

namespace UnityEngine
{
    /// <summary>The host's handle on the engine.</summary>
    public static class EngineHost
    {
        private static bool s_booted;
        private static MainThreadContext s_context;
        private static SynchronizationContext s_previousContext;
        private static FakeFrameProvider s_frameProvider;
        private static FrameTimeProvider s_timeProvider;
        private static double s_lastStepRealTime;

        /// <summary>A fresh world on the calling thread, which becomes the main thread.</summary>
        public static void Boot(string productName, string persistentDataPath)
        {
            if (s_booted) World.DestroyAll();
            World.Reset();
            Time.Reset();
            s_lastStepRealTime = 0;
            Resources.Reset();

            s_previousContext = SynchronizationContext.Current;
            s_context = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(s_context);
            s_frameProvider = new FakeFrameProvider();
            s_timeProvider = new FrameTimeProvider();
            ObservableSystem.DefaultFrameProvider = s_frameProvider;
            ObservableSystem.DefaultTimeProvider = s_timeProvider;
            ObservableSystem.RegisterUnhandledExceptionHandler(e => Debug.LogException(e));

            Application.productName = productName;
            Application.persistentDataPath = persistentDataPath;
            Application.targetFrameRate = -1;
            Application.isPlaying = true;
            Application.QuitRequested = false;
            Directory.CreateDirectory(persistentDataPath);
            PlayerPrefs.Load();
            s_booted = true;
        }

        /// <summary>One frame; a negative deltaTime means the real time since the previous frame.</summary>
        public static void Step(float deltaTime = -1)
        {
            var now = Time.RealSeconds;
            if (deltaTime < 0) deltaTime = (float)Math.Min(now - s_lastStepRealTime, Time.maximumDeltaTime);
            s_lastStepRealTime = now;
            Time.Advance(deltaTime);

            s_context.RunPending();
            s_frameProvider.Advance();
            s_timeProvider.Tick();
            World.StartNew();
            World.Send("Update");
            World.RunCoroutines();
            World.Send("LateUpdate");
            UnityEngine.UIElements.UIElementsLoop.Tick();
        }

        /// <summary>Frames until Application.Quit(), paced by Application.targetFrameRate.</summary>
        public static void Run()
        {
            while (!Application.QuitRequested)
            {
                var start = Time.RealSeconds;
                Step();
                // Only a positive targetFrameRate paces the loop, and vSync is not modelled. In
                // Unity, -1 means the platform's default rate, which is not always unlimited.
                if (Application.targetFrameRate > 0)
                {
                    var wait = 1.0 / Application.targetFrameRate - (Time.RealSeconds - start);
                    if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                }
            }
        }

        /// <summary>OnApplicationQuit to all, every object destroyed, PlayerPrefs saved.</summary>
        public static void Shutdown()
        {
            if (!s_booted) return;
            s_booted = false;
            World.Send("OnApplicationQuit", allOnActiveObjects: true);
            World.DestroyAll();
            PlayerPrefs.Save();
            Application.isPlaying = false;
            if (SynchronizationContext.Current == s_context) SynchronizationContext.SetSynchronizationContext(s_previousContext);
        }
    }

    /// <summary>The scene: every live object and running coroutine.</summary>
    internal static class World
    {
        private static readonly List<GameObject> GameObjects = new();
        private static readonly List<Component> Components = new();
        internal static readonly List<Coroutine> Coroutines = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        internal static void Reset()
        {
            GameObjects.Clear();
            Components.Clear();
            Coroutines.Clear();
        }

        internal static void Add(GameObject gameObject) => GameObjects.Add(gameObject);
        internal static void Add(Component component) => Components.Add(component);

        internal static IEnumerable<T> FindObjects<T>(bool includeInactive) where T : Object
        {
            foreach (var go in GameObjects.ToList())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T t) yield return t;
                foreach (var c in go.Components.ToList())
                    if (!c.Destroyed && c is T tc) yield return tc;
            }
        }

        /// <summary>Brings a game object and its children in line with their active state.</summary>
        internal static void Refresh(GameObject gameObject)
        {
            if (gameObject.Destroyed) return;
            foreach (var c in gameObject.Components.ToList()) RefreshComponent(c);
            foreach (Transform child in gameObject.transform) Refresh(child.gameObject);
        }

        /// <summary>Awake once active, then OnEnable; when inactive, coroutines stopped and OnDisable.</summary>
        internal static void RefreshComponent(Component c)
        {
            if (c.Destroyed) return;
            if (!c.gameObject.activeInHierarchy)
            {
                Disable(c);
                return;
            }
            if (!c.Awoken)
            {
                c.Awoken = true;
                Send(c, "Awake");
            }
            if (!c.EnableDelivered)
            {
                c.EnableDelivered = true;
                Send(c, "OnEnable");
            }
        }

        internal static void StartNew()
        {
            bool any;
            do
            {
                any = false;
                foreach (var c in Components.ToList())
                {
                    if (c.Destroyed || c.Started || !c.EnableDelivered || c is not MonoBehaviour) continue;
                    c.Started = true;
                    any = true;
                    Send(c, "Start");
                }
            } while (any);
        }

        /// <summary>To started, enabled scripts; or to every script on an active object (OnApplicationQuit, as in Unity).</summary>
        internal static void Send(string message, bool allOnActiveObjects = false)
        {
            foreach (var c in Components.ToList())
            {
                if (c.Destroyed || c is not MonoBehaviour) continue;
                if (allOnActiveObjects ? !c.gameObject.activeInHierarchy : !(c.EnableDelivered && c.Started)) continue;
                Send(c, message);
            }
        }

        /// <summary>Calls the named message method if the script declares one; exceptions are logged.</summary>
        internal static void Send(Component c, string message)
        {
            if (c is not MonoBehaviour) return;
            var method = FindMessage(c.GetType(), message);
            if (method == null) return;
            try
            {
                var result = method.Invoke(c, null);
                if (result is System.Collections.IEnumerator routine) ((MonoBehaviour)c).StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            lock (Messages)
            {
                if (Messages.TryGetValue((type, message), out var found)) return found;
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (found != null) break;
                }
                Messages[(type, message)] = found;
                return found;
            }
        }

        internal static void RunCoroutines()
        {
            foreach (var c in Coroutines.ToList())
            {
                if (c.Owner.Destroyed) c.Stop();
                else if (c.Ready) c.Resume();
            }
        }

        internal static void DestroyAll()
        {
            foreach (var go in GameObjects.Where(g => g.transform.parent == null).ToList()) DestroyNow(go);
            foreach (var go in GameObjects.ToList()) DestroyNow(go);
            Reset();
        }

        /// <summary>OnDisable then OnDestroy (for components that woke), then gone.</summary>
        private static void DestroyNow(GameObject root)
        {
            if (root.Destroyed) return;
            var all = new List<GameObject>();
            void Collect(GameObject g)
            {
                all.Add(g);
                foreach (Transform child in g.transform) Collect(child.gameObject);
            }
            Collect(root);
            foreach (var c in all.SelectMany(g => g.Components).ToList()) Disable(c);
            foreach (var g in all)
            {
                foreach (var c in g.Components.ToList()) Finish(c);
                g.Destroyed = true;
                GameObjects.Remove(g);
            }
            root.transform.Detach();
        }

        private static void Disable(Component c)
        {
            if (c is MonoBehaviour mb) mb.StopAllCoroutines();
            if (!c.EnableDelivered) return;
            c.EnableDelivered = false;
            Send(c, "OnDisable");
        }

        private static void Finish(Component c)
        {
            if (c.Destroyed) return;
            if (c.Awoken) Send(c, "OnDestroy");
            c.Destroyed = true;
            Components.Remove(c);
        }
    }

    /// <summary>The main thread's context: Post queues the callback for the next frame.</summary>
    internal sealed class MainThreadContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> _queue = new();
        private readonly int _mainThreadId = Environment.CurrentManagedThreadId;

        public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Environment.CurrentManagedThreadId == _mainThreadId)
            {
                d(state);
                return;
            }
            using var done = new ManualResetEventSlim();
            Exception error = null;
            Post(_ =>
            {
                try { d(state); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            }, null);
            done.Wait();
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs the callbacks posted before this frame began.</summary>
        internal void RunPending()
        {
            var count = _queue.Count;
            for (var i = 0; i < count && _queue.TryDequeue(out var item); i++)
            {
                try
                {
                    item.callback(item.state);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    /// <summary>R3's time provider as Unity's player loop gives it: timers run in the frame, on game time.</summary>
    internal sealed class FrameTimeProvider : TimeProvider
    {
        private readonly List<FrameTimer> _timers = new();

        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => (long)(Time.TimeSeconds * TimeSpan.TicksPerSecond);

        public override ITimer CreateTimer(TimerCallback callback, object state, TimeSpan dueTime, TimeSpan period)
        {
            var timer = new FrameTimer(this, callback, state);
            timer.Change(dueTime, period);
            return timer;
        }

        internal void Tick()
        {
            List<FrameTimer> timers;
            lock (_timers) timers = _timers.ToList();
            foreach (var t in timers) t.FireIfDue();
        }

        private sealed class FrameTimer : ITimer
        {
            private readonly FrameTimeProvider _owner;
            private readonly TimerCallback _callback;
            private readonly object _state;
            private double _due;
            private double _period;

            public FrameTimer(FrameTimeProvider owner, TimerCallback callback, object state)
            {
                _owner = owner;
                _callback = callback;
                _state = state;
            }

            public bool Change(TimeSpan dueTime, TimeSpan period)
            {
                lock (_owner._timers)
                {
                    _owner._timers.Remove(this);
                    if (dueTime == Timeout.InfiniteTimeSpan) return true;
                    _due = Time.TimeSeconds + dueTime.TotalSeconds;
                    _period = period == Timeout.InfiniteTimeSpan ? 0 : period.TotalSeconds;
                    _owner._timers.Add(this);
                }
                return true;
            }

            internal void FireIfDue()
            {
                lock (_owner._timers)
                {
                    if (Time.TimeSeconds < _due || !_owner._timers.Contains(this)) return;
                    if (_period > 0) _due = Time.TimeSeconds + _period;
                    else _owner._timers.Remove(this);
                }
                try
                {
                    _callback(_state);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }

            public void Dispose()
            {
                lock (_owner._timers) _owner._timers.Remove(this);
            }

            public System.Threading.Tasks.ValueTask DisposeAsync()
            {
                Dispose();
                return default;
            }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = new();
        internal static double TimeSeconds;

        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }
        /// <summary>
        /// This is a fixed value in the stub. In Unity, Time.maximumDeltaTime can be set, and
        /// 0.3333333 is only its default.
        /// </summary>
        public static float maximumDeltaTime => 0.3333333f;
        /// <summary>
        /// This counts from the last EngineHost.Boot, because Time.Reset restarts the clock,
        /// whereas Unity counts from the start of the process.
        /// </summary>
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;

        internal static double RealSeconds => Clock.Elapsed.TotalSeconds;

        internal static void Reset()
        {
            TimeSeconds = 0;
            deltaTime = 0;
            frameCount = 0;
            Clock.Restart();
        }

        internal static void Advance(float delta)
        {
            deltaTime = delta;
            TimeSeconds += delta;
            frameCount++;
        }
    }

    public static class Application
    {
        internal static volatile bool QuitRequested;

        public static string productName { get; internal set; }
        public static string persistentDataPath { get; internal set; }
        public static bool isPlaying { get; internal set; }
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>Ends the player loop after the current frame.</summary>
        public static void Quit() => QuitRequested = true;

        /// <summary>
        /// The stub only logs the address, unlike Unity, which opens it with the system's handler.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);
    }

    /// <summary>Unity's log: to the console, errors and warnings to standard error.</summary>
    public static class Debug
    {
        private static string Text(object message) => message?.ToString() ?? "Null";

        public static void Log(object message) => Console.Out.WriteLine(Text(message));
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + Text(message));
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + Text(message));
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }
}
