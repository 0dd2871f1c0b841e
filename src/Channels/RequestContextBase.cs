/*
 * Base request context that stores the request message and the default close and send timeouts.
 * The overloads without a timeout use those defaults, and replying and closing are forwarded to
 * the abstract hooks. Close and Abort share one flag, so only the first of them runs its hook.
 * Replies are not checked against that flag.
 */
using System;
using System.ServiceModel.Channels;
using System.Threading;

namespace Torritix.Obviria.ServiceShell.Core.Channels
{
	/// <summary>
	/// A request context that carries its request message and default timeouts, and closes or
	/// aborts once however often it is asked; derived classes do the work (System.ServiceModel's own
	/// base class is internal).
	/// </summary>
	internal abstract class RequestContextBase : RequestContext
	{
		private readonly TimeSpan _DefaultCloseTimeout;
		private readonly TimeSpan _DefaultSendTimeout;
		/// <summary>
		/// Holds 0 while open and 1 once closed or aborted. It is changed only through
		/// Interlocked.Exchange, so two concurrent callers cannot both see 0.
		/// </summary>
		private int _Closed;

		protected RequestContextBase(Message requestMessage, TimeSpan defaultCloseTimeout, TimeSpan defaultSendTimeout)
		{
			RequestMessage = requestMessage;
			_DefaultCloseTimeout = defaultCloseTimeout;
			_DefaultSendTimeout = defaultSendTimeout;
		}

		public override Message RequestMessage { get; }

		public override void Abort()
		{
			// Exchange returns the previous value, so only the caller that turns 0 into 1 runs
			// OnAbort, and a later Close skips OnClose.
			if (Interlocked.Exchange(ref _Closed, 1) == 0)
				OnAbort();
		}

		public override void Close()
		{
			Close(_DefaultCloseTimeout);
		}

		public override void Close(TimeSpan timeout)
		{
			if (Interlocked.Exchange(ref _Closed, 1) == 0)
				OnClose(timeout);
		}

		public override void Reply(Message message)
		{
			Reply(message, _DefaultSendTimeout);
		}

		public override void Reply(Message message, TimeSpan timeout)
		{
			OnReply(message, timeout);
		}

		public override IAsyncResult BeginReply(Message message, AsyncCallback callback, object state)
		{
			return BeginReply(message, _DefaultSendTimeout, callback, state);
		}

		public override IAsyncResult BeginReply(Message message, TimeSpan timeout, AsyncCallback callback, object state)
		{
			return OnBeginReply(message, timeout, callback, state);
		}

		public override void EndReply(IAsyncResult result)
		{
			OnEndReply(result);
		}

		/// <summary>
		/// When disposing, the context is closed with the default close timeout. A context that was
		/// already closed or aborted does nothing more.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Close();
		}

		protected abstract void OnAbort();

		protected abstract void OnClose(TimeSpan timeout);

		protected abstract void OnReply(Message message, TimeSpan timeout);

		protected abstract IAsyncResult OnBeginReply(Message message, TimeSpan timeout, AsyncCallback callback, object state);

		protected abstract void OnEndReply(IAsyncResult result);
	}
}
