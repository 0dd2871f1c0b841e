/*
 * Client end of a validated named pipe, exposed as a WCF request channel. Opening first checks
 * that a global mutex named after the pipe exists and fails with EndpointNotFoundException if not,
 * then connects the client pipe stream. Request sends a message and then waits for the response
 * whose RelatesTo matches the sent MessageId, both steps holding the channel's message lock. The
 * Begin/End members run the synchronous versions through TaskEx.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Diagnostics;
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.FrameworkCore.Threading;
using Torritix.Obviria.FrameworkCore.Unmanaged;
using Torritix.Obviria.Interop;

namespace Torritix.Obviria.ServiceShell.Core.Channels.ValidatedNamedPipe
{
    /// <summary>
    /// Client-side request channel over one NamedPipeClientStream, one request at a time.
    /// </summary>
    internal sealed class ValidatedNamedPipeRequestChannel : ChannelBase, IRequestChannel
    {
        private readonly MessageSynchronizationContext _SynchronizationContext;
        private readonly ValidatedNamedPipeChannel<NamedPipeClientStream> _Channel;
        /// <summary>
        /// Used only in OnOpen to build the name of the global mutex that signals a listener is
        /// present.
        /// </summary>
        private readonly String _PipeName;

        public EndpointAddress RemoteAddress { get; }
        public Uri Via { get; }

        private ValidatedNamedPipeChannelFactory ChannelFactory
        {
            get { return (ValidatedNamedPipeChannelFactory) Manager; }
        }

        public ValidatedNamedPipeRequestChannel(ValidatedNamedPipeChannelFactory channelFactory, NamedPipeClientStream pipeStream, BufferManager bufferManager,
            MessageEncoder messageEncoder, EndpointAddress address, Uri via, String pipeName)
            : base(channelFactory)
        {
            _SynchronizationContext = new MessageSynchronizationContext();
            _Channel = new ValidatedNamedPipeChannel<NamedPipeClientStream>(channelFactory.BindingElement, pipeStream, bufferManager, messageEncoder);
            _PipeName = pipeName;
            RemoteAddress = address;
            Via = via;
        }

        // Mono's ChannelBase leaves these to the channel; they are the factory's or listener's.
        protected override TimeSpan DefaultCloseTimeout => ((IDefaultCommunicationTimeouts)Manager).CloseTimeout;
        protected override TimeSpan DefaultOpenTimeout => ((IDefaultCommunicationTimeouts)Manager).OpenTimeout;

        protected override void OnAbort()
        {
            _Channel.Dispose();
            _SynchronizationContext.Dispose();
            Trace.WriteLineIf(ChannelFactory.BindingElement.IsTraceEnabled, GetType().Name + " is aborted for '" + RemoteAddress.Uri.OriginalString + "'");
        }

        protected override void OnClose(TimeSpan timeout)
        {
            _Channel.Dispose();
            _SynchronizationContext.Dispose();
            Trace.WriteLineIf(ChannelFactory.BindingElement.IsTraceEnabled, GetType().Name + " is closed for '" + RemoteAddress.Uri.OriginalString + "'");
        }

        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, Object state)
        {
            return TaskEx.Begin(obj => OnClose(timeout), callback, state);
        }

        protected override void OnEndClose(IAsyncResult result)
        {
            TaskEx.End(result);
        }

        protected override void OnOpen(TimeSpan timeout)
        {
            Mutex mutexObject;
            // The mutex only serves as a presence check: if the listening side has not created it,
            // connecting is not attempted.
            if (Mutex.TryOpenExisting(@"Global\" + _PipeName, out mutexObject)) {
                // The handle is disposed at once; only its existence mattered.
                mutexObject.Dispose();

                // TimeSpan.MaxValue means waiting without limit; any other timeout is converted to
                // milliseconds and must fit in an Int32 or Convert.ToInt32 throws
                // OverflowException.
                if (timeout != TimeSpan.MaxValue)
                    _Channel.PipeStream.Connect(Convert.ToInt32(timeout.TotalMilliseconds));
                else
                    _Channel.PipeStream.Connect();

                // Querying the pipe handle state is done only to enrich the trace line, so it is
                // skipped when tracing is off.
                if (ChannelFactory.BindingElement.IsTraceEnabled) {
                    NativeResult result = new NativeResult(Kernel.GetNamedPipeHandleState(_Channel.PipeStream.SafePipeHandle.DangerousGetHandle(), out var state, out var cInstances, null, null, null, 0));
                    Trace.WriteLine($"{GetType().Name} connection is opened for '{RemoteAddress.Uri.OriginalString}' (named pipe state result: {result}, state: {state}, instance count: {cInstances})");
                }
            }
            else {
                throw new EndpointNotFoundException(String.Format("Unable to find listening named pipe port for '{0}' endpoint", RemoteAddress));
            }
        }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, Object state)
        {
            return TaskEx.Begin(obj => OnOpen(timeout), callback, state);
        }

        protected override void OnEndOpen(IAsyncResult result)
        {
            TaskEx.End(result);
        }

        public Message Request(Message message)
        {
            return Request(message, DefaultSendTimeout);
        }

        public Message Request(Message message, TimeSpan timeout)
        {
            ThrowIfDisposedOrNotOpen();
            // Held across send and receive so a second request cannot interleave on the pipe; on
            // failure the catch block releases it.
            var synchronizationReleaser = _SynchronizationContext.Lock();
            try {
                // The send and the receive each take their timeout from this one object built from
                // the caller's timeout, via one Next() call per step.
                var multiPartTimeout = new MultiPartTimeout(timeout);
                _Channel.SendMessage(null, TransferDirection.Request, message, RemoteAddress.Uri, multiPartTimeout.Next());
                // Only a response whose RelatesTo equals the sent MessageId is accepted, matching
                // what the reply channel sets on its replies.
                var result = _Channel.ReceiveMessage(synchronizationReleaser, TransferDirection.Response, RemoteAddress.Uri, multiPartTimeout.Next(),
                    validateMessage => validateMessage.Headers.RelatesTo == message.Headers.MessageId);

                result.ThrowIfException();
                return result.Value;
            }
            catch {
                synchronizationReleaser.Dispose();
                throw;
            }
        }

        public IAsyncResult BeginRequest(Message message, AsyncCallback callback, Object state)
        {
            return TaskEx.Begin(obj => Request(message), callback, state);
        }

        public IAsyncResult BeginRequest(Message message, TimeSpan timeout, AsyncCallback callback, Object state)
        {
            return TaskEx.Begin(obj => Request(message, timeout), callback, state);
        }

        public Message EndRequest(IAsyncResult result)
        {
            return TaskEx.End<Message>(result);
        }
    }
}
