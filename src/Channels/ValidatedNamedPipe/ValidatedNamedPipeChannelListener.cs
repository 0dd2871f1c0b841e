using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using Torritix.Obviria.FrameworkCore.Threading;
using Torritix.Obviria.Interop;
using Torritix.Obviria.Logger;

namespace Torritix.Obviria.ServiceShell.Core.Channels.ValidatedNamedPipe
{
	/// <summary>
	/// Service end of the validated pipe: while open it holds the mutex "Global\" + pipe name, by
	/// which callers find it, accepts pipe connections, identifies each caller and hands out a
	/// <see cref="ValidatedNamedPipeReplyChannel"/> per connection.
	/// </summary>
	/// <remarks>
	/// Mono's service host closes a reply channel after one request; a connection that is still
	/// open then comes back here, and the next accept hands out a new reply channel for it.
	/// </remarks>
	internal sealed class ValidatedNamedPipeChannelListener : ChannelListenerBase<IReplyChannel>
	{
		private static readonly ILog _Logger = LogManager.GetLogger(typeof(ValidatedNamedPipeChannelListener));

		private readonly ValidatedNamedPipeChannelManager _ChannelManager;
		private readonly string _PipeName;
		private readonly ConcurrentQueue<Connection> _Connections = new ConcurrentQueue<Connection>();
		private readonly SemaphoreSlim _ConnectionCount = new SemaphoreSlim(0);
		private readonly CancellationTokenSource _Closed = new CancellationTokenSource();
		private readonly ConcurrentDictionary<NamedPipeServerStream, bool> _Pipes = new ConcurrentDictionary<NamedPipeServerStream, bool>();
		private Mutex _ListenerMutex;
		private NamedPipeServerStream _WaitingPipe;

		public ValidatedNamedPipeTransportBindingElement BindingElement { get; }

		public override Uri Uri { get; }

		public ValidatedNamedPipeChannelListener(ValidatedNamedPipeTransportBindingElement bindingElement, BindingContext bindingContext)
			: base(bindingContext.Binding)
		{
			BindingElement = bindingElement;
			_ChannelManager = new ValidatedNamedPipeChannelManager(bindingElement, bindingContext);
			Uri = String.IsNullOrEmpty(bindingContext.ListenUriRelativeAddress)
				? bindingContext.ListenUriBaseAddress
				: new Uri(bindingContext.ListenUriBaseAddress, bindingContext.ListenUriRelativeAddress);
			_PipeName = _ChannelManager.GeneratePipeName(Uri);
		}

		/// <summary>
		/// What is known of the process at the other end of a connection, and the connection's
		/// rolling sequence, which outlives each reply channel on it.
		/// </summary>
		internal sealed class CallingProcessInfo
		{
			public ClientProcessIdentity Identity { get; }

			public bool IsAdmin { get; }

			internal ValidatedNamedPipeChannelListener Listener { get; }

			internal long? Sequence { get; set; }

			public CallingProcessInfo(ClientProcessIdentity identity, bool isAdmin, ValidatedNamedPipeChannelListener listener)
			{
				Identity = identity;
				IsAdmin = isAdmin;
				Listener = listener;
			}
		}

		private sealed class Connection
		{
			public NamedPipeServerStream Pipe;
			public CallingProcessInfo CallerInfo;
			public Exception Exception;
		}

		/// <summary>
		/// Takes back a connection whose reply channel was closed while it was still open.
		/// </summary>
		internal void HandBack(NamedPipeServerStream pipe, CallingProcessInfo callerInfo)
		{
			Add(new Connection { Pipe = pipe, CallerInfo = callerInfo });
		}

		private void Add(Connection connection)
		{
			lock (_Connections) {
				if (!_Closed.IsCancellationRequested) {
					_Connections.Enqueue(connection);
					_ConnectionCount.Release();
					return;
				}
			}
			connection.Pipe.Dispose();
		}

		protected override void OnOpen(TimeSpan timeout)
		{
			_ListenerMutex = new Mutex(false, @"Global\" + _PipeName);
			new Thread(AcceptConnections) { IsBackground = true, Name = GetType().Name + " " + Uri }.Start();
			Trace.WriteLineIf(BindingElement.IsTraceEnabled, GetType().Name + " is opened for '" + Uri.OriginalString + "'");
		}

		protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, Object state)
		{
			return TaskEx.Begin(obj => OnOpen(timeout), callback, state);
		}

		protected override void OnEndOpen(IAsyncResult result)
		{
			TaskEx.End(result);
		}

