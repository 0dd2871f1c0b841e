namespace Torritix.Obviria.ServiceShell.Core.Channels.ValidatedNamedPipe {
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    /// <remarks>
    /// <para>
    /// A timeout is enforced for the processing of messages that handle prologues and optionally client authentication and
    /// authorization. Should the timeout be exhausted while processing prologues, connections (and associated streams) will
    /// be closed. The duration of this grace period is configured by setting a value to
    /// <see cref="ValidatedNamedPipeTransportBindingElement.SecurityTimeout"/> to the desired <see cref="System.TimeSpan"/>.
    /// The default grace period is <see cref="ValidatedNamedPipeTransportBindingElement.DefaultSecurityTimeout"/>.
    /// </para>
    /// <para>
    /// The <see cref="ValidatedNamedPipeTransportBindingElement.SecurityTimeout"/> related timeout is different from 
    /// <see cref="IDefaultCommunicationTimeouts.ReceiveTimeout"/> timeout because
    /// it is intended to be very limited and relatively
    /// short in time. It should prevent invalid actors from engaging with a
    /// service for prologue communication but not be a factor while a successful communication is in progress.
    /// </para>
    /// <para>
    /// Once prologue processing (including authorization) has completed, the regular <see cref="IDefaultCommunicationTimeouts.ReceiveTimeout"/> 
    /// and <see cref="IDefaultCommunicationTimeouts.SendTimeout"/> time-out apply. These will be respectively applied
    /// to the wait for a response to a request message sent and the processing of a reply to a request message sent.
    /// All channels (and associated streams) support additional timeouts for close operations, so they do not block indefinitely.
    /// These described <see cref="IDefaultCommunicationTimeouts.ReceiveTimeout"/>,
    /// <see cref="IDefaultCommunicationTimeouts.SendTimeout"/> and
    /// <see cref="IDefaultCommunicationTimeouts.CloseTimeout"/> timeouts are of type
    /// <see cref="System.TimeSpan"/> and can be referenced as properties on the respective binding, channel factories, and client channels.
    /// </para>
    /// </remarks>
    /// <seealso cref="ValidatedNamedPipeTransportBindingElement"/>
    /// <seealso cref="System.TimeSpan"/>
    /// <seealso cref="IDefaultCommunicationTimeouts"/>
    public sealed class ValidatedNamedPipeBinding : Binding {
        /// <summary>
        /// The default message encoding.
        /// </summary>
        public static readonly MessageEncodingBindingElement DefaultEncodingBindingElement = new BinaryMessageEncodingBindingElement();

        /// <summary>
        /// The default transport binding to be used for all new <see cref="ValidatedNamedPipeBinding"/> instances.
        /// </summary>
        public static readonly ValidatedNamedPipeTransportBindingElement DefaultTransportBindingElement = new ValidatedNamedPipeTransportBindingElement();

        /// <summary>
        /// Each binding gets its own element, so the setters below never change the shared static
        /// defaults that every new instance copies from; a new one like the default, since Mono's
        /// binary encoder element cannot be cloned.
        /// </summary>
        private readonly MessageEncodingBindingElement _EncodingBindingElement = new BinaryMessageEncodingBindingElement();

        /// <summary>
        /// The transport element is cloned for the same reason. TransferMode, MaxBufferPoolSize and
        /// MaxReceivedMessageSize write only to this binding's copy.
        /// </summary>
        private readonly ValidatedNamedPipeTransportBindingElement _TransportBindingElement = (ValidatedNamedPipeTransportBindingElement)DefaultTransportBindingElement.Clone();

        /// <summary>
        /// The scheme comes from the transport element, so the binding and its transport cannot
        /// disagree about it.
        /// </summary>
        public override string Scheme {
            get { return _TransportBindingElement.Scheme; }
        }

        public TransferMode TransferMode {
            get { return _TransportBindingElement.TransferMode; }
            set { _TransportBindingElement.TransferMode = value; }
        }

        public long MaxBufferPoolSize {
            get { return _TransportBindingElement.MaxBufferPoolSize; }
            set { _TransportBindingElement.MaxBufferPoolSize = value; }
        }

        public long MaxReceivedMessageSize {
            get { return _TransportBindingElement.MaxReceivedMessageSize; }
            set { _TransportBindingElement.MaxReceivedMessageSize = value; }
        }

        /// <summary>
        /// The order is required. WCF expects the transport element last in the stack, with the
        /// encoder above it. Each call builds a new collection, but it holds this binding's own
        /// element instances, so later property changes reach stacks that are already built.
        /// </summary>
        public override BindingElementCollection CreateBindingElements() {
            return new BindingElementCollection(new BindingElement[] { _EncodingBindingElement, _TransportBindingElement });
        }
    }
}
