// Stand-in for the small helper libraries (namespaces Nordeno.*) that the wrapper imports, which
// can't be had here: only the members that are called.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Nordeno.CodeMaintenance
{
    /// <summary>
    /// Thrown where the caller broke the rules of the code it calls.
    /// </summary>
    public class LogicErrorException : Exception
    {
        public LogicErrorException(string message) : base(message) { }
    }
}

namespace Nordeno.Linq
{
    public static class EnumerableEx
    {
        public static ConcurrentDictionary<TKey, TValue> CreateConcurrentDictionary<TKey, TValue>()
        {
            return new ConcurrentDictionary<TKey, TValue>();
        }
    }
}

namespace Nordeno.Collections
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Null for a null or empty sequence, else its items as an array.
        /// </summary>
        public static T[] GetNonEmptyOrNull<T>(this IEnumerable<T> source)
        {
            var items = source?.ToArray();
            return items == null || items.Length == 0 ? null : items;
        }
    }
}

namespace Nordeno.IO
{
    public static class StreamHelper
    {
        /// <summary>
        /// The rest of the stream, from its position, as bytes.
        /// </summary>
        public static byte[] ReadAllBytes(Stream stream)
        {
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// The rest of the stream as text; the stream stays open.
        /// </summary>
        public static string ReadAllText(this Stream stream, Encoding encoding)
        {
            using (var reader = new StreamReader(stream, encoding, false, 1024, true))
            {
                return reader.ReadToEnd();
            }
        }
    }
}

namespace Nordeno.Threading
{
    public static class WaitHandleExtensions
    {
        /// <summary>
        /// A task that completes when the handle is signalled, with no thread blocked meanwhile.
        /// </summary>
        public static Task WaitOneAsync(this WaitHandle handle)
        {
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            RegisteredWaitHandle registration = null;
            // The callback takes the same lock, so it sees the registration that it unregisters.
            lock (completion)
            {
                registration = ThreadPool.RegisterWaitForSingleObject(handle, (state, timedOut) =>
                {
                    completion.TrySetResult(true);
                    lock (completion)
                    {
                        registration.Unregister(null);
                    }
                }, null, Timeout.Infinite, true);
            }
            return completion.Task;
        }
    }
}
