/*
 * Serves the listening end of a validated named pipe as a WCF reply channel. Requests are read
 * from a server pipe stream, tagged with the caller's admin flag and handed out as request
 * contexts whose replies go back over the same pipe. Every received message passes through a small
 * queue, so WaitForRequest can read ahead and a later ReceiveRequest or TryReceiveRequest picks
 * that message up. A receive takes the channel's message lock and hands its releaser to the
 * request context, so the lock stays held until that context is closed or aborted. When built with
 * an exception, the channel answers a request with a fault and aborts itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.FrameworkCore.Threading;
using Torritix.Obviria.FrameworkCore.Unmanaged;
using Torritix.Obviria.Interop;
using Torritix.Obviria.Logger;

namespace Torritix.Obviria.ServiceShell.Core.Channels.ValidatedNamedPipe
{
    /// <summary>
    /// Server-side reply channel that pairs one pipe stream with one caller's identity and an
    /// optional exception to report.
    /// </summary>
    internal sealed class ValidatedNamedPipeReplyChannel : ChannelBase, IReplyChannel
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(ValidatedNamedPipeReplyChannel));

        /// <summary>
        /// Serialises request handling: its releaser leaves ReceiveRequest inside the returned
        /// request context and is only released when that context ends.
        /// </summary>
        private readonly MessageSynchronizationContext _SynchronizationContext;
        private readonly ValidatedNamedPipeChannel<NamedPipeServerStream> _Channel;
        /// <summary>
        /// When not null, no request is served; the first request gets a fault built from this
        /// exception and the channel aborts.
        /// </summary>
        private readonly Exception _Exception;
        /// <summary>
        /// Source of the admin flag copied onto each request; may be null.
        /// </summary>
        private readonly ValidatedNamedPipeChannelListener.CallingProcessInfo _CallerInfo;
        /// <summary>
        /// Shares the ChannelBase ThisLock, so queue access is guarded by the same lock object the
        /// base channel uses.
        /// </summary>
        private readonly SafeMessageQueue _MessageQueue;

        public EndpointAddress LocalAddress { get; }

        private ValidatedNamedPipeChannelListener ChannelListener
        {
            get { return (ValidatedNamedPipeChannelListener) Manager; }
        }

        public ValidatedNamedPipeReplyChannel(ValidatedNamedPipeChannelListener channelListener, NamedPipeServerStream pipeStream, BufferManager bufferManager, MessageEncoder messageEncoder, ValidatedNamedPipeChannelListener.CallingProcessInfo callerInfo, Exception exception = null)
            : base(channelListener)
        {
            _SynchronizationContext = new MessageSynchronizationContext();
            _Channel = new ValidatedNamedPipeChannel<NamedPipeServerStream>(channelListener.BindingElement, pipeStream, bufferManager, messageEncoder, callerInfo);
            _CallerInfo = callerInfo;
            _Exception = exception;
            _MessageQueue = new SafeMessageQueue(ThisLock);

            LocalAddress = new EndpointAddress(channelListener.Uri);
        }

        // Mono's ChannelBase leaves these to the channel; they are the factory's or listener's.
        protected override TimeSpan DefaultCloseTimeout => ((IDefaultCommunicationTimeouts)Manager).CloseTimeout;
        protected override TimeSpan DefaultOpenTimeout => ((IDefaultCommunicationTimeouts)Manager).OpenTimeout;

        protected override void OnAbort()
        {
            _Channel.Dispose();
            _SynchronizationContext.Dispose();
            Trace.WriteLineIf(ChannelListener.BindingElement.IsTraceEnabled, GetType().Name + " is aborted for '" + LocalAddress.Uri.OriginalString + "'");
        }

        protected override void OnClose(TimeSpan timeout)
        {
            _Channel.Dispose();
            _SynchronizationContext.Dispose();
            // Anything still in the queue at close was received but never handed out, hence the
            // reported count of lost messages.
            Trace.WriteLineIf(ChannelListener.BindingElement.IsTraceEnabled, String.Format("{0} is closed for '{1}' with {2} message(s) lost", GetType().Name, LocalAddress.Uri.OriginalString, _MessageQueue.Count));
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
            Trace.WriteLineIf(ChannelListener.BindingElement.IsTraceEnabled, GetType().Name + " is opened for '" + LocalAddress.Uri.OriginalString + "'");
        }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, Object state)
        {
            return TaskEx.Begin(obj => OnOpen(timeout), callback, state);
        }

        protected override void OnEndOpen(IAsyncResult result)
        {
            TaskEx.End(result);
        }

        public RequestContext ReceiveRequest()
        {
            return ReceiveRequest(DefaultReceiveTimeout);
        }

        public RequestContext ReceiveRequest(TimeSpan timeout)
        {
            ThrowIfDisposedOrNotOpen();
            // The lock is released on failure in the catch block; on success its releaser travels
            // with the returned request context instead.
            var synchronizationReleaser = _SynchronizationContext.Lock();
            try {
                var result = PrivateReceiveRequest(synchronizationReleaser, timeout);
                // Turns a failed result, a timeout included, into a thrown exception;
                // TryReceiveRequest instead maps a timeout to false.
                result.ThrowIfException();
                return result.Value;
            }
            catch {
                synchronizationReleaser.Dispose();
                throw;
            }
        }

        public IAsyncResult BeginReceiveRequest(AsyncCallback callback, Object state)
        {
            return TaskEx.Begin(obj => ReceiveRequest(), callback, state);
        }

        public IAsyncResult BeginReceiveRequest(TimeSpan timeout, AsyncCallback callback, Object state)
        {
            return TaskEx.Begin(obj => ReceiveRequest(timeout), callback, state);
        }

        public RequestContext EndReceiveRequest(IAsyncResult result)
        {
            return TaskEx.End<RequestContext>(result);
        }

        public Boolean TryReceiveRequest(TimeSpan timeout, out RequestContext context)
        {
            ThrowIfDisposedOrNotOpen();
            var synchronizationReleaser = _SynchronizationContext.Lock();
            try {
                var result = PrivateReceiveRequest(synchronizationReleaser, timeout);
                // Only a timeout yields false; other outcomes, including the null context returned
                // after a fault reply or a communication error, count as received.
                if (result.Is<TimeoutException>()) {
                    context = null;
                    return false;
                }

                context = result.Value;
                return true;
            }
            catch {
                synchronizationReleaser.Dispose();
                throw;
            }
        }

        public IAsyncResult BeginTryReceiveRequest(TimeSpan timeout, AsyncCallback callback, Object state)
        {
            return TaskEx.Begin(obj => {
                RequestContext context;
                // The Boolean and the context are packed into one FlagResult, because the async
                // pattern can only return a single value through TaskEx.End.
                return new FlagResult<RequestContext>(TryReceiveRequest(timeout, out context), context);
            }, callback, state);
        }

        public Boolean EndTryReceiveRequest(IAsyncResult result, out RequestContext context)
        {
            var flagResult = TaskEx.End<FlagResult<RequestContext>>(result);
            context = flagResult.Value;
            return flagResult.IsSucceeded;
        }

        /// <summary>
        /// Reads ahead without taking the message lock and parks the outcome in the queue, so a
        /// later receive returns it without reading the pipe again.
        /// </summary>
        public Boolean WaitForRequest(TimeSpan timeout)
        {
            ThrowIfDisposedOrNotOpen();
            var result = _Channel.ReceiveMessage(null, TransferDirection.Request, LocalAddress.Uri, timeout);
            if (result.Is<TimeoutException>())
                return false;

            // A communication error is queued like a message so the next receive can see it and
            // abort the channel; any other failure is thrown here.
            if (result.IsValue || result.Is<CommunicationException>()) {
                _MessageQueue.Enqueue(result);
                return true;
            }

            throw result.Throw();
        }

        public IAsyncResult BeginWaitForRequest(TimeSpan timeout, AsyncCallback callback, Object state)
        {
            return TaskEx.Begin(obj => WaitForRequest(timeout), callback, state);
        }

        public Boolean EndWaitForRequest(IAsyncResult result)
        {
            return TaskEx.End<Boolean>(result);
        }

        /// <summary>
        /// Returns a request context, a null context with success after a fault reply or
        /// communication error, or a failed result; on the timeout and error paths it releases the
        /// lock itself.
        /// </summary>
        private FlagResult<RequestContext> PrivateReceiveRequest(MessageSynchronizationReleaser synchronizationReleaser, TimeSpan timeout)
        {
            Nullable<FlagResult<Message>> message;
            while (true) {
                // Checks the queue first so messages read by WaitForRequest, or by the previous
                // loop pass, are served in arrival order.
                if (_MessageQueue.TryDequeue(out message) && message.HasValue) {
                    Trace.WriteLineIf(ChannelListener.BindingElement.IsTraceEnabled, GetType().Name + " received a request for '" + LocalAddress.Uri.OriginalString + "'");
                    break;
                }

                message = _Channel.ReceiveMessage(null, TransferDirection.Request, LocalAddress.Uri, timeout);
                // A timeout is returned directly and never queued, so it cannot be mistaken later
                // for a pending request.
                if (message.Value.Is<TimeoutException>()) {
                    synchronizationReleaser.Dispose();
                    return new FlagResult<RequestContext>(message.Value.Exception);
                }

                // A freshly read message is queued and then dequeued on the next pass, so both
                // read paths end at the same dequeue branch.
                _MessageQueue.Enqueue(message.Value);
            }

            if (message.Value.IsValue) {
                Message requestMessage = message.Value.Value;

                if (_Exception == null) {
                    if (_CallerInfo != null) {
                        // The flag is attached as a message property under this key for later
                        // stages to read; nothing here checks it.
                        requestMessage.Properties["Torritix.Obviria.ServiceShell.Core.ValidatedNamedPipe.CallerIsAdmin"] = _CallerInfo.IsAdmin;
                    } else {
                        // With no caller info the property is simply left unset on the message.
                        _Logger.Warn("[SECURITY] WARNING: No CallerInfo available for message. Admin property not set. Access will be denied (fail-closed).");
                    }
                    // The releaser moves into the context, which frees the lock on Close or Abort.
                    return new FlagResult<RequestContext>(true, new PrivateRequestContext(synchronizationReleaser, this, requestMessage, DefaultCloseTimeout, DefaultSendTimeout));
                }

                // Wraps the stored exception as a fault detail, using the dispatcher fault action
                // for both the fault and the reply message.
                var faultException = new FaultException<ExceptionDetail>(new ExceptionDetail(_Exception), new FaultReason(_Exception.Message), new FaultCode("UpdateOperationFault"), "http://schemas.microsoft.com/net/2005/12/windowscommunicationfoundation/dispatcher/fault");
                Message replyMessage = Message.CreateMessage(MessageVersion.Default, faultException.CreateMessageFault(), "http://schemas.microsoft.com/net/2005/12/windowscommunicationfoundation/dispatcher/fault");
                MessageHeaders requestHeaders = requestMessage.Headers;
                // RelatesTo carries the request's MessageId, which is what the request channel's
                // response filter compares to accept this reply.
                replyMessage.Headers.RelatesTo = requestHeaders.MessageId;

                var replyTo = requestHeaders.ReplyTo;
                // A non-anonymous ReplyTo gives the target address; an anonymous or missing one
                // yields null.
                var endpointUri = replyTo != null && !replyTo.IsAnonymous ? replyTo.Uri : null;

                _Channel.SendMessage(synchronizationReleaser, TransferDirection.Response, replyMessage, endpointUri, timeout);
                // After the fault is sent the channel is torn down; the caller gets success with a
                // null context instead of an exception.
                Abort();
                return new FlagResult<RequestContext>(true, null);
            }

            // A broken pipe ends the channel: the lock is freed, the channel aborts, and success
            // is reported with a null context.
            if (message.Value.Is<CommunicationException>()) {
                synchronizationReleaser.Dispose();
                Abort();
                return new FlagResult<RequestContext>(true, null);
            }

            // Any other failure is passed back as a failed result after releasing the lock.
            synchronizationReleaser.Dispose();
            return new FlagResult<RequestContext>(message.Value.Exception);
        }

        /// <summary>
        /// Queue of read outcomes, values or exceptions, guarded by a lock object supplied by the
        /// owning channel.
        /// </summary>
        private class SafeMessageQueue
        {
            private readonly Object _ThisLock;
            private readonly Queue<FlagResult<Message>> _Queue;

            public Int32 Count => _Queue.Count;

            public SafeMessageQueue(Object thisLock)
            {
                _ThisLock = thisLock;
                _Queue = new Queue<FlagResult<Message>>();
            }

            public void Enqueue(FlagResult<Message> item)
            {
                lock (_ThisLock) {
                    _Queue.Enqueue(item);
                }
            }

            /// <summary>
            /// Uses a nullable out value, so an empty queue yields null together with false.
            /// </summary>
            public Boolean TryDequeue(out Nullable<FlagResult<Message>> message)
            {
                lock (_ThisLock) {
                    if (_Queue.Count > 0) {
                        message = _Queue.Dequeue();
                        return true;
                    }

                    message = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Request context that owns the message lock for the request it carries.
        /// </summary>
        private sealed class PrivateRequestContext : RequestContextBase
        {
            private readonly MessageSynchronizationReleaser _SynchronizationReleaser;
            private readonly ValidatedNamedPipeReplyChannel _ReplyChannel;

            public PrivateRequestContext(MessageSynchronizationReleaser synchronizationReleaser, ValidatedNamedPipeReplyChannel replyChannel, Message requestMessage,
                TimeSpan defaultCloseTimeout, TimeSpan defaultSendTimeout)
                : base(requestMessage, defaultCloseTimeout, defaultSendTimeout)
            {
                _SynchronizationReleaser = synchronizationReleaser;
                _ReplyChannel = replyChannel;
            }

            /// <summary>
            /// Aborting a request also aborts the whole reply channel, not just this context.
            /// </summary>
            protected override void OnAbort()
            {
                Trace.WriteLineIf(_ReplyChannel.ChannelListener.BindingElement.IsTraceEnabled, GetType().Name + " is aborted for '" + _ReplyChannel.LocalAddress.Uri.OriginalString + "'");
                _SynchronizationReleaser.Dispose();
                _ReplyChannel.Abort();
            }

            /// <summary>
            /// Closing frees the lock so the next receive on the channel can proceed.
            /// </summary>
            protected override void OnClose(TimeSpan timeout)
            {
                _SynchronizationReleaser.Dispose();
                Trace.WriteLineIf(_ReplyChannel.ChannelListener.BindingElement.IsTraceEnabled, GetType().Name + " is closed for '" + _ReplyChannel.LocalAddress.Uri.OriginalString + "'");
            }

            protected override void OnReply(Message message, TimeSpan timeout)
            {
                var replyTo = RequestMessage.Headers.ReplyTo;
                // The reply address follows the same ReplyTo rule as the fault reply: null when
                // ReplyTo is missing or anonymous.
                var endpointUri = replyTo != null && !replyTo.IsAnonymous ? replyTo.Uri : null;
                _ReplyChannel._Channel.SendMessage(_SynchronizationReleaser, TransferDirection.Response, message, endpointUri, timeout);
            }

            protected override IAsyncResult OnBeginReply(Message message, TimeSpan timeout, AsyncCallback callback, Object state)
            {
                return TaskEx.Begin(obj => OnReply(message, timeout), callback, state);
            }

            protected override void OnEndReply(IAsyncResult result)
            {
                TaskEx.End(result);
            }
        }
    }
}
