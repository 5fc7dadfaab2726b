// Small working replacement for the Cysharp.Threading.Tasks (UniTask) plug-in, built on Task: the main thread is the one that runs the stand-in's frames.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using StandIn;
using UnityEngine.Networking;

namespace Cysharp.Threading.Tasks
{
    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        internal readonly Task task;
        public UniTask(Task task) { this.task = task; }
        public static UniTask CompletedTask => new UniTask(Task.CompletedTask);
        public Task AsTask() => task ?? Task.CompletedTask;
        /// <summary>
        /// Awaiting the same value more than once works here because it wraps a Task, whereas a
        /// UniTask in the library may be awaited only once.
        /// </summary>
        public TaskAwaiter GetAwaiter() => AsTask().GetAwaiter();

        public static SwitchToThreadPoolAwaitable SwitchToThreadPool() => default;

        /// <summary>Continues on the main thread in the next frame; at once when already there or when no loop runs.</summary>
        public static SwitchToMainThreadAwaitable SwitchToMainThread() => default;

        /// <summary>Continues in the next frame (on the thread pool when no loop runs).</summary>
        public static SwitchToMainThreadAwaitable Yield() => new SwitchToMainThreadAwaitable(true);

        public static UniTask<T> RunOnThreadPool<T>(Func<T> func) => new UniTask<T>(Task.Run(func));

        /// <summary>Checked once a frame until it holds.</summary>
        public static UniTask WaitUntil(Func<bool> predicate)
        {
            if (predicate()) return CompletedTask;
            var tcs = new TaskCompletionSource<bool>();
            if (Host.LoopRunning)
            {
                Host.Post(() => Host.EveryFrame(() =>
                {
                    if (!predicate()) return false;
                    tcs.TrySetResult(true);
                    return true;
                }));
                return new UniTask(tcs.Task);
            }
            return new UniTask(Task.Run(async () => { while (!predicate()) await Task.Delay(1); }));
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        internal readonly Task<T> task;
        public UniTask(Task<T> task) { this.task = task; }
        public Task<T> AsTask() => task;
        /// <summary>
        /// A default UniTask&lt;T&gt; has a null task, so awaiting it throws NullReferenceException
        /// here, while the library completes a default UniTask&lt;T&gt; at once with default(T).
        /// </summary>
        public TaskAwaiter<T> GetAwaiter() => task.GetAwaiter();
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        internal readonly Task task;
        public UniTaskVoid(Task task) { this.task = task; }
        public void Forget() => new UniTask(task).Forget();
    }

    public readonly struct SwitchToThreadPoolAwaitable : ICriticalNotifyCompletion
    {
        public SwitchToThreadPoolAwaitable GetAwaiter() => this;
        public bool IsCompleted => false;
        public void GetResult() { }
        public void OnCompleted(Action continuation) => ThreadPool.QueueUserWorkItem(_ => continuation());
        public void UnsafeOnCompleted(Action continuation) => ThreadPool.UnsafeQueueUserWorkItem(_ => continuation(), null);
    }

    public readonly struct SwitchToMainThreadAwaitable : ICriticalNotifyCompletion
    {
        private readonly bool nextFrame;
        public SwitchToMainThreadAwaitable(bool nextFrame) { this.nextFrame = nextFrame; }
        public SwitchToMainThreadAwaitable GetAwaiter() => this;
        public bool IsCompleted => !nextFrame && (!Host.LoopRunning || Host.OnMainThread);
        public void GetResult() { }

        public void OnCompleted(Action continuation)
        {
            if (Host.LoopRunning) Host.Post(continuation);
            else ThreadPool.QueueUserWorkItem(_ => continuation());
        }

        public void UnsafeOnCompleted(Action continuation) => OnCompleted(continuation);
    }

    public static class UniTaskExtensions
    {
        /// <summary>Runs on without a caller; an exception is logged, as UniTask reports unobserved ones.</summary>
        public static void Forget(this UniTask task)
        {
            task.AsTask().ContinueWith(t => Host.ReportException(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
        }

        public static UniTask<UnityWebRequest> ToUniTask(this UnityWebRequestAsyncOperation operation) => new UniTask<UnityWebRequest>(operation.task);
    }

    public struct AsyncUniTaskMethodBuilder
    {
        private AsyncTaskMethodBuilder inner;
        public static AsyncUniTaskMethodBuilder Create() => new AsyncUniTaskMethodBuilder { inner = AsyncTaskMethodBuilder.Create() };
        public UniTask Task => new UniTask(inner.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => inner.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => inner.SetStateMachine(stateMachine);
        public void SetResult() => inner.SetResult();
        public void SetException(Exception exception) => inner.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        private AsyncTaskMethodBuilder<T> inner;
        public static AsyncUniTaskMethodBuilder<T> Create() => new AsyncUniTaskMethodBuilder<T> { inner = AsyncTaskMethodBuilder<T>.Create() };
        public UniTask<T> Task => new UniTask<T>(inner.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => inner.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => inner.SetStateMachine(stateMachine);
        public void SetResult(T result) => inner.SetResult(result);
        public void SetException(Exception exception) => inner.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct AsyncUniTaskVoidMethodBuilder
    {
        private AsyncTaskMethodBuilder inner;
        public static AsyncUniTaskVoidMethodBuilder Create() => new AsyncUniTaskVoidMethodBuilder { inner = AsyncTaskMethodBuilder.Create() };
        public UniTaskVoid Task => new UniTaskVoid(inner.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => inner.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => inner.SetStateMachine(stateMachine);
        public void SetResult() => inner.SetResult();
        /// <summary>
        /// A fault is only stored in the Task, so it is logged only if Forget is called; the
        /// library's builder reports it as unobserved at once.
        /// </summary>
        public void SetException(Exception exception) => inner.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }
}
