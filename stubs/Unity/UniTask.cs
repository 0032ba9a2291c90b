// Stand-in for the UniTask package (Cysharp.Threading.Tasks), written on Task and the engine stand-in's player loop.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public enum PlayerLoopTiming { Update, PreLateUpdate, LastPostLateUpdate }

    public enum DelayType { DeltaTime }

    public enum UniTaskStatus { Pending, Succeeded, Faulted, Canceled }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        /// <summary>
        /// Backed by a Task, a UniTask here can be awaited any number of times; a real UniTask may
        /// be awaited only once unless Preserve is used.
        /// </summary>
        readonly Task _task;
        public UniTask(Task task) { _task = task; }
        internal Task Task => _task ?? Task.CompletedTask;

        public static readonly UniTask CompletedTask = default;
        public UniTaskStatus Status => Convert(Task);
        internal static UniTaskStatus Convert(Task t) => !t.IsCompleted ? UniTaskStatus.Pending : t.IsCanceled ? UniTaskStatus.Canceled : t.IsFaulted ? UniTaskStatus.Faulted : UniTaskStatus.Succeeded;

        public TaskAwaiter GetAwaiter() => Task.GetAwaiter();
        public UniTask Preserve() => this;

        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(System.Threading.Tasks.Task.FromResult(value));
        public static UniTask FromCanceled(CancellationToken ct = default) => new UniTask(System.Threading.Tasks.Task.FromCanceled(ct.IsCancellationRequested ? ct : new CancellationToken(true)));

        // Completes on the main thread at a later pass of the player loop.
        static UniTask AtFrame(int frameOffset, PlayerLoopTiming timing, CancellationToken ct)
        {
            if (ct.IsCancellationRequested) return FromCanceled(ct);
            var tcs = new TaskCompletionSource<bool>();
            bool late = timing >= PlayerLoopTiming.PreLateUpdate && timing <= PlayerLoopTiming.LastPostLateUpdate;
            EngineLoop.AtFrame(Time.frameCount + frameOffset, late, () =>
            {
                if (ct.IsCancellationRequested) tcs.TrySetCanceled(ct); else tcs.TrySetResult(true);
            });
            return new UniTask(tcs.Task);
        }

        public static UniTask Yield(PlayerLoopTiming timing, CancellationToken cancellationToken) => AtFrame(0, timing, cancellationToken);
        public static UniTask NextFrame(PlayerLoopTiming timing, CancellationToken cancellationToken) => AtFrame(1, timing, cancellationToken);
        public static UniTask DelayFrame(int delayFrameCount, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            AtFrame(Math.Max(0, delayFrameCount), delayTiming, cancellationToken);

        /// <summary>
        /// Counts wall-clock time with Task.Delay and ignores ignoreTimeScale, so Time.timeScale
        /// has no effect; UniTask's Delay by default counts scaled delta time on the player loop.
        /// </summary>
        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            DelayCore(delayTimeSpan, delayTiming, cancellationToken);

        static async UniTask DelayCore(TimeSpan span, PlayerLoopTiming timing, CancellationToken ct)
        {
            await System.Threading.Tasks.Task.Delay(span, ct);
            await AtFrame(0, timing, ct);
        }

        public static SwitchToMainThreadAwaitable SwitchToMainThread(CancellationToken cancellationToken = default) => new SwitchToMainThreadAwaitable(cancellationToken);

        // configureAwait: return to the caller's context afterwards (the main thread when called there).
        public static async UniTask<T> RunOnThreadPool<T>(Func<T> func, bool configureAwait = true, CancellationToken cancellationToken = default) =>
            await System.Threading.Tasks.Task.Run(func, cancellationToken).ConfigureAwait(configureAwait);
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        readonly Task<T> _task;
        public UniTask(Task<T> task) { _task = task; }
        internal Task<T> Task => _task ?? System.Threading.Tasks.Task.FromResult(default(T));
        public TaskAwaiter<T> GetAwaiter() => Task.GetAwaiter();
        public Task<T> AsTask() => Task;
        public static implicit operator UniTask<T>(Task<T> t) => new UniTask<T>(t);
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget() { }
    }

    public struct AsyncUniTaskMethodBuilder
    {
        AsyncTaskMethodBuilder _builder;
        public static AsyncUniTaskMethodBuilder Create() => new AsyncUniTaskMethodBuilder { _builder = AsyncTaskMethodBuilder.Create() };
        public UniTask Task => new UniTask(_builder.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => _builder.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => _builder.SetStateMachine(stateMachine);
        public void SetResult() => _builder.SetResult();
        public void SetException(Exception exception) => _builder.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        AsyncTaskMethodBuilder<T> _builder;
        public static AsyncUniTaskMethodBuilder<T> Create() => new AsyncUniTaskMethodBuilder<T> { _builder = AsyncTaskMethodBuilder<T>.Create() };
        public UniTask<T> Task => new UniTask<T>(_builder.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => _builder.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => _builder.SetStateMachine(stateMachine);
        public void SetResult(T result) => _builder.SetResult(result);
        public void SetException(Exception exception) => _builder.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    // A fire-and-forget method: an exception it throws is logged, as UniTask reports unobserved exceptions (cancellation is ignored).
    public struct AsyncUniTaskVoidMethodBuilder
    {
        AsyncTaskMethodBuilder _builder;
        public static AsyncUniTaskVoidMethodBuilder Create() => new AsyncUniTaskVoidMethodBuilder { _builder = AsyncTaskMethodBuilder.Create() };
        public UniTaskVoid Task => default;
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => _builder.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => _builder.SetStateMachine(stateMachine);
        public void SetResult() { }
        public void SetException(Exception exception) => UniTaskScheduler.PublishUnobservedTaskException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    public static class UniTaskScheduler
    {
        public static void PublishUnobservedTaskException(Exception e)
        {
            if (e is OperationCanceledException) return;
            // Logs on whatever thread reports the exception; UniTask by default dispatches this
            // log to the main thread.
            Debug.LogException(e);
        }
    }

    public readonly struct SwitchToMainThreadAwaitable
    {
        readonly CancellationToken _ct;
        public SwitchToMainThreadAwaitable(CancellationToken ct) { _ct = ct; }
        public Awaiter GetAwaiter() => new Awaiter(_ct);
        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly CancellationToken _ct;
            public Awaiter(CancellationToken ct) { _ct = ct; }
            public bool IsCompleted => EngineLoop.IsMainThread;
            public void GetResult() => _ct.ThrowIfCancellationRequested();
            public void OnCompleted(Action continuation) => EngineLoop.Post(continuation);
            public void UnsafeOnCompleted(Action continuation) => EngineLoop.Post(continuation);
        }
    }

    public class UniTaskCompletionSource
    {
        readonly TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        public UniTask Task => new UniTask(_tcs.Task);
        public bool TrySetResult() => _tcs.TrySetResult(true);
    }

    public class UniTaskCompletionSource<T>
    {
        readonly TaskCompletionSource<T> _tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        public UniTask<T> Task => new UniTask<T>(_tcs.Task);
        public bool TrySetResult(T result) => _tcs.TrySetResult(result);
    }

    public static class UniTaskExtensions
    {
        public static void Forget(this UniTask task) => task.Task.ContinueWith(t => UniTaskScheduler.PublishUnobservedTaskException(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);

        public static UniTask<T> AttachExternalCancellation<T>(this UniTask<T> task, CancellationToken cancellationToken) =>
            new UniTask<T>(task.Task.WaitAsync(cancellationToken));

        // Cancels the source once the delay has passed; disposing the handle stops the timer.
        public static IDisposable CancelAfterSlim(this CancellationTokenSource cts, TimeSpan delayTimeSpan, DelayType delayType = DelayType.DeltaTime, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update) =>
            new Timer(_ => { try { cts.Cancel(); } catch (ObjectDisposedException) { } }, null, delayTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);

        public static CancellationToken GetCancellationTokenOnDestroy(this MonoBehaviour component) => component.destroyCancellationToken;
    }
}