		protected override void OnClose(TimeSpan timeout)
		{
			lock (_Connections) {
				if (_Closed.IsCancellationRequested)
					return;
				_Closed.Cancel();
			}

			Volatile.Read(ref _WaitingPipe)?.Dispose();
			// Every connection ends with the listener, also one whose channel the host dropped.
			foreach (NamedPipeServerStream pipe in _Pipes.Keys)
				pipe.Dispose();
			while (_Connections.TryDequeue(out Connection connection))
				connection.Pipe.Dispose();
			_ListenerMutex?.Dispose();
			Trace.WriteLineIf(BindingElement.IsTraceEnabled, GetType().Name + " is closed for '" + Uri.OriginalString + "'");
		}

		protected override void OnAbort()
		{
			OnClose(TimeSpan.Zero);
		}

		protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, Object state)
		{
			return TaskEx.Begin(obj => OnClose(timeout), callback, state);
		}

		protected override void OnEndClose(IAsyncResult result)
		{
			TaskEx.End(result);
		}

		/// <summary>
		/// The next connection's reply channel; null once the listener is closed.
		/// </summary>
		protected override IReplyChannel OnAcceptChannel(TimeSpan timeout)
		{
			if (!WaitForConnection(timeout))
				throw new TimeoutException($"No connection was accepted on '{Uri}' within {timeout}");

			if (!_Connections.TryDequeue(out Connection connection))
				return(null);
			return new ValidatedNamedPipeReplyChannel(this, connection.Pipe, _ChannelManager.BufferManager, _ChannelManager.MessageEncoderFactory.Encoder,
				connection.CallerInfo, connection.Exception);
		}

		protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, Object state)
		{
			return TaskEx.Begin(obj => OnAcceptChannel(timeout), callback, state);
		}

		protected override IReplyChannel OnEndAcceptChannel(IAsyncResult result)
		{
			return TaskEx.End<IReplyChannel>(result);
		}

		protected override bool OnWaitForChannel(TimeSpan timeout)
		{
			if (!WaitForConnection(timeout))
				return(false);
			// Only looks: the connection stays for the next accept.
			_ConnectionCount.Release();
			return(true);
		}

		protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, Object state)
		{
			return TaskEx.Begin(obj => OnWaitForChannel(timeout), callback, state);
		}

		protected override bool OnEndWaitForChannel(IAsyncResult result)
		{
			return TaskEx.End<bool>(result);
		}

		/// <summary>
		/// True when a connection is there or the listener is closed, false when the time ran out.
		/// </summary>
		private bool WaitForConnection(TimeSpan timeout)
		{
			try {
				return _ConnectionCount.Wait(timeout == TimeSpan.MaxValue ? Timeout.Infinite : (int)Math.Min(timeout.TotalMilliseconds, int.MaxValue), _Closed.Token);
			}
			catch (OperationCanceledException) {
				return(true);
			}
		}

		private void AcceptConnections()
		{
			while (!_Closed.IsCancellationRequested) {
				var pipe = new NamedPipeServerStream(_PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte);
				Volatile.Write(ref _WaitingPipe, pipe);
				try {
					if (_Closed.IsCancellationRequested)
						throw new ObjectDisposedException(GetType().Name);
					pipe.WaitForConnection();
				}
				catch (Exception exception) {
					pipe.Dispose();
					if (!_Closed.IsCancellationRequested)
						_Logger.Warn($"Accepting a connection on '{Uri}' failed [{exception.GetType().Name}: {exception.Message}].");
					continue;
				}

				foreach (NamedPipeServerStream connectedPipe in _Pipes.Keys)
					if (!connectedPipe.IsConnected)
						_Pipes.TryRemove(connectedPipe, out _);
				_Pipes.TryAdd(pipe, true);

				var connection = new Connection { Pipe = pipe };
				try {
					connection.CallerInfo = Identify(pipe);
				}
				catch (Exception exception) {
					_Logger.Warn($"[SECURITY] The caller on '{Uri}' could not be identified [{exception.GetType().Name}: {exception.Message}].");
					connection.Exception = new UnauthorizedClientException("The calling process could not be identified", exception);
				}
				Add(connection);
			}
		}

		/// <summary>
		/// The connecting process, and whether its user is an administrator.
		/// </summary>
		private CallingProcessInfo Identify(NamedPipeServerStream pipe)
		{
			if (!Kernel.GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out uint processId))
				throw new UnauthorizedClientException("The calling process id is not available");

			ClientProcessIdentity identity;
			using (var process = Process.GetProcessById((int)processId))
				identity = new ClientProcessIdentity(process.MainModule.FileName, process.Id, process.StartTime.ToFileTimeUtc());

			bool isAdmin = false;
			pipe.RunAsClient(() => {
				using (var windowsIdentity = WindowsIdentity.GetCurrent())
					isAdmin = new WindowsPrincipal(windowsIdentity).IsInRole(WindowsBuiltInRole.Administrator);
			});
			return new CallingProcessInfo(identity, isAdmin, this);
		}
	}
}
