/*
 * Provides single-use events that send one custom notification to the host through an
 * INotifyEvent. Event holds the shared state. Settings can change only until the event is
 * notified. NotifyAsync then sends the request once on the thread pool and marks the event as
 * notified. CustomEvent builds on it: the caller sets the event id, input data and flags first,
 * then awaits NotifyAsync, and only after that may read the output data stored from the response.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Print3d.Drivers;
using DriverWrapperContracts;
using Nordeno.IO;

namespace DriverClrWrapper
{
    internal sealed class Event
    {
        //--------------------------------------------------------------------------------

        private readonly INotifyEvent _notifier;

        /// <summary>
        /// Becomes true once the notifier call has run, whether it returned, was unsupported or
        /// threw. From then on, setters guarded by EnsureNotNotified throw and EnsureNotified
        /// passes.
        /// </summary>
        private bool _notified;
        /// <summary>
        /// Defaults to true, so a request waits for completion unless the caller clears this before
        /// notifying.
        /// </summary>
        private bool _waitForCompletion = true;

        //--------------------------------------------------------------------------------

        public Event(INotifyEvent notifier)
        {
            _notifier = notifier;
        }

        //--------------------------------------------------------------------------------

        public void EnsureNotNotified()
        {
            if (_notified)
            {
                throw new InvalidOperationException("This event was already notified.");
            }
        }

        //--------------------------------------------------------------------------------

        public void EnsureNotified()
        {
            if (!_notified)
            {
                throw new InvalidOperationException("This event must be notified first.");
            }
        }

        //--------------------------------------------------------------------------------

        public bool WaitForCompletion
        {
            get { return _waitForCompletion; }
            set
            {
                EnsureNotNotified();
                _waitForCompletion = value;
            }
        }

        //--------------------------------------------------------------------------------

        public async Task<TResponse> NotifyAsync<TResponse>
            (CancellationToken cancellationToken, NotifyCustomEventRequest request) where TResponse : NotifyEventResponse
        {
            EnsureNotNotified();
            request.WaitForCompletion = _waitForCompletion;
            // Read before the work moves to the thread pool, so the value comes from the calling
            // side rather than from the pool thread.
            request.IsInsideOperation = DriverWrapperContracts.OperationContext.Current != null;
            // Task.Run moves the synchronous notifier call off the caller's thread. The token only
            // stops the work from starting: if it is already cancelled, the delegate never runs
            // and _notified stays false.
            return await Task
                .Run(() =>
                {
                    try
                    {
                        // The cast throws InvalidCastException if the notifier returns a response
                        // of another type.
                        return (TResponse)_notifier.NotifyEvent(request);
                    }
                    catch (DriverWrapperContracts.NotSupportedOperationException)
                    {
                        // An unsupported notification yields null instead of an exception, and
                        // CustomEvent.NotifyAsync turns that null into false.
                        return default(TResponse);
                    }
                    finally
                    {
                        _notified = true;
                    }
                }, cancellationToken)
                .ConfigureAwait(false);
        }

        //--------------------------------------------------------------------------------
    }

    internal sealed class CustomEvent : Print3d.Drivers.CustomEvent
    {
        private readonly Event _event;

        /// <summary>
        /// The input bytes are read eagerly in SetInputData and the output bytes are copied from
        /// the response, so no caller stream is kept beyond a call.
        /// </summary>
        private string _eventId;
        private byte[] _inputData;
        private byte[] _outputData;

        public CustomEvent(INotifyEvent notifier)
        {
            _event = new Event(notifier);
        }

        //--------------------------------------------------------------------------------

        public override bool WaitForCompletion
        {
            get { return _event.WaitForCompletion; }
            set { _event.WaitForCompletion = value; }
        }

        public override bool NotifyAll { get; set; }
        public override bool NotifySelf { get; set; }

        public override EventErrorPolicy ErrorPolicy { get; set; }

        public override string EventId
        {
            get { return _eventId; }
            set
            {
                _event.EnsureNotNotified();
                _eventId = value;
            }
        }

        public override Stream GetOutputData()
        {
            _event.EnsureNotified();
            if (_outputData == null) return null;
            // Each call returns a new, non-writable stream over the same array, positioned at the
            // start. Null means the response carried no output data.
            return new MemoryStream(_outputData, false);
        }

        public override async Task<bool> NotifyAsync(CancellationToken cancellationToken)
        {
            NotifyCustomEventResponse response = await _event.NotifyAsync<NotifyCustomEventResponse>
                (cancellationToken, new NotifyCustomEventRequest
                {
                    NotifyAll = NotifyAll,
                    NotifySelf = NotifySelf,
                    ErrorPolicy = ErrorPolicy,
                    EventId = _eventId,
                    InputData = _inputData
                })
                .ConfigureAwait(false);
            // The response is null when the notification was unsupported or the notifier returned
            // null. In that case _outputData stays null and GetOutputData returns null.
            if (response != null)
            {
                _outputData = response.OutputData;
                return true;
            }
            return false;
        }

        public override void SetInputData(Stream stream)
        {
            _event.EnsureNotNotified();
            // Reading the whole stream now lets the caller dispose it afterwards. Only the last
            // call made before notification takes effect.
            _inputData = StreamHelper.ReadAllBytes(stream);
        }
    }
}
