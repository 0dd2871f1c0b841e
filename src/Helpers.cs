using System;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;

namespace Torritix.Obviria.ServiceShell.Core
{
    /// <summary>
    /// Exception class.
    /// Used to explicitly indicate whenever a service channel has some issue.
    /// </summary>
    public sealed class ChannelException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChannelException"/> class.
        /// </summary>
        public ChannelException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ChannelException"/> class.
        /// </summary>
        /// <param name="message"></param>
        public ChannelException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ChannelException"/> class.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public ChannelException(string message, Exception innerException) : base(message, innerException)
        {
        }
    } // sealed class ChannelException : Exception

    /// <summary>
    /// Helpers whenever debugging a service.
    /// </summary>
    internal sealed class DebugMessageInspector : System.ServiceModel.Dispatcher.IClientMessageInspector
	{
		/// <summary>
		/// Enables inspection or modification of a message before a request message is sent to a service.
		/// </summary>
		/// <param name="request">The request.</param>
		/// <param name="channel">The channel.</param>
		/// <returns></returns>
		public object BeforeSendRequest(ref System.ServiceModel.Channels.Message request, IClientChannel channel)
		{
			// Null correlation state; AfterReceiveReply does nothing with it.
			return null;
		}

		/// <summary>
		/// Enables the inspection or modification of a message after a reply message is received but prior to passing it back to the client application.
		/// </summary>
		/// <param name="reply">The reply.</param>
		/// <param name="correlationState">State of the correlation.</param>
		public void AfterReceiveReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
		{
		}
	} // sealed class DebugMessageInspector : System.ServiceModel.Dispatcher.IClientMessageInspector
}
