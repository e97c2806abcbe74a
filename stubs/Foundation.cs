// Stand-in for the Windows Runtime async and event types (Windows.Foundation and the .NET bridge
// to them). The real ones come with Microsoft.Windows.SDK.Contracts, which is not served here.
// Each operation is backed by a Task; Cancel cancels that task's token.
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncInfo
    {
        void Cancel();
    }

    public interface IAsyncAction : IAsyncInfo
    {
    }

    public interface IAsyncOperation<TResult> : IAsyncInfo
    {
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class AsyncInfo
    {
        /// <summary>
        /// Starts the task at once; the token it is given is cancelled by IAsyncInfo.Cancel.
        /// </summary>
        public static IAsyncOperation<TResult> Run<TResult>(Func<CancellationToken, Task<TResult>> taskProvider)
        {
            var cancellation = new CancellationTokenSource();
            return new TaskAsyncOperation<TResult>(taskProvider(cancellation.Token), cancellation);
        }
    }

    internal class TaskAsyncInfo : IAsyncAction
    {
        private readonly CancellationTokenSource _cancellation;

        internal TaskAsyncInfo(Task task, CancellationTokenSource cancellation)
        {
            Task = task;
            _cancellation = cancellation;
        }

        internal Task Task { get; }

        public void Cancel()
        {
            _cancellation.Cancel();
        }
    }

    internal class TaskAsyncOperation<TResult> : TaskAsyncInfo, IAsyncOperation<TResult>
    {
        internal TaskAsyncOperation(Task<TResult> task, CancellationTokenSource cancellation)
            : base(task, cancellation)
        {
        }

        internal new Task<TResult> Task => (Task<TResult>)base.Task;
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task AsTask(this IAsyncAction source)
        {
            return ((TaskAsyncInfo)source).Task;
        }

        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return ((TaskAsyncOperation<TResult>)source).Task;
        }
    }
}
