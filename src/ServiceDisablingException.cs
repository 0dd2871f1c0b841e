namespace Torritix.Obviria.ServiceShell.Core {
    using System;

    /// <summary>
    ///     Exception used by the <see cref="BaseService" /> infrastructure to fail methods, so service can quickly yield. 
    /// </summary>
    /// <remarks>
    ///     This exception is used primarily for shutting down the service quickly.
    /// </remarks>
    public sealed class ServiceDisablingException : Exception {
        /// <summary>
        ///     Default constructor, set <see cref="Exception.Message" /> property to default value.
        /// </summary>
        public ServiceDisablingException()
            : this("The service is scheduled for being disabled") {
        }

        /// <summary>
        ///     Parametrized constructor.
        /// </summary>
        /// <param name="message">Exception message.</param>
        public ServiceDisablingException(string message)
            : base(message) {
        }

        /// <summary>
        ///     Parameterized constructor.
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="innerException">Inner exception.</param>
        public ServiceDisablingException(string message, Exception innerException)
            : base(message, innerException) {
        }
    }
}
