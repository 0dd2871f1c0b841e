using System;

namespace Torritix.Obviria.ServiceShell.Core.Triggers
{
    /// <summary>
    /// Defines a trigger that responds to a service control change.
    /// </summary>
    internal interface IServiceTrigger
    {
        /// <summary>
        /// Updates a service control trigger.
        /// </summary>
        /// <param name="serviceName">The service name</param>
        /// <returns><c>true</c> if the trigger update succeeded; otherwise, <c>false</c>.</returns>
        Boolean Update(String serviceName);

        /// <summary>
        /// Removes a service control trigger.
        /// </summary>
        /// <param name="serviceName">The service name</param>
        /// <returns><c>true</c> if the trigger removal succeeded; otherwise, <c>false</c>.</returns>
        Boolean Remove(String serviceName);

        /// <summary>
        /// Activates a service control trigger.
        /// </summary>
        /// <param name="serviceName">The service name</param>
        /// <param name="timeout">The operation timeout</param>
        /// <returns><c>Succeed</c> if the trigger activation operation succeeded; otherwise, <c>ServiceNotInstalled</c>, <c>Failed</c> or
        /// <c>ServiceDisabled</c>.</returns>
        ActivateResult Activate(String serviceName, TimeSpan timeout);
    }
}
