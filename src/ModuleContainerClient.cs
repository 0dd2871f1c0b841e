/*
 * Talks to the ModuleContainer WCF service to look up service factory descriptors by module GUID
 * or name. Each instance is built through the private constructor from a BindingEndpoint whose
 * binding timeouts are set by one of the CreateBindingEndpoint overloads. The Request overloads
 * forward straight to the WCF channel. The static RequestDescriptorOnce path creates a short-lived
 * baseline client per call and turns every failure into null, while TryOpenEndpoint only checks
 * that a channel can be opened and closed.
 */
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.ServiceModel;
using System;
using System.ServiceModel;

namespace Torritix.Obviria.ServiceShell.Core
{
    internal sealed class ModuleContainerClient : ClientBase<IModuleContainer>, IModuleContainer, IModuleManager, IDisposable
    {
        /// <summary>
        /// Probe profile: 30 s to open, 15 s for close, send and receive.
        /// </summary>
        private const int ProbeOpenTimeoutSeconds = 30;
        private const int ProbeOperationTimeoutSeconds = 15;
        /// <summary>
        /// These apply when CreateBindingEndpoint(true) is used without explicit values: 60 s to
        /// open, 130 s for send and receive.
        /// </summary>
        private const int RegistrationOpenTimeoutSeconds = 60;
        private const int RegistrationOperationTimeoutSeconds = 130;
        /// <summary>
        /// Used by CreateBaselineRegistrationClient: 20 s to open, 30 s for send and receive.
        /// </summary>
        private const int BaselineRegistrationOpenTimeoutSeconds = 20;
        private const int BaselineRegistrationOperationTimeoutSeconds = 30;
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(ModuleContainerClient));

        /// <summary>
        /// Gets the same probe timeouts as CreateProbeClient.
        /// </summary>
        public ModuleContainerClient() : this(CreateBindingEndpoint(false))
        {
        }

        internal static ModuleContainerClient CreateProbeClient()
        {
            return new ModuleContainerClient(CreateBindingEndpoint(false));
        }

        internal static ModuleContainerClient CreateBaselineRegistrationClient()
        {
            return new ModuleContainerClient(CreateBindingEndpoint(
                true,
                BaselineRegistrationOpenTimeoutSeconds,
                BaselineRegistrationOperationTimeoutSeconds));
        }

        /// <summary>
        /// Passes the 60/130 registration values, but they take effect only when
        /// useRegistrationTimeouts is true, because the false branch ignores both numbers.
        /// </summary>
        private static BindingEndpoint CreateBindingEndpoint(bool useRegistrationTimeouts)
        {
            return CreateBindingEndpoint(
                useRegistrationTimeouts,
                RegistrationOpenTimeoutSeconds,
                RegistrationOperationTimeoutSeconds);
        }

        private static BindingEndpoint CreateBindingEndpoint(
            bool useRegistrationTimeouts,
            int openTimeoutSeconds,
            int operationTimeoutSeconds)
        {
            return BindingEndpointFactory.Create("ModuleContainer", null, binding =>
            {
                // The close timeout is 15 s in both branches. For example, the baseline client
                // gets open 20 s, close 15 s, and send and receive 30 s.
                if (useRegistrationTimeouts)
                {
                    binding.OpenTimeout = TimeSpan.FromSeconds(openTimeoutSeconds);
                    binding.CloseTimeout = TimeSpan.FromSeconds(ProbeOperationTimeoutSeconds);
                    binding.ReceiveTimeout = TimeSpan.FromSeconds(operationTimeoutSeconds);
                    binding.SendTimeout = TimeSpan.FromSeconds(operationTimeoutSeconds);
                }
                else
                {
                    binding.OpenTimeout = TimeSpan.FromSeconds(ProbeOpenTimeoutSeconds);
                    binding.CloseTimeout = TimeSpan.FromSeconds(ProbeOperationTimeoutSeconds);
                    binding.ReceiveTimeout = TimeSpan.FromSeconds(ProbeOperationTimeoutSeconds);
                    binding.SendTimeout = TimeSpan.FromSeconds(ProbeOperationTimeoutSeconds);
                }
            });
        }

