/*
 * Transport binding element for the net.vpipe scheme. It builds request-channel factories for
 * clients and reply-channel listeners for services, passing each one this element and the binding
 * context. Clone copies TransferMode and SecurityTimeout on top of what the base copy constructor
 * carries.
 */
namespace Torritix.Obviria.ServiceShell.Core.Channels.ValidatedNamedPipe {
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using Configuration;

    /// <summary>
    /// The transport of <see cref="ValidatedNamedPipeBinding"/>: clients get request channels over a
    /// <see cref="System.IO.Pipes.NamedPipeClientStream"/>, services a listener of reply channels.
    /// </summary>
    public sealed class ValidatedNamedPipeTransportBindingElement : TransportBindingElement {
        /// <summary>
        /// The default grace period for the prologue of a connection.
        /// </summary>
        public static readonly TimeSpan DefaultSecurityTimeout = TimeSpan.FromSeconds(10);

        public ValidatedNamedPipeTransportBindingElement() {
        }

        /// <summary>
        /// Used only by Clone. Any new settable property must also be copied here, or clones fall
        /// back to its default.
        /// </summary>
        private ValidatedNamedPipeTransportBindingElement(ValidatedNamedPipeTransportBindingElement other) : base(other) {
            TransferMode = other.TransferMode;
            SecurityTimeout = other.SecurityTimeout;
        }

        public override string Scheme => "net.vpipe";

        public TransferMode TransferMode { get; set; } = TransferMode.Buffered;

        /// <summary>
        /// The grace period within which a connection must bring a valid prologue.
        /// </summary>
        public TimeSpan SecurityTimeout { get; set; } = DefaultSecurityTimeout;

        /// <summary>
        /// Read from CommonCfg on every access and never stored, so it is not part of what Clone
        /// copies.
        /// </summary>
        public bool IsTraceEnabled => CommonCfg.ValidatedNamedPipe.IsTraceEnabled;

        public override BindingElement Clone() {
            return new ValidatedNamedPipeTransportBindingElement(this);
        }

        public override bool CanBuildChannelFactory<TChannel>(BindingContext context) {
            // Requires an exact type match, so a derived channel interface such as
            // IRequestSessionChannel is not accepted.
            return typeof(TChannel) == typeof(IRequestChannel);
        }

        public override bool CanBuildChannelListener<TChannel>(BindingContext context) {
            return typeof(TChannel) == typeof(IReplyChannel);
        }

        /// <summary>
        /// Any other channel type gets an ArgumentException naming TChannel. The cast goes through
        /// object because the concrete factory type cannot be converted directly to IChannelFactory
        /// of an open TChannel.
        /// </summary>
        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context) {
            if (!CanBuildChannelFactory<TChannel>(context))
                throw new ArgumentException("Unsupported channel type " + typeof(TChannel).Name, nameof(TChannel));
            return (IChannelFactory<TChannel>)(object)new ValidatedNamedPipeChannelFactory(this, context);
        }

        /// <summary>
        /// Uses the same guard for listeners, where only IReplyChannel passes.
        /// </summary>
        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context) {
            if (!CanBuildChannelListener<TChannel>(context))
                throw new ArgumentException("Unsupported channel type " + typeof(TChannel).Name, nameof(TChannel));
            return (IChannelListener<TChannel>)(object)new ValidatedNamedPipeChannelListener(this, context);
        }
    }
}
