namespace Torritix.Obviria.ServiceShell.Core.Triggers
{
    /// <summary>
    /// Define the result of a service trigger activate operation.
    /// </summary>
    internal enum ActivateResult
    {
        /// <summary>
        /// The operation succeeded.
        /// </summary>
        Succeeded,

        /// <summary>
        /// The operation failed.
        /// </summary>
        Failed,

        /// <summary>
        /// The service not installed.
        /// </summary>
        ServiceNotInstalled,

        /// <summary>
        /// The service disable.
        /// </summary>
        ServiceDisabled,
    }
}
