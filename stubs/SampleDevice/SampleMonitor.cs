// Stand-in for a printer's monitor plug-in: a plain sample that the wrapper loads by path and
// that does its work from each request's own input.
using System;
using System.Linq;
using Print3d.Drivers;

namespace SampleDevice
{
    public sealed class SampleMonitor : IMonitor
    {
        private readonly IDriverContext _context;

        public SampleMonitor(IDriverContext context)
        {
            _context = context;
        }

        public event EventHandler<DeviceStateChangedEventArgs> DeviceStateChanged;

        public void ExecuteOperation(IOperationContext context)
        {
            string state = DeviceOperations.StateAfter(context);
            if (state != null)
                DeviceStateChanged?.Invoke(this, new DeviceStateChangedEventArgs { XmlReport = "<DeviceState>" + state + "</DeviceState>" });
            else if (context is CustomEventContext customEvent)
                DeviceOperations.HandleCustomEvent(customEvent, (IEventFactory)_context);
            else
                TellPrintStatus((ControlResourceContext)context);
            context.SetComplete();
        }

        /// <summary>
        /// Answers printing or unknown for each UploadId parameter, and tells the host the state
        /// of each print it knows.
        /// </summary>
        private void TellPrintStatus(ControlResourceContext context)
        {
            if (context.Action != "PrintStatus")
                throw new NotSupportedOperationException("Unsupported action " + context.Action + ".");
            foreach (var parameter in context.InputParameters.Where(p => p.Name == "UploadId"))
            {
                IPrintContext print = _context.TryGetPrintContext(parameter.Value);
                print?.NotifyInformationStateChanged(new PrintInformationState { Complete = false, Log = "printing " + parameter.Value });
                context.OutputProperties.Add(new Property { Name = parameter.Value, Value = print != null ? "printing" : "unknown" });
            }
        }
    }
}
