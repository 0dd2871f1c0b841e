namespace Torritix.Obviria.ServiceShell.Core.Triggers
{
    /// <summary>
    /// Defines a service trigger startup types.
    /// </summary>
    internal enum ServiceStartup
    {
        /// <summary>
        /// A device driver started by the system loader. This value is valid only for driver services.
        /// </summary>
        Boot,

        /// <summary>
        /// A device driver started by the InitializeSystem function. This value is valid only for driver services.
        /// </summary>
        System,

        /// <summary>
        /// A service started automatically by the service control manager during system startup.
        /// </summary>
        Automatic,

        /// <summary>
        /// A service started by the service control manager when a process calls the StartService function.
        /// </summary>
        Manual,

        /// <summary>
        /// A service that cannot be started.
        /// </summary>
        Disabled,
    }
}
