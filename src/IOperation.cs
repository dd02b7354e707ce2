/*
 * Lets a caller request cancellation and read an operation's response.
 */
using DriverWrapperContracts;

namespace DriverClrWrapper
{
    internal interface IOperation
    {
        void CancelAsync();

        OperationResponse Response { get; }
    }
}
