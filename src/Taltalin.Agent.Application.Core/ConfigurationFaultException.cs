/*
 * Declares an exception type whose three constructors only forward an optional message and cause
 * to Exception.
 */
using System;

namespace Taltalin.Agent.Application.Core
{
    public class ConfigurationFaultException : Exception
    {
        public ConfigurationFaultException()
        {
        }

        public ConfigurationFaultException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// The cause becomes InnerException, keeping its details.
        /// </summary>
        public ConfigurationFaultException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
