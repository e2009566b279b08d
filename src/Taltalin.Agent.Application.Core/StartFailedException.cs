/*
 * An exception type with an optional message and cause, built through the usual Exception
 * constructors.
 */
using System;

namespace Taltalin.Agent.Application.Core
{
    public class StartFailedException : Exception
    {
        public StartFailedException() { }
        public StartFailedException(string message) : base(message) { }
        /// <summary>
        /// The wrapped exception stays available as InnerException, keeping the original cause and
        /// its stack trace.
        /// </summary>
        public StartFailedException(string message, Exception innerException) : base(message, innerException) { }
    }
}
