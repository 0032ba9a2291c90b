// Engine stand-in: the player loop. One main thread runs frames (Start, Update, LateUpdate, end-of-frame destroys)
// and owns a SynchronizationContext, so awaited work continues on it as in Unity.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>
    /// Runs a Unity-like player loop on one background thread paced at a fixed 60 frames per
    /// second. Each frame drains posted callbacks, calls Start on queued behaviours, then runs
    /// frame callbacks, Update, LateUpdate, late callbacks, and finally the destroys that are due.
    /// The thread installs a SynchronizationContext whose Post feeds the same queue, so awaits
    /// begun on it resume there. Run, Invoke and WaitFrames let another thread hand work to that
    /// thread and block until it ends.
    /// </summary>
    public static class Time
    {
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Counted from when EngineLoop's static clock was first used, not from the start of the
        /// program as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => (float)EngineLoop.Clock.Elapsed.TotalSeconds;
    }

    public static class EngineLoop
    {
        public const double FrameSeconds = 1.0 / 60.0;
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();
        static readonly object _lock = new object();
        static readonly ConcurrentQueue<(SendOrPostCallback cb, object state)> _posted = new ConcurrentQueue<(SendOrPostCallback, object)>();
        static readonly AutoResetEvent _wake = new AutoResetEvent(false);
        static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> _startQueue = new List<MonoBehaviour>();
        static readonly List<(int minFrame, bool late, Action action)> _frameCallbacks = new List<(int, bool, Action)>();
        static readonly List<(Object obj, double at)> _destroyQueue = new List<(Object, double)>();
        static Thread _thread;
        static MainThreadContext _context;

        public static bool IsMainThread => _thread != null && Thread.CurrentThread == _thread;

        public static void EnsureStarted()
        {
            lock (_lock)
            {
                if (_thread != null) return;
                _context = new MainThreadContext();
                _thread = new Thread(Loop) { IsBackground = true, Name = "Unity main thread" };
                _thread.Start();
            }
        }

        public static void Post(Action action) => Post(_ => action(), null);
        internal static void Post(SendOrPostCallback cb, object state)
        {
            EnsureStarted();
            _posted.Enqueue((cb, state));
            _wake.Set();
        }

        // Runs an async entry on the main thread and blocks the calling (non-main) thread until it ends.
        public static void Run(Func<UniTask> entry, double timeoutSeconds = 120) =>
            Run<bool>(async () => { await entry(); return true; }, timeoutSeconds);

        public static T Run<T>(Func<UniTask<T>> entry, double timeoutSeconds = 120)
        {
            if (IsMainThread) throw new InvalidOperationException("EngineLoop.Run cannot block the main thread.");
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try
                {
                    entry().AsTask().ContinueWith(t =>
                    {
                        if (t.IsCanceled) done.TrySetCanceled();
                        else if (t.IsFaulted) done.TrySetException(t.Exception.InnerExceptions);
                        else done.TrySetResult(t.Result);
                    }, TaskContinuationOptions.ExecuteSynchronously);
                }
                catch (Exception e) { done.TrySetException(e); }
            });
            try
            {
                if (!done.Task.Wait(TimeSpan.FromSeconds(timeoutSeconds))) throw new TimeoutException($"The main-thread task did not end within {timeoutSeconds} s.");
            }
            catch (AggregateException e) when (e.InnerExceptions.Count == 1) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            return done.Task.Result;
        }

        // Runs a plain action on the main thread and waits for it.
        public static void Invoke(Action action) => Run(() => { action(); return UniTask.CompletedTask; });
        public static T Invoke<T>(Func<T> func) => Run(() => UniTask.FromResult(func()));

        // Waits (from a non-main thread) until the given number of frames have run.
        public static void WaitFrames(int frames) => Run(() => UniTask.DelayFrame(frames));

        internal static void Register(MonoBehaviour mb) { lock (_lock) _behaviours.Add(mb); }
        internal static void Unregister(MonoBehaviour mb) { lock (_lock) { _behaviours.Remove(mb); _startQueue.Remove(mb); } }
        internal static void QueueStart(MonoBehaviour mb) { EnsureStarted(); lock (_lock) _startQueue.Add(mb); }

        internal static void AtFrame(int minFrame, bool late, Action action)
        {
            EnsureStarted();
            lock (_lock) _frameCallbacks.Add((minFrame, late, action));
        }

        internal static void DestroyLater(Object obj, float delay)
        {
            EnsureStarted();
            lock (_lock) _destroyQueue.Add((obj, Clock.Elapsed.TotalSeconds + delay));
        }

        static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(_context);
            double next = Clock.Elapsed.TotalSeconds;
            double last = next;
            while (true)
            {
                double now = Clock.Elapsed.TotalSeconds;
                if (now >= next)
                {
                    Time.unscaledDeltaTime = (float)(now - last);
                    last = now;
                    RunFrame();
                    next = Math.Max(next + FrameSeconds, Clock.Elapsed.TotalSeconds);
                }
                // Posted continuations run on every pass of this loop, between frames as well;
                // Unity's synchronization context runs them once per frame.
                DrainPosted();
                double wait = next - Clock.Elapsed.TotalSeconds;
                if (wait > 0) _wake.WaitOne(TimeSpan.FromSeconds(wait));
            }
        }

        static void DrainPosted()
        {
            for (int n = _posted.Count; n > 0 && _posted.TryDequeue(out var item); n--) Safe(() => item.cb(item.state));
        }

        static void Safe(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        static void RunFrame()
        {
            Time.frameCount++;
            DrainPosted();
            List<MonoBehaviour> starting;
            lock (_lock) { starting = _startQueue.ToList(); _startQueue.Clear(); }
            foreach (var mb in starting)
            {
                if (mb.destroyed || mb.started) continue;
                if (!mb.isActiveAndEnabled) { mb.startQueued = false; continue; }
                mb.started = true;
                Lifecycle.Call(mb, "Start");
            }
            RunFrameCallbacks(false);
            foreach (var mb in Snapshot()) if (mb.started && mb.isActiveAndEnabled) Lifecycle.Call(mb, "Update");
            foreach (var mb in Snapshot()) if (mb.started && mb.isActiveAndEnabled) Lifecycle.Call(mb, "LateUpdate");
            RunFrameCallbacks(true);
            List<Object> dying;
            lock (_lock)
            {
                double now = Clock.Elapsed.TotalSeconds;
                dying = _destroyQueue.Where(d => d.at <= now).Select(d => d.obj).ToList();
                _destroyQueue.RemoveAll(d => d.at <= now);
            }
            foreach (var o in dying) Safe(() => o.DestroyNow());
        }

        static List<MonoBehaviour> Snapshot() { lock (_lock) return _behaviours.ToList(); }

        static void RunFrameCallbacks(bool late)
        {
            List<Action> due;
            lock (_lock)
            {
                int frame = Time.frameCount;
                due = _frameCallbacks.Where(c => c.late == late && c.minFrame <= frame).Select(c => c.action).ToList();
                _frameCallbacks.RemoveAll(c => c.late == late && c.minFrame <= frame);
            }
            foreach (var a in due) Safe(a);
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => EngineLoop.Post(d, state);
            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) d(state);
                else Invoke(() => d(state));
            }
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
