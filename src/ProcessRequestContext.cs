/*
 * Bridges a process-request operation to the driver through in-memory streams. The request's
 * string data is encoded as UTF-16 into a read-only input stream, and the driver writes its reply
 * to an output stream and names its encoding. SetComplete then decodes that output back into the
 * response's Data string. Both streams belong to this context and are disposed with it.
 */
using System;
using System.IO;
using System.Text;
using DriverWrapperContracts;
using Nordeno.IO;
using Print3d.Drivers;

namespace DriverClrWrapper
{
    internal sealed class ProcessRequestContext: OperationContext<ProcessRequestRequest, ProcessRequestResponse>, IProcessRequestContext
    {
        private readonly ProcessRequestRequest _wrappedRequest;
        private readonly ProcessRequestResponse _wrappedResponse;

        public ProcessRequestContext(IExtensionWrapperContext extensionWrapperContext, DriverWrapperContracts.ProcessRequestRequest request): base(extensionWrapperContext, request)
        {
            // For example, data "ab" becomes a 4-byte input stream; null data makes GetBytes throw
            // here.
            _wrappedRequest = new ProcessRequestRequest(request.Data);
            _wrappedResponse = new ProcessRequestResponse();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _wrappedRequest.Dispose();
                _wrappedResponse.Dispose();
            }

            base.Dispose(disposing);
        }

        IProcessRequestRequest IProcessRequestContext.Request => _wrappedRequest;

        IProcessRequestResponse IProcessRequestContext.Response => _wrappedResponse;

        public override void SetComplete()
        {
            // Output without an encoding cannot be decoded, so this throws before the base
            // completion runs. Empty output with no encoding is accepted and leaves Data
            // unchanged.
            if (_wrappedResponse.ContentEncoding == null && !_wrappedResponse.IsOutputEmpty)
            {
                throw new NotSupportedException("Unsupported response data encoding.");
            }

            base.SetComplete();

            // Rewinds so the whole output is read, not only what follows the position left by the
            // driver's last write.
            _wrappedResponse.OutputStream.Seek(0, SeekOrigin.Begin);
            if (_wrappedResponse.ContentEncoding != null)
            {
                Response.Data = _wrappedResponse.OutputStream.ReadAllText(_wrappedResponse.ContentEncoding);
            }
        }

        private sealed class ProcessRequestRequest : IProcessRequestRequest, IDisposable
        {
            public ProcessRequestRequest(string data)
            {
                ContentEncoding = Encoding.Unicode;
                InputStream = new MemoryStream(ContentEncoding.GetBytes(data), false);
            }

            public void Dispose()
            {
                InputStream.Dispose();
            }

            public Encoding ContentEncoding { get; }

            public Stream InputStream { get; }
        }

        private sealed class ProcessRequestResponse : IProcessRequestResponse, IDisposable
        {
            public ProcessRequestResponse()
            {
                OutputStream = new MemoryStream();
            }

            public void Dispose()
            {
                OutputStream.Dispose();
            }

            public Encoding ContentEncoding { get; set; }

            public Stream OutputStream { get; }

            public bool IsOutputEmpty => OutputStream.Length == 0;
        }
    }
}
