/*
 * Declares one callback that receives a progress report string.
 */
namespace DriverClrWrapper
{
    internal interface IDelegatedOperationObserver
    {
        void NotifyProgressChanged(string report);
    }
}
