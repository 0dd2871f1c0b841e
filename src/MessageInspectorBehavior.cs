using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Torritix.Obviria.ServiceShell.Core
{
    /// <summary>
    /// Custom behavior that allow to perform specific actions at the client and/or server side.
    /// Implements <see cref="System.ServiceModel.Description.IEndpointBehavior"/> in order to modify parameters and/or participate in execution at the client and/or server side.
    /// </summary>
    /// <remarks>
    /// Implements <see cref="System.ServiceModel.Description.IEndpointBehavior"/> in order to modify parameters and/or participate
    /// in execution at the client and/or server side.
    /// </remarks>
    public sealed class MessageInspectorBehavior : IEndpointBehavior
	{
		/// <summary>
		/// Either inspector may be null depending on which constructor was used.
		/// </summary>
		private readonly IDispatchMessageInspector _DispatchMessageInspector;
		private readonly IClientMessageInspector _ClientMessageInspector;

		/// <summary>
		/// Constructor only for dispatching.
		/// </summary>
		/// <param name="objDispatchMessageInspector">The object dispatch message inspector.</param>
		public MessageInspectorBehavior(IDispatchMessageInspector objDispatchMessageInspector)
		{
			_DispatchMessageInspector = objDispatchMessageInspector;
		}

		/// <summary>
		/// Constructor only for the client.
		/// </summary>
		/// <param name="objClientMessageInspector">The object client message inspector.</param>
		public MessageInspectorBehavior(IClientMessageInspector objClientMessageInspector)
		{
			_ClientMessageInspector = objClientMessageInspector;
		}

		/// <summary>
		/// Generic constructor.
		/// </summary>
		/// <param name="objDispatchMessageInspector">The object dispatch message inspector.</param>
		/// <param name="objClientMessageInspector">The object client message inspector.</param>
		public MessageInspectorBehavior(IDispatchMessageInspector objDispatchMessageInspector, IClientMessageInspector objClientMessageInspector)
		{
            _DispatchMessageInspector = objDispatchMessageInspector;
            _ClientMessageInspector = objClientMessageInspector;
		}

		/// <summary>
		/// Implements a modification or extension of the endpoint that requires access to the System.ServiceModel.Description.ServiceEndpoint.
		/// </summary>
		/// <param name="endpoint">The service endpoint that is to be customized.</param>
		public void Validate(ServiceEndpoint endpoint)
		{
			// default
		}

		/// <summary>
		/// Implements a modification or extension of the service across an endpoint to support custom binding parameters.
		/// </summary>
		/// <param name="endpoint">The service endpoint to customize.</param>
		/// <param name="bindingParameters">The custom object to which any custom binding parameters are added. For example, to specify a custom IChannelFactory{TChannel} for a channel to customize, use the AddBindingParameters(ServiceEndpoint, BindingParameterCollection method to add the factory to the collection.</param>
		public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
		{
			// default
		}

		/// <summary>
		/// Implements a modification or extension of the service across an endpoint at the time the dispatch behavior is being constructed.
		/// </summary>
		/// <param name="endpoint">The endpoint</param>
		/// <param name="endpointDispatcher">The endpoint dispatcher is the collection of parameters used by a channel or service implementation to interact with a particular endpoint.</param>
		public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
		{
			// not available on the client.
			endpointDispatcher.DispatchRuntime.MessageInspectors.Add(_DispatchMessageInspector);
		}

		/// <summary>
		/// Implements a modification or extension of the client across an endpoint.
		/// </summary>
		/// <param name="endpoint">The endpoint that is to be customized.</param>
		/// <param name="clientRuntime">The client runtime to be customized.</param>
		public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
		{
			// Adds whatever was supplied to the matching constructor, which can be null when the
			// behavior was built dispatch-only.
			clientRuntime.MessageInspectors.Add(_ClientMessageInspector);
		}
	} // sealed class MessageInspectorBehavior : IEndpointBehavior
}
