namespace Torritix.Obviria.ServiceShell.Core.Channels.ValidatedNamedPipe {
    using System;
    using System.Diagnostics;
    using System.IO.Pipes;
    using System.Security.Principal;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using FrameworkCore.Threading;

    /// <summary>
    /// This is the client-side factory. Every channel it creates gets a new, unconnected pipe
    /// stream of its own, while the buffer manager and encoder are shared.
    /// </summary>
    internal sealed class ValidatedNamedPipeChannelFactory : ChannelFactoryBase<IRequestChannel> {

        private readonly ValidatedNamedPipeChannelManager _ChannelManager;

        public ValidatedNamedPipeTransportBindingElement BindingElement { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ValidatedNamedPipeChannelFactory"/> class.
        /// </summary>
        /// <param name="bindingElement">The binding element.</param>
        /// <param name="bindingContext">The binding context.</param>
        public ValidatedNamedPipeChannelFactory(ValidatedNamedPipeTransportBindingElement bindingElement, BindingContext bindingContext) : base(bindingContext.Binding) {
            // The channel manager, built once from the binding context, supplies the buffer
            // manager and encoder for every channel this factory creates.
            _ChannelManager = new ValidatedNamedPipeChannelManager(bindingElement, bindingContext);
            BindingElement = bindingElement;
        }

        /// <summary>
        /// Called when the factory is opened.
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        protected override void OnOpen(TimeSpan timeout) {
            // Opening the factory does nothing except trace, and no pipe is touched at this point.
            Trace.WriteLineIf(BindingElement.IsTraceEnabled, GetType().Name + " is opened");
        }

        /// <summary>
        /// Called when [begin open].
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="state">The state.</param>
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) {
            // The asynchronous open wraps the synchronous OnOpen, so both paths behave the same.
            return TaskEx.Begin(obj => OnOpen(timeout), callback, state);
        }

        /// <summary>
        /// Called when [end open].
        /// </summary>
        /// <param name="result">The result.</param>
        protected override void OnEndOpen(IAsyncResult result) {
            TaskEx.End(result);
        }

        /// <summary>
        /// Called when [create channel].
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="via">The via.</param>
        protected override IRequestChannel OnCreateChannel(EndpointAddress address, Uri via) {
            // The pipe name is derived from the endpoint address. The via URI is only passed on to
            // the channel.
            var pipeName = _ChannelManager.GeneratePipeName(address.Uri);
            // This constructor targets a pipe on the local machine with InOut direction. No
            // connection is made here.
            var pipeStream = new NamedPipeClientStream(pipeName);
            return new ValidatedNamedPipeRequestChannel(
                this, pipeStream, _ChannelManager.BufferManager,
                _ChannelManager.MessageEncoderFactory.Encoder, address,
                via, pipeName);
        }
    }
}
