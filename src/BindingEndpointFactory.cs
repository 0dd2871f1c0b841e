using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Torritix.Obviria.ServiceShell.Core.Channels.ValidatedNamedPipe;
using Torritix.Obviria.ServiceShell.Core.Configuration;
using Torritix.Obviria.ServiceShell.ServiceModel;

namespace Torritix.Obviria.ServiceShell.Core
{
	/// <summary>
	/// Binding + endpoint address pair.
	/// </summary>
	public sealed class BindingEndpoint
	{
		/// <summary>Gets the binding.</summary>
		public Binding Binding { get; }

		/// <summary>Gets the endpoint address.</summary>
		public Uri EndpointAddress { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="BindingEndpoint"/> class.
		/// </summary>
		/// <param name="binding">The binding.</param>
		/// <param name="endpointPath">The endpoint path.</param>
		public BindingEndpoint(Binding binding, string endpointPath)
		{
			Binding = binding;
			// The host is always localhost and the scheme comes from the binding, so the address
			// follows the configured transport.
			EndpointAddress = new UriBuilder(binding.Scheme, "localhost") { Path = endpointPath }.Uri;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BindingEndpoint"/> class.
		/// </summary>
		/// <param name="binding">The binding.</param>
		/// <param name="endpointAddress">The endpoint address.</param>
		public BindingEndpoint(Binding binding, Uri endpointAddress)
		{
			Binding = binding;
			EndpointAddress = endpointAddress;
		}
	}

	/// <summary>
	/// The binding endpoint factory
	/// </summary>
	public static class BindingEndpointFactory
	{
		/// <summary>
		/// Creates the specified endpoint path.
		/// </summary>
		/// <param name="endpointPath">The endpoint path.</param>
		/// <param name="bindingBehavior">The binding behavior.</param>
		/// <param name="fnConfigure">The function configure.</param>
		/// <returns></returns>
		public static BindingEndpoint Create(string endpointPath, BindingBehavior bindingBehavior, Action<Binding> fnConfigure = null)
		{
			return new BindingEndpoint(CreateDefault(bindingBehavior, fnConfigure), endpointPath);
		}

		/// <summary>
		/// Create a binding + endpoint pair exposed via WCF to the rest of the world.
		/// </summary>
		/// <param name="objEndpointAddress">Full endpoint address to expose.</param>
		/// <param name="bindingBehavior">The binding behavior.</param>
		/// <param name="fnConfigure">The function configure.</param>
		/// <returns>Network binding + endpoint address to be used by consumers as their corresponding client-side configuration.</returns>
		public static BindingEndpoint Create(Uri objEndpointAddress, BindingBehavior bindingBehavior, Action<Binding> fnConfigure = null)
		{
			return new BindingEndpoint(CreateDefault(bindingBehavior, fnConfigure), objEndpointAddress);
		}

		/// <summary>
		/// Creates the binding for the configured binding mode.
		/// </summary>
		/// <param name="bindingBehavior">The binding behavior.</param>
		/// <param name="fnConfigure">The function configure.</param>
		private static Binding CreateDefault(BindingBehavior bindingBehavior, Action<Binding> fnConfigure)
		{
			// The transport comes from global configuration; any value outside the three known
			// modes throws.
			var objBinding = CommonCfg.BindingMode switch
			{
				BindingMode.NetTcpBinding => CreateNetTcp(bindingBehavior),
				BindingMode.NetNamedPipeBinding => CreateNetNamedPipe(bindingBehavior),
				BindingMode.ValidatedNamedPipeBinding => CreateValidatedNamedPipe(bindingBehavior),
				_ => throw new ArgumentOutOfRangeException("BindingMode"),
			};

            // Runs after the size limits are applied, so the callback can override them.
            fnConfigure?.Invoke(objBinding);
			return objBinding;
		}

		/// <summary>
		/// Creates the net tcp.
		/// </summary>
		/// <param name="bindingBehavior">The binding behavior.</param>
		/// <returns></returns>
		static NetTcpBinding CreateNetTcp(BindingBehavior bindingBehavior)
		{
            var objNetTcpBinding = new NetTcpBinding(SecurityMode.None) { PortSharingEnabled = true }; // keep this as 'SecurityMode.None', even if you chose to specify custom credentials.
            UpdateBinding(new NetTcpBindingProxy(objNetTcpBinding), bindingBehavior);
			return objNetTcpBinding;
		}

		/// <summary>
		/// Creates the net named pipe.
		/// </summary>
		/// <param name="bindingBehavior">The binding behavior.</param>
		/// <returns></returns>
		static NetNamedPipeBinding CreateNetNamedPipe(BindingBehavior bindingBehavior)
		{
            var objNetNamedPipeBinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None); // keep this as 'NetNamedPipeSecurityMode.None', even if you chose to specify custom credentials.
            UpdateBinding(new NetNamedPipeBindingProxy(objNetNamedPipeBinding), bindingBehavior);
			return objNetNamedPipeBinding;
		}

		/// <summary>
		/// Creates the validated named pipe.
		/// </summary>
		/// <param name="bindingBehavior">The binding behavior.</param>
		/// <returns></returns>
		static Binding CreateValidatedNamedPipe(BindingBehavior bindingBehavior)
		{
			var objValidatedNamedPipeBinding = new ValidatedNamedPipeBinding();
			UpdateBinding(new ValidatedNamedPipeBindingProxy(objValidatedNamedPipeBinding), bindingBehavior);
			return objValidatedNamedPipeBinding;
		}

		/// <summary>
		/// Updates the binding.
		/// </summary>
		/// <param name="bindingProxy">The binding proxy.</param>
		/// <param name="bindingBehavior">The binding behavior.</param>
		/// <exception cref="System.ArgumentOutOfRangeException"></exception>
		static void UpdateBinding(BindingProxy bindingProxy, BindingBehavior bindingBehavior)
		{
            // A null behavior keeps the binding's own transfer mode; otherwise the requested mode
            // is written first and then used to pick the limits.
            var enmTransferMode = bindingBehavior == null ? bindingProxy.TransferMode : (bindingProxy.TransferMode = bindingBehavior.TransferMode);
            switch (enmTransferMode)
			{
				case TransferMode.Buffered:
				{
					// 2 MiB pool.
					bindingProxy.MaxBufferPoolSize = 2 * 1024 * 1024; // Holds a pool of buffers (array of bytes) available for reuse by the WCF framework.
					// 2 MiB / 16 = 131072 bytes, so a buffered message can be at most 128 KiB.
					bindingProxy.MaxReceivedMessageSize = bindingProxy.MaxBufferPoolSize / 16; // By default maximum received message size is equivalent to size of each buffer in pool from which it is allocated. This puts a restriction on messages to be not larger than size of a single buffer this way. Even if buffer pool permits buffer to be allocated already from the pool that has available remaining free space, only one buffer is used to contain the complete message. 
					break;
				}
				case TransferMode.StreamedRequest:
				case TransferMode.StreamedResponse:
				case TransferMode.Streamed:
				{
					// Streamed modes get no buffer pool and an int.MaxValue message limit, since
					// the body is not held in one buffer.
					bindingProxy.MaxBufferPoolSize = 0L;
					bindingProxy.MaxReceivedMessageSize = int.MaxValue;
					break;
				}
				// Reached only for a TransferMode value outside the enum.
				default: { throw new ArgumentOutOfRangeException(); }
			}
		} // UpdateBinding

        /// <summary>
        /// The binding proxy
        /// </summary>
		abstract class BindingProxy
		{
            /// <summary>
            /// Gets or sets the transfer mode.
            /// </summary>
            /// <value>
            /// The transfer mode.
            /// </value>
            public abstract TransferMode TransferMode { get; set; }

            /// <summary>
            /// Gets or sets the maximum size of the buffer pool.
            /// </summary>
            /// <value>
            /// The maximum size of the buffer pool.
            /// </value>
            public abstract long MaxBufferPoolSize { get; set; }

			/// <summary>
			/// Gets or sets the size of the maximum received message.
			/// </summary>
			/// <value>
			/// The size of the maximum received message.
			/// </value>
			public abstract long MaxReceivedMessageSize { get; set; }
		}

		/// <summary>
		/// The net tcp binding proxy
		/// </summary>
		/// <seealso cref="Torritix.Obviria.ServiceShell.Core.BindingEndpointFactory.BindingProxy" />
		sealed class NetTcpBindingProxy : BindingProxy
		{
            /// <summary>
            /// The binding
            /// </summary>
            readonly NetTcpBinding _Binding;

            /// <summary>
            /// Gets or sets the transfer mode.
            /// </summary>
            /// <value>
            /// The transfer mode.
            /// </value>
            public override TransferMode TransferMode { get => _Binding.TransferMode; set => _Binding.TransferMode = value; }

			/// <summary>
			/// Gets or sets the maximum size of the buffer pool.
			/// </summary>
			/// <value>
			/// The maximum size of the buffer pool.
			/// </value>
			public override long MaxBufferPoolSize { get => _Binding.MaxBufferPoolSize; set => _Binding.MaxBufferPoolSize = value; }

			/// <summary>
			/// Gets or sets the size of the maximum received message.
			/// </summary>
			/// <value>
			/// The size of the maximum received message.
			/// </value>
			public override long MaxReceivedMessageSize { get => _Binding.MaxReceivedMessageSize; set => _Binding.MaxReceivedMessageSize = value; }

			/// <summary>
			/// Initializes a new instance of the <see cref="NetTcpBindingProxy"/> class.
			/// </summary>
			/// <param name="binding">The binding.</param>
			public NetTcpBindingProxy(NetTcpBinding binding)
			{
                _Binding = binding;
			}

		} // sealed class NetTcpBindingProxy : BindingProxy

		/// <summary>
		/// The net named pipe binding proxy
		/// </summary>
		/// <seealso cref="Torritix.Obviria.ServiceShell.Core.BindingEndpointFactory.BindingProxy" />
		sealed class NetNamedPipeBindingProxy : BindingProxy
		{
			/// <summary>
			/// The binding
			/// </summary>
			readonly NetNamedPipeBinding _Binding;

			/// <summary>
			/// Gets or sets the transfer mode.
			/// </summary>
			/// <value>
			/// The transfer mode.
			/// </value>
			public override TransferMode TransferMode { get => _Binding.TransferMode; set => _Binding.TransferMode = value; }

			/// <summary>
			/// Gets or sets the maximum size of the buffer pool.
			/// </summary>
			/// <value>
			/// The maximum size of the buffer pool.
			/// </value>
			public override long MaxBufferPoolSize { get => _Binding.MaxBufferPoolSize; set => _Binding.MaxBufferPoolSize = value; }

			/// <summary>
			/// Gets or sets the size of the maximum received message.
			/// </summary>
			/// <value>
			/// The size of the maximum received message.
			/// </value>
			public override long MaxReceivedMessageSize { get => _Binding.MaxReceivedMessageSize; set => _Binding.MaxReceivedMessageSize = value; }

			/// <summary>
			/// Initializes a new instance of the <see cref="NetNamedPipeBindingProxy"/> class.
			/// </summary>
			/// <param name="binding">The binding.</param>
			public NetNamedPipeBindingProxy(NetNamedPipeBinding binding)
			{
				_Binding = binding;
			}

		} // sealed class NetNamedPipeBindingProxy : BindingProxy

		/// <summary>
		/// The validated named pipe binding proxy
		/// </summary>
		/// <seealso cref="Torritix.Obviria.ServiceShell.Core.BindingEndpointFactory.BindingProxy" />
		sealed class ValidatedNamedPipeBindingProxy : BindingProxy
		{
			/// <summary>
			/// The binding
			/// </summary>
			readonly ValidatedNamedPipeBinding _Binding;

			/// <summary>
			/// Gets or sets the transfer mode.
			/// </summary>
			/// <value>
			/// The transfer mode.
			/// </value>
			public override TransferMode TransferMode { get => _Binding.TransferMode; set => _Binding.TransferMode = value; }

			/// <summary>
			/// Gets or sets the maximum size of the buffer pool.
			/// </summary>
			/// <value>
			/// The maximum size of the buffer pool.
			/// </value>
			public override long MaxBufferPoolSize { get => _Binding.MaxBufferPoolSize; set => _Binding.MaxBufferPoolSize = value; }

			/// <summary>
			/// Gets or sets the size of the maximum received message.
			/// </summary>
			/// <value>
			/// The size of the maximum received message.
			/// </value>
			public override long MaxReceivedMessageSize { get => _Binding.MaxReceivedMessageSize; set => _Binding.MaxReceivedMessageSize = value; }

			/// <summary>
			/// Initializes a new instance of the <see cref="ValidatedNamedPipeBindingProxy"/> class.
			/// </summary>
			/// <param name="binding">The binding.</param>
			public ValidatedNamedPipeBindingProxy(ValidatedNamedPipeBinding binding)
			{
				_Binding = binding;
			}

		} // sealed class ValidatedNamedPipeBindingProxy : BindingProxy
	} // static class BindingEndpointFactory
} // namespace Torritix.Obviria.ServiceShell.Core
