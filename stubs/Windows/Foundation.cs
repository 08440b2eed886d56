// Stand-in for the WinRT API: Windows.Foundation and Windows.Graphics.Display, as the sensor plug-in uses them.
using System;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public enum AsyncStatus
    {
        Started,
        Completed,
        Canceled,
        Error,
    }

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        AsyncStatus Status { get; }
        TResult GetResults();
    }

    /// <summary>An operation that runs on the thread pool; Completed is called once it ends (at once when set afterwards).</summary>
    internal class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly object _lock = new object();
        private readonly Task<TResult> _task;
        private AsyncOperationCompletedHandler<TResult> _completed;
        private bool _done;

        internal AsyncOperation(Func<TResult> work)
        {
            _task = Task.Run(work);
            _task.ContinueWith(t =>
            {
                AsyncOperationCompletedHandler<TResult> handler;
                lock (_lock)
                {
                    _done = true;
                    handler = _completed;
                }
                handler?.Invoke(this, Status);
            });
        }

        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get => _completed;
            // Each assignment here replaces the last handler and runs it at once if the work has
            // ended, whereas WinRT allows Completed to be assigned only once.
            set
            {
                bool done;
                lock (_lock)
                {
                    _completed = value;
                    done = _done;
                }
                if (done)
                    value?.Invoke(this, Status);
            }
        }

        public AsyncStatus Status => !_task.IsCompleted ? AsyncStatus.Started : _task.IsFaulted ? AsyncStatus.Error : AsyncStatus.Completed;

        /// <summary>
        /// Blocks until the work ends here, whereas WinRT throws if GetResults is called before the
        /// operation has completed.
        /// </summary>
        public TResult GetResults() => _task.Result;
    }
}

namespace Windows.Graphics.Display
{
    [Flags]
    public enum DisplayOrientations
    {
        None = 0,
        Landscape = 1,
        Portrait = 2,
        LandscapeFlipped = 4,
        PortraitFlipped = 8,
    }
}
