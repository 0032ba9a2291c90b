// Stand-in for the UniTask package (Cysharp.Threading.Tasks), written on Task and the engine stand-in's player loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public enum PlayerLoopTiming
    {
        Initialization, LastInitialization, EarlyUpdate, LastEarlyUpdate, FixedUpdate, LastFixedUpdate, PreUpdate, LastPreUpdate,
        Update, LastUpdate, PreLateUpdate, LastPreLateUpdate, PostLateUpdate, LastPostLateUpdate, TimeUpdate, LastTimeUpdate
    }

    public enum DelayType { DeltaTime, UnscaledDeltaTime, Realtime }

    public enum UniTaskStatus { Pending, Succeeded, Faulted, Canceled }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        readonly Task _task;
        public UniTask(Task task) { _task = task; }
        internal Task Task => _task ?? Task.CompletedTask;

        public static readonly UniTask CompletedTask = default;
        public UniTaskStatus Status => Convert(Task);
        internal static UniTaskStatus Convert(Task t) => !t.IsCompleted ? UniTaskStatus.Pending : t.IsCanceled ? UniTaskStatus.Canceled : t.IsFaulted ? UniTaskStatus.Faulted : UniTaskStatus.Succeeded;

        public TaskAwaiter GetAwaiter() => Task.GetAwaiter();
        public Task AsTask() => Task;
        public UniTask Preserve() => this;
        public static implicit operator UniTask(Task t) => new UniTask(t);

        public async UniTask<bool> SuppressCancellationThrow()
        {
            try { await Task; return false; }
            catch (OperationCanceledException) { return true; }
        }

        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(System.Threading.Tasks.Task.FromResult(value));
        public static UniTask FromException(Exception e) => new UniTask(System.Threading.Tasks.Task.FromException(e));
        public static UniTask<T> FromException<T>(Exception e) => new UniTask<T>(System.Threading.Tasks.Task.FromException<T>(e));
        public static UniTask FromCanceled(CancellationToken ct = default) => new UniTask(System.Threading.Tasks.Task.FromCanceled(ct.IsCancellationRequested ? ct : new CancellationToken(true)));
        public static UniTask<T> FromCanceled<T>(CancellationToken ct = default) => new UniTask<T>(System.Threading.Tasks.Task.FromCanceled<T>(ct.IsCancellationRequested ? ct : new CancellationToken(true)));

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

        public static UniTask Yield() => AtFrame(0, PlayerLoopTiming.Update, default);
        public static UniTask Yield(PlayerLoopTiming timing) => AtFrame(0, timing, default);
        public static UniTask Yield(CancellationToken cancellationToken) => AtFrame(0, PlayerLoopTiming.Update, cancellationToken);
        public static UniTask Yield(PlayerLoopTiming timing, CancellationToken cancellationToken) => AtFrame(0, timing, cancellationToken);
        public static UniTask NextFrame() => AtFrame(1, PlayerLoopTiming.Update, default);
        public static UniTask NextFrame(PlayerLoopTiming timing) => AtFrame(1, timing, default);
        public static UniTask NextFrame(CancellationToken cancellationToken) => AtFrame(1, PlayerLoopTiming.Update, cancellationToken);
        public static UniTask NextFrame(PlayerLoopTiming timing, CancellationToken cancellationToken) => AtFrame(1, timing, cancellationToken);
        public static UniTask DelayFrame(int delayFrameCount, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            AtFrame(Math.Max(0, delayFrameCount), delayTiming, cancellationToken);

        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            Delay(TimeSpan.FromMilliseconds(millisecondsDelay), ignoreTimeScale, delayTiming, cancellationToken);
        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            DelayCore(delayTimeSpan, delayTiming, cancellationToken);
        public static UniTask Delay(int millisecondsDelay, DelayType delayType, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            DelayCore(TimeSpan.FromMilliseconds(millisecondsDelay), delayTiming, cancellationToken);
        public static UniTask Delay(TimeSpan delayTimeSpan, DelayType delayType, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            DelayCore(delayTimeSpan, delayTiming, cancellationToken);

        static async UniTask DelayCore(TimeSpan span, PlayerLoopTiming timing, CancellationToken ct)
        {
            await System.Threading.Tasks.Task.Delay(span, ct);
            await AtFrame(0, timing, ct);
        }

        public static SwitchToMainThreadAwaitable SwitchToMainThread(CancellationToken cancellationToken = default) => new SwitchToMainThreadAwaitable(cancellationToken);
        public static SwitchToMainThreadAwaitable SwitchToMainThread(PlayerLoopTiming timing, CancellationToken cancellationToken = default) => new SwitchToMainThreadAwaitable(cancellationToken);
        public static SwitchToThreadPoolAwaitable SwitchToThreadPool() => default;

        // configureAwait: return to the caller's context afterwards (the main thread when called there).
        public static async UniTask RunOnThreadPool(Action action, bool configureAwait = true, CancellationToken cancellationToken = default) =>
            await System.Threading.Tasks.Task.Run(action, cancellationToken).ConfigureAwait(configureAwait);
        public static async UniTask RunOnThreadPool(Func<UniTask> action, bool configureAwait = true, CancellationToken cancellationToken = default) =>
            await System.Threading.Tasks.Task.Run(() => action().Task, cancellationToken).ConfigureAwait(configureAwait);
        public static async UniTask<T> RunOnThreadPool<T>(Func<T> func, bool configureAwait = true, CancellationToken cancellationToken = default) =>
            await System.Threading.Tasks.Task.Run(func, cancellationToken).ConfigureAwait(configureAwait);
        public static async UniTask<T> RunOnThreadPool<T>(Func<UniTask<T>> func, bool configureAwait = true, CancellationToken cancellationToken = default) =>
            await System.Threading.Tasks.Task.Run(() => func().Task, cancellationToken).ConfigureAwait(configureAwait);

        public static UniTask WhenAll(params UniTask[] tasks) => new UniTask(System.Threading.Tasks.Task.WhenAll(tasks.Select(t => t.Task)));
        public static UniTask WhenAll(IEnumerable<UniTask> tasks) => new UniTask(System.Threading.Tasks.Task.WhenAll(tasks.Select(t => t.Task)));
        public static UniTask<T[]> WhenAll<T>(params UniTask<T>[] tasks) => new UniTask<T[]>(System.Threading.Tasks.Task.WhenAll(tasks.Select(t => t.Task)));
        public static UniTask<T[]> WhenAll<T>(IEnumerable<UniTask<T>> tasks) => new UniTask<T[]>(System.Threading.Tasks.Task.WhenAll(tasks.Select(t => t.Task)));
        public static async UniTask<int> WhenAny(params UniTask[] tasks)
        {
            var list = tasks.Select(t => t.Task).ToList();
            var first = await System.Threading.Tasks.Task.WhenAny(list);
            await first;
            return list.IndexOf(first);
        }

        public static async UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            while (!predicate()) await Yield(timing, cancellationToken);
        }
        public static async UniTask WaitWhile(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            while (predicate()) await Yield(timing, cancellationToken);
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        readonly Task<T> _task;
        public UniTask(Task<T> task) { _task = task; }
        public UniTask(T result) { _task = System.Threading.Tasks.Task.FromResult(result); }
        internal Task<T> Task => _task ?? System.Threading.Tasks.Task.FromResult(default(T));
        public UniTaskStatus Status => UniTask.Convert(Task);
        public TaskAwaiter<T> GetAwaiter() => Task.GetAwaiter();
        public Task<T> AsTask() => Task;
        public UniTask<T> Preserve() => this;
        public UniTask AsUniTask() => new UniTask(Task);
        public static implicit operator UniTask(UniTask<T> t) => new UniTask(t.Task);
        public static implicit operator UniTask<T>(Task<T> t) => new UniTask<T>(t);

        public async UniTask<(bool IsCanceled, T Result)> SuppressCancellationThrow()
        {
            try { return (false, await Task); }
            catch (OperationCanceledException) { return (true, default); }
        }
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
        public static event Action<Exception> UnobservedTaskException;
        public static void PublishUnobservedTaskException(Exception e)
        {
            if (e is OperationCanceledException) return;
            if (UnobservedTaskException != null) UnobservedTaskException(e);
            else Debug.LogException(e);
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

    public readonly struct SwitchToThreadPoolAwaitable
    {
        public Awaiter GetAwaiter() => default;
        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            public bool IsCompleted => false;
            public void GetResult() { }
            public void OnCompleted(Action continuation) => ThreadPool.QueueUserWorkItem(_ => continuation());
            public void UnsafeOnCompleted(Action continuation) => ThreadPool.UnsafeQueueUserWorkItem(_ => continuation(), null);
        }
    }

    public class UniTaskCompletionSource
    {
        readonly TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        public UniTask Task => new UniTask(_tcs.Task);
        public bool TrySetResult() => _tcs.TrySetResult(true);
        public bool TrySetException(Exception e) => _tcs.TrySetException(e);
        public bool TrySetCanceled(CancellationToken ct = default) => _tcs.TrySetCanceled(ct);
        public UniTaskStatus GetStatus(short token = 0) => UniTask.Convert(_tcs.Task);
    }

    public class UniTaskCompletionSource<T>
    {
        readonly TaskCompletionSource<T> _tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        public UniTask<T> Task => new UniTask<T>(_tcs.Task);
        public bool TrySetResult(T result) => _tcs.TrySetResult(result);
        public bool TrySetException(Exception e) => _tcs.TrySetException(e);
        public bool TrySetCanceled(CancellationToken ct = default) => _tcs.TrySetCanceled(ct);
        public UniTaskStatus GetStatus(short token = 0) => UniTask.Convert(_tcs.Task);
    }

    public static class UniTaskExtensions
    {
        public static void Forget(this UniTask task) => task.Task.ContinueWith(t => UniTaskScheduler.PublishUnobservedTaskException(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
        public static void Forget<T>(this UniTask<T> task) => ((UniTask)task).Forget();
        public static UniTask AsUniTask(this Task task) => new UniTask(task);
        public static UniTask<T> AsUniTask<T>(this Task<T> task) => new UniTask<T>(task);

        public static UniTask AttachExternalCancellation(this UniTask task, CancellationToken cancellationToken) =>
            new UniTask(task.Task.WaitAsync(cancellationToken));
        public static UniTask<T> AttachExternalCancellation<T>(this UniTask<T> task, CancellationToken cancellationToken) =>
            new UniTask<T>(task.Task.WaitAsync(cancellationToken));

        public static UniTask Timeout(this UniTask task, TimeSpan timeout) => new UniTask(task.Task.WaitAsync(timeout));
        public static UniTask<T> Timeout<T>(this UniTask<T> task, TimeSpan timeout) => new UniTask<T>(task.Task.WaitAsync(timeout));

        // Cancels the source once the delay has passed; disposing the handle stops the timer.
        public static IDisposable CancelAfterSlim(this CancellationTokenSource cts, TimeSpan delayTimeSpan, DelayType delayType = DelayType.DeltaTime, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update) =>
            new Timer(_ => { try { cts.Cancel(); } catch (ObjectDisposedException) { } }, null, delayTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);

        public static CancellationToken GetCancellationTokenOnDestroy(this MonoBehaviour component) => component.destroyCancellationToken;
        public static CancellationToken GetCancellationTokenOnDestroy(this Component component) =>
            component is MonoBehaviour mb ? mb.destroyCancellationToken : component.gameObject.GetCancellationTokenOnDestroy();
        public static CancellationToken GetCancellationTokenOnDestroy(this GameObject gameObject) =>
            (gameObject.GetComponent<DestroyTrigger>() ?? gameObject.AddComponent<DestroyTrigger>()).destroyCancellationToken;

        sealed class DestroyTrigger : MonoBehaviour { }
    }
}
