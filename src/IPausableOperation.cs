/*
 * Declares pause and resume requests for an operation that supports them.
 */
namespace DriverClrWrapper
{
    internal interface IPausableOperation
    {
        void PauseAsync();
        void ResumeAsync();
    }
}
