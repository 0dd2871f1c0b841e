using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Torritix.Obviria.FrameworkCore;

namespace Torritix.Obviria.ServiceShell.Core.Channels.ValidatedNamedPipe
{
	/// <summary>
	/// One end of a validated pipe connection. The client opens the connection with its prologue:
	/// its initial sequence followed by the next value of that sequence, which the service answers
	/// with one byte (accepted or refused). Each message then carries the next value of the sequence,
	/// as an 8-byte number, followed by the encoded message in the block framing of
	/// <see cref="OutputMessageStream"/>.
	/// </summary>
	internal sealed class ValidatedNamedPipeChannel<TPipe> : IDisposable where TPipe : PipeStream
	{
		private const byte PrologueAccepted = 1;
		private const byte PrologueRefused = 0;

		private readonly ValidatedNamedPipeTransportBindingElement _BindingElement;
		private readonly BufferManager _BufferManager;
		private readonly MessageEncoder _MessageEncoder;
		private readonly ValidatedNamedPipeChannelListener.CallingProcessInfo _CallerInfo;
		private long? _Sequence;
		private System.Xml.UniqueId _RequestMessageId;
		private bool _Broken;
		private int _Disposed;

		public TPipe PipeStream { get; }

		public ValidatedNamedPipeChannel(ValidatedNamedPipeTransportBindingElement bindingElement, TPipe pipeStream, BufferManager bufferManager,
			MessageEncoder messageEncoder, ValidatedNamedPipeChannelListener.CallingProcessInfo callerInfo = null)
		{
			_BindingElement = bindingElement;
			_BufferManager = bufferManager;
			_MessageEncoder = messageEncoder;
			_CallerInfo = callerInfo;
			PipeStream = pipeStream;
		}

		/// <summary>
		/// The last sequence value of the connection, null before its prologue. An identified
		/// caller's connection keeps it in its caller info, which outlives this channel.
		/// </summary>
		private long? Sequence
		{
			get { return(_CallerInfo != null ? _CallerInfo.Sequence : _Sequence); }
			set
			{
				if (_CallerInfo != null)
					_CallerInfo.Sequence = value;
				else
					_Sequence = value;
			}
		}

		public void SendMessage(MessageSynchronizationReleaser synchronizationReleaser, TransferDirection direction, Message message, Uri endpointUri, TimeSpan timeout)
		{
			// Addresses the message to the endpoint it is sent to, and a reply to the request it
			// answers (Mono's dispatcher leaves that off its fault replies).
			if (endpointUri != null)
				message.Headers.To = endpointUri;
			if (direction == TransferDirection.Response && message.Headers.RelatesTo == null)
				message.Headers.RelatesTo = _RequestMessageId;

			var encodedMessage = new MemoryStream();
			_MessageEncoder.WriteMessage(message, encodedMessage);

			Execute(timeout, () => {
				if (direction == TransferDirection.Request && Sequence == null)
					SendPrologue();

				Sequence = ValidatedNamedPipeSecurity.ComputeNextSequence(Sequence.Value);
				// The whole frame goes to the pipe in one write; the lock is released after it.
				var frame = new MemoryStream();
				new BinaryWriter(frame).Write(Sequence.Value);
				using (var output = new OutputMessageStream(synchronizationReleaser, frame, leaveOpen: true)) {
					encodedMessage.WriteTo(output);
					output.Flush();
					frame.WriteTo(PipeStream);
				}
				return(true);
			});
		}

		public FlagResult<Message> ReceiveMessage(MessageSynchronizationReleaser synchronizationReleaser, TransferDirection direction, Uri endpointUri, TimeSpan timeout,
			Func<Message, bool> validateMessage = null)
		{
			try {
				if (direction == TransferDirection.Request && Sequence == null)
					ReceivePrologue();

				MemoryStream encodedMessage = Execute(timeout, () => {
					var reader = new BinaryReader(PipeStream);
					long sequence = reader.ReadInt64();
					if (sequence != ValidatedNamedPipeSecurity.ComputeNextSequence(Sequence.Value))
						throw new InvalidMessageException($"Message out of sequence on '{endpointUri}'");
					Sequence = sequence;

					var message = new MemoryStream();
					byte[] buffer = _BufferManager.TakeBuffer(4096);
					try {
						using (var input = new InputMessageStream(synchronizationReleaser, PipeStream, leaveOpen: true)) {
							int count;
							while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
								message.Write(buffer, 0, count);
						}
					}
					finally {
						_BufferManager.ReturnBuffer(buffer);
					}
					message.Position = 0;
					return(message);
				});

				Message receivedMessage;
				try {
					receivedMessage = _MessageEncoder.ReadMessage(encodedMessage, int.MaxValue, _MessageEncoder.ContentType);
				}
				catch (Exception exception) {
					_Broken = true;
					throw new InvalidMessageException($"Malformed message on '{endpointUri}'", exception);
				}

				if (direction == TransferDirection.Request)
					_RequestMessageId = receivedMessage.Headers.MessageId;
				if (validateMessage != null && !validateMessage(receivedMessage)) {
					_Broken = true;
					throw new InvalidMessageException($"Unexpected message on '{endpointUri}'");
				}
				return(new FlagResult<Message>(true, receivedMessage));
			}
			catch (Exception exception) {
				return(new FlagResult<Message>(exception));
			}
		}

