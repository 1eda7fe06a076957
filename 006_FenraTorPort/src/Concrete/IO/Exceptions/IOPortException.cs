/*
 * Exception type for port failures, with the usual message and inner-exception constructors.
 */
using System;
using System.Runtime.Serialization;

namespace FenraTor.Port.Concrete.IO.Exceptions
{
    [Serializable]
    public class IOPortException : Exception
    {
        // Constructors
        public IOPortException() { }
        public IOPortException(string message) : base(message) { }
        /// <summary>
        /// Keeps the underlying exception as InnerException, so the cause of the port failure is
        /// still available to callers.
        /// </summary>
        public IOPortException(string message, Exception inner) : base(message, inner) { }

        // Required for serialization
        protected IOPortException(SerializationInfo info, StreamingContext context) { }
    }
}
