using System;
using System.Reactive.Disposables;
using System.ServiceModel;
using Torritix.Obviria.ServiceShell.Core.Configuration;
using Torritix.Obviria.ServiceShell.ServiceModel;

namespace Torritix.Obviria.ServiceShell.Core
{
	/// <summary>
	/// Factory for the contracts of a module in the worker host, at the endpoints that the
	/// ModuleContainer's descriptor names for them.
	/// </summary>
	internal sealed class RemoteServiceFactory : IServiceFactory
	{
		private readonly string _ModuleName;
		private volatile ServiceFactoryDescriptor _Descriptor;

		public RemoteServiceFactory(string moduleName, ServiceFactoryDescriptor descriptor)
		{
			_ModuleName = moduleName;
			_Descriptor = descriptor;
		}

		/// <summary>
		/// Opens a channel for the contract; the contract is null when the module has no endpoint
		/// for it. Disposing the result closes the channel.
		/// </summary>
		public IDisposable Create<T>(out T contract)
		{
			contract = default(T);
			if (!_Descriptor.TypeToEndpointMap.TryGetValue(typeof(T).FullName, out string endpointAddress))
				return(Disposable.Empty);

			BindingBehavior.TryCreate(typeof(T), out BindingBehavior bindingBehavior);
			BindingEndpoint bindingEndpoint = BindingEndpointFactory.Create(new Uri(endpointAddress), bindingBehavior, binding =>
			{
				binding.OpenTimeout = ClientCfg.Client.OpenTimeout;
				binding.CloseTimeout = ClientCfg.Client.CloseTimeout;
				binding.ReceiveTimeout = ClientCfg.Client.ReceiveTimeout;
				binding.SendTimeout = ClientCfg.Client.SendTimeout;
			});

			var channelFactory = new ChannelFactory<T>(bindingEndpoint.Binding, new EndpointAddress(bindingEndpoint.EndpointAddress));
			var channel = default(T);
			try
			{
				channel = channelFactory.CreateChannel();
				((IClientChannel)channel).Open();
			}
			catch
			{
				((IClientChannel)channel)?.Abort();
				channelFactory.Abort();
				throw;
			}

			contract = channel;
			return(Disposable.Create(() =>
			{
				CloseOrAbort((IClientChannel)channel);
				CloseOrAbort(channelFactory);
			}));
		}

		private static void CloseOrAbort(ICommunicationObject communicationObject)
		{
			try
			{
				communicationObject.Close();
			}
			catch
			{
				communicationObject.Abort();
			}
		}

		/// <summary>
		/// Takes the ModuleContainer's current descriptor of the module; false when there is none.
		/// </summary>
		public bool TryRefreshBaselineDescriptor()
		{
			ServiceFactoryDescriptor descriptor = ModuleContainerClient.TryRequest(_ModuleName);
			if (descriptor == null)
				return(false);

			_Descriptor = descriptor;
			return(true);
		}
	}
}
