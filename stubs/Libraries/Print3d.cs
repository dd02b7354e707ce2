// Stand-in for the print SDK's core library (namespace Print3d), which can't be had here: only
// the members that the wrapper and the sample device call.
using System;

namespace Print3d
{
    public abstract class LogBase
    {
        public abstract void Warning(string message);
    }

    public class ProcessorInformation
    {
        public Guid Id { get; set; }
    }
}
