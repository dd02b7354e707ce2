// Part of the sample device, a stand-in for a printer's plug-in: what its driver and its monitor
// share.
using System.IO;
using System.Linq;
using Print3d.Drivers;

namespace SampleDevice
{
    internal static class DeviceOperations
    {
        /// <summary>
        /// The device state that a lifecycle operation leads to, or null for any other operation.
        /// </summary>
        public static string StateAfter(IOperationContext context)
        {
            return context is IDeviceAddedContext ? "Added"
                : context is IAttachToDeviceContext ? "Attached"
                : context is IDetachFromDeviceContext ? "Detached"
                : context is IDeviceRemovalContext ? "Removed"
                : null;
        }

        /// <summary>
        /// Reverse answers the input reversed; Forward:id raises the event id with the same input
        /// and answers what that event answered.
        /// </summary>
        public static void HandleCustomEvent(CustomEventContext context, IEventFactory eventFactory)
        {
            var input = new MemoryStream();
            using (Stream stream = context.GetInputData())
            {
                stream?.CopyTo(input);
            }
            if (context.EventId == "Reverse")
            {
                context.SetOutputData(new MemoryStream(input.ToArray().Reverse().ToArray()));
            }
            else if (context.EventId.StartsWith("Forward:"))
            {
                var customEvent = (CustomEvent)eventFactory.CreateEvent(typeof(CustomEvent));
                customEvent.EventId = context.EventId.Substring("Forward:".Length);
                input.Position = 0;
                customEvent.SetInputData(input);
                if (!customEvent.NotifyAsync(context.CancellationToken).GetAwaiter().GetResult())
                    throw new NotSupportedOperationException("Nobody handled the event " + customEvent.EventId + ".");
                context.SetOutputData(customEvent.GetOutputData());
            }
            else
            {
                throw new NotSupportedOperationException("Unsupported event " + context.EventId + ".");
            }
        }
    }
}