		/// <summary>
		/// An identified caller's pipe that is still connected goes back to the listener, which
		/// hands out a new reply channel for it; any other pipe is closed.
		/// </summary>
		public void Dispose()
		{
			if (System.Threading.Interlocked.Exchange(ref _Disposed, 1) != 0)
				return;

			if (_CallerInfo != null && !_Broken && PipeStream.IsConnected)
				_CallerInfo.Listener.HandBack((NamedPipeServerStream)(PipeStream)PipeStream, _CallerInfo);
			else
				PipeStream.Dispose();
		}

		private void SendPrologue()
		{
			long initialSequence;
			if (!ValidatedNamedPipeSecurity.Initialized) {
				initialSequence = ValidatedNamedPipeSecurity.InitSecurity();
				ValidatedNamedPipeSecurity.Initialized = true;
			}
			else {
				initialSequence = ReadInitialSequence();
			}

			int answer;
			try {
				answer = Execute(_BindingElement.SecurityTimeout, () => {
					var prologue = new MemoryStream();
					var writer = new BinaryWriter(prologue);
					writer.Write(initialSequence);
					writer.Write(ValidatedNamedPipeSecurity.ComputeNextSequence(initialSequence));
					prologue.WriteTo(PipeStream);
					return(PipeStream.ReadByte());
				});
			}
			catch (Exception exception) {
				throw new UnauthorizedClientException("The service did not accept the connection's prologue", exception);
			}
			if (answer != PrologueAccepted) {
				_Broken = true;
				throw new UnauthorizedClientException("The service refused the connection's prologue");
			}
			Sequence = initialSequence;
		}

		private void ReceivePrologue()
		{
			try {
				Execute(_BindingElement.SecurityTimeout, () => {
					var reader = new BinaryReader(PipeStream);
					long initialSequence = reader.ReadInt64();
					long nextSequence = reader.ReadInt64();
					bool valid;
					try {
						valid = nextSequence == ValidatedNamedPipeSecurity.ComputeNextSequence(initialSequence);
					}
					catch (OverflowException) {
						valid = false;
					}

					PipeStream.WriteByte(valid ? PrologueAccepted : PrologueRefused);
					if (!valid)
						throw new InvalidMessageException("Invalid prologue");
					Sequence = initialSequence;
					return(true);
				});
			}
			catch (Exception exception) when (!(exception is InvalidMessageException)) {
				throw new InvalidMessageException("No valid prologue within " + _BindingElement.SecurityTimeout, exception);
			}
		}

		private static long ReadInitialSequence()
		{
			IntPtr text = Marshal.SecureStringToGlobalAllocUnicode(ValidatedNamedPipeSecurity.InitialSequence);
			try {
				return(long.Parse(Marshal.PtrToStringUni(text)));
			}
			finally {
				Marshal.ZeroFreeGlobalAllocUnicode(text);
			}
		}

		/// <summary>
		/// Runs a pipe operation within the timeout; the pipe is closed when the time runs out. Any
		/// failure leaves the connection broken: a timeout gives <see cref="TimeoutException"/>, a
		/// closed or failing pipe <see cref="CommunicationException"/>.
		/// </summary>
		private TResult Execute<TResult>(TimeSpan timeout, Func<TResult> action)
		{
			try {
				return(new DisposableTimeoutController(PipeStream, timeout).Execute(cancellationToken => {
					try {
						return(action());
					}
					catch (Exception exception) when (cancellationToken.IsCancellationRequested && !(exception is CommunicationException)) {
						throw new TimeoutException($"The pipe operation did not complete within {timeout}", exception);
					}
				}));
			}
			catch (Exception exception) {
				_Broken = true;
				if (exception is TimeoutException || exception is CommunicationException)
					throw;
				throw new CommunicationException("The pipe connection failed: " + exception.Message, exception);
			}
		}
	}
}
