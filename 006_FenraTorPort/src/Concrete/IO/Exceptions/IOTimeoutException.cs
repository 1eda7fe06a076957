/*
 * Exception type for port timeouts, with the usual message and inner-exception constructors.
 */
using System;
using System.Runtime.Serialization;

namespace FenraTor.Port.Concrete.IO.Exceptions
{
    [Serializable]
    public class IOTimeoutException : Exception
    {
        // Constructors
        public IOTimeoutException() { }

        public IOTimeoutException(string message) : base(message) { }

        /// <summary>
        /// Keeps the exception behind the timeout as InnerException, so callers can still inspect
        /// the cause.
        /// </summary>
        public IOTimeoutException(string message, Exception inner) : base(message, inner) { }

        // Required for serialization
        protected IOTimeoutException(SerializationInfo info, StreamingContext context) { }
    }
}
