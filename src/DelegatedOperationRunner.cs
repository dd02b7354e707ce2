/*
 * Runs an operation through the extension wrapper context and relays progress reports to
 * ProgressChanged while it runs. AddProgress can be called from another thread: it queues a report
 * and signals an auto-reset event. RunAsync wakes on that event or on completion and passes every
 * queued report to the handler. Without a handler, the operation runs inline on the caller's
 * thread.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using DriverWrapperContracts;
using Nordeno.Threading;

namespace DriverClrWrapper
{
    internal sealed class DelegatedOperationRunner: IDisposable
    {
        private readonly IExtensionWrapperContext _extensionWrapperContext;
        private readonly ConcurrentQueue<string> _queue = new ConcurrentQueue<string>();
        private readonly AutoResetEvent _progressChanged = new AutoResetEvent(false);

        public DelegatedOperationRunner(IExtensionWrapperContext extensionWrapperContext)
        {
            _extensionWrapperContext = extensionWrapperContext;
        }

        public void Dispose()
        {
            _progressChanged.Dispose();
        }

        public Action<string> ProgressChanged { get; set; }

        public void AddProgress(string report)
        {
            _queue.Enqueue(report);
            _progressChanged.Set();
        }

        /// <summary>
        /// Blocks the caller until the operation finishes or the token is cancelled, so the
        /// returned task has already completed, possibly faulted.
        /// </summary>
        public Task<TResponse> RunAsync<TResponse>(OperationRequest request, CancellationToken cancellationToken) where TResponse : OperationResponse
        {
            if (ProgressChanged == null)
            {
                return Task.FromResult((TResponse)_extensionWrapperContext.DelegateOperation(request));
            }

            var task = Task.Factory.StartNew(() => (TResponse)_extensionWrapperContext.DelegateOperation(request), cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            bool completed;
            do
            {
                // Several Set calls before one wait collapse into a single signal, so the loop
                // below must empty the whole queue on each wake.
                Task.WhenAny(task, _progressChanged.WaitOneAsync()).Wait(cancellationToken);
                // Read before draining, so reports queued before completion are all passed on.
                completed = task.IsCompleted;

                string report;
                while (_queue.TryDequeue(out report))
                {
                    ProgressChanged(report);
                }
            } while (!completed);

            return task;
        }
    }
}