        /// <summary>
        /// Every factory method ends here, and the endpoint's address string is wrapped in an
        /// EndpointAddress for ClientBase.
        /// </summary>
        private ModuleContainerClient(BindingEndpoint objBindingEndpoint) : base(objBindingEndpoint.Binding, new EndpointAddress(objBindingEndpoint.EndpointAddress))
        {
        }

        public ServiceFactoryDescriptor Request(Guid moduleGuid)
        {
            return Channel.Request(moduleGuid);
        }

        public ServiceFactoryDescriptor Request(String moduleName)
        {
            return Channel.Request(moduleName);
        }

        /// <summary>
        /// Single attempt; does not loop, wait, or retry.
        /// Catches expected transport faults discretely and logs every failure.
        /// </summary>
        internal static ServiceFactoryDescriptor RequestDescriptorOnce(string moduleName)
        {
            // A blank or null name returns null without opening any connection.
            if (string.IsNullOrWhiteSpace(moduleName))
            {
                return null;
            }

            try
            {
                // The using block disposes the client even when Request throws, so its channel is
                // closed or aborted before the catch logs.
                using (ModuleContainerClient client = CreateBaselineRegistrationClient())
                {
                    var descriptor = client.Request(moduleName);
                    // A null reply is passed back as it is; it is only logged, not treated as an
                    // error.
                    if (descriptor == null)
                    {
                        _Logger.Debug($"ModuleContainerClient.RequestDescriptorOnce('{moduleName}'): " +
                            "ModuleContainer returned null — module not yet registered.");
                    }
                    return descriptor;
                }
            }
            catch (Exception exc)
            {
                _Logger.Warn($"ModuleContainerClient.RequestDescriptorOnce('{moduleName}'): " +
                    $"WCF request failed [{exc.GetType().Name}: {exc.Message}] — worker may be down or module not registered.", exc);
                return null;
            }
        }

        /// <summary>
        /// Safe probe overload: No-throw contract; returns null on failure or missing registration.
        /// </summary>
        internal static ServiceFactoryDescriptor TryRequest(string moduleName)
        {
            // Behaves exactly like RequestDescriptorOnce, including its baseline timeouts.
            return RequestDescriptorOnce(moduleName);
        }

        /// <summary>
        /// Attempts a single WCF open/close against the ModuleContainer endpoint.
        /// Returns true when the endpoint is reachable, false when it is not.
        /// Safe to call when the worker is already alive as well as when it is slow to start.
        /// </summary>
        internal bool TryOpenEndpoint()
        {
            IClientChannel channel = null;
            try
            {
                // Channel creates the proxy from the client's channel factory, and the cast
                // exposes Open, Close and State.
                channel = (IClientChannel)Channel;
                channel.Open();
                if (channel.State == CommunicationState.Opened)
                {
                    channel.Close();
                    return true;
                }
                // Open returned but the channel is not in Opened state — treat as failure
                _Logger.Debug($"ModuleContainerClient.TryOpenEndpoint: channel open returned unexpected state={channel.State}.");
                return false;
            }
            catch (Exception exc)
            {
                _Logger.Debug($"ModuleContainerClient.TryOpenEndpoint: endpoint not reachable (address={Endpoint?.Address?.Uri}) " +
                    $"[{exc.GetType().Name}: {exc.Message}].");
                return false;
            }
            finally
            {
                // Aborts on every path that did not reach Closed: a failed open, an unexpected
                // state, or a Close that threw. When channel is still null, the null-conditional
                // makes this a no-op. Abort errors are swallowed so the method still returns its
                // result.
                if (channel?.State != CommunicationState.Closed)
                {
                    try { channel?.Abort(); } catch { }
                }
            }
        }

        /// <summary>
        /// A Close failure is not rethrown; the catch aborts the client and its factory instead.
        /// </summary>
        public void Dispose()
        {
            // Closes the channel and the channel factory; a close that fails aborts both.
            try { Close(); ChannelFactory.Close(); } catch { Abort(); ChannelFactory.Abort(); }
        }
    }
}
