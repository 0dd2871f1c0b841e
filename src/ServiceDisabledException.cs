/*
 * Exception type with the three standard constructors, each passing its message and inner
 * exception to Exception unchanged.
 */
using System;

namespace Torritix.Obviria.ServiceShell.Core
{
    public sealed class ServiceDisabledException : Exception
    {
        public ServiceDisabledException()
        { }

        public ServiceDisabledException(string message)
           : base(message)
        { }

        public ServiceDisabledException(string message, Exception innerException)
           : base(message, innerException)
        { }
    }
}
