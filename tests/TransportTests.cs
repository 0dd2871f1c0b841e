/*
 * Runs the validated named-pipe transport end to end. Host and Client build both sides from the
 * same path through BindingBehavior and BindingEndpointFactory, so their addresses and bindings
 * match. The tests call a hosted echo service, hit a send timeout, write the connection prologue
 * by hand over a raw pipe, and put a fake listener or a prebuilt reply channel on the server side.
 * They also check the size limits set for each transfer mode and count message-inspector calls.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Obviria.ServiceShell.Core.Channels;
using Torritix.Obviria.ServiceShell.Core.Channels.ValidatedNamedPipe;
using Torritix.Obviria.ServiceShell.ServiceModel;
using Xunit;

namespace Torritix.Obviria.ServiceShell.Core.Tests
{
	public class TransportTests
	{
		/// <summary>
		/// The service reads this message property back and casts it to bool; the first test
		/// expects it to be present and true for its caller.
		/// </summary>
		internal const string CallerIsAdminProperty = "Torritix.Obviria.ServiceShell.Core.ValidatedNamedPipe.CallerIsAdmin";

		/// <summary>
		/// No operation takes or returns a Stream, so BindingBehavior makes this contract Buffered.
		/// </summary>
		[ServiceContract]
		public interface IEchoService
		{
			[OperationContract]
			string Echo(string text);

			[OperationContract]
			bool CallerIsAdmin();

			[OperationContract]
			void Fail(string reason);

			[OperationContract]
			void Sleep(int milliseconds);
		}

		public sealed class EchoService : IEchoService
		{
			public string Echo(string text) => "echo " + text;

			public bool CallerIsAdmin() => (bool)OperationContext.Current.IncomingMessageProperties[CallerIsAdminProperty];

			/// <summary>
			/// The fault reaches the client as a FaultException while the channel stays usable, as
			/// the first test shows by echoing again afterwards.
			/// </summary>
			public void Fail(string reason) => throw new FaultException(reason);

			public void Sleep(int milliseconds) => Thread.Sleep(milliseconds);
		}

		/// <summary>
		/// The result of TryCreate is ignored, so a contract without ServiceContractAttribute
		/// passes a null behavior on.
		/// </summary>
		internal static ServiceHost Host<TContract, TService>(string path)
		{
			BindingBehavior.TryCreate(typeof(TContract), out BindingBehavior behavior);
			BindingEndpoint endpoint = BindingEndpointFactory.Create(path, behavior);
			var host = new ServiceHost(typeof(TService));
			host.AddServiceEndpoint(typeof(TContract), endpoint.Binding, endpoint.EndpointAddress);
			host.Open();
			return host;
		}

		/// <summary>
		/// configure receives the binding to change before the factory is built from it, as the
		/// timeout test does with SendTimeout. The path must equal the host's for the two addresses
		/// to match.
		/// </summary>
		internal static ChannelFactory<TContract> Client<TContract>(string path, Action<Binding> configure = null)
		{
			BindingBehavior.TryCreate(typeof(TContract), out BindingBehavior behavior);
			BindingEndpoint endpoint = BindingEndpointFactory.Create(path, behavior, configure);
			return new ChannelFactory<TContract>(endpoint.Binding, new EndpointAddress(endpoint.EndpointAddress));
		}

		[Fact]
		public void AHostedServiceAnswersSeveralCallsOnOneProxyAndOnASecond()
		{
			ServiceHost host = Host<IEchoService, EchoService>("Tests/Echo");
			try
			{
				using (ChannelFactory<IEchoService> factory = Client<IEchoService>("Tests/Echo"))
				{
					IEchoService proxy = factory.CreateChannel();
					Assert.Equal("echo 1", proxy.Echo("1"));
					Assert.Equal("echo 2", proxy.Echo("2"));
					Assert.True(proxy.CallerIsAdmin());
					((IClientChannel)proxy).Close();

					IEchoService second = factory.CreateChannel();
					Assert.Equal("echo 3", second.Echo("3"));
					Assert.Throws<FaultException>(() => second.Fail("refused"));
					Assert.Equal("echo 4", second.Echo("4"));
					((IClientChannel)second).Close();
				}
			}
			finally
			{
				host.Close();
			}
		}
	
		[Fact]
		public void ACallThatIsNotAnsweredInTimeTimesOut()
		{
			ServiceHost host = Host<IEchoService, EchoService>("Tests/Slow");
			try
			{
				using (ChannelFactory<IEchoService> factory = Client<IEchoService>("Tests/Slow", binding => binding.SendTimeout = TimeSpan.FromMilliseconds(500)))
				{
					IEchoService proxy = factory.CreateChannel();
					// The 500 ms send timeout ends the wait long before the 3-second sleep
					// returns.
					Assert.Throws<TimeoutException>(() => proxy.Sleep(3000));
					((IClientChannel)proxy).Abort();
				}
			}
			finally
			{
				host.Close();
			}
		}

		[Fact]
		public void ABadPrologueOrSequenceOrASilentClientIsRefused()
		{
			ServiceHost host = Host<IEchoService, EchoService>("Tests/Prologue");
			((ValidatedNamedPipeBinding)host.Description.Endpoints[0].Binding).CreateBindingElements()
				.Find<ValidatedNamedPipeTransportBindingElement>().SecurityTimeout = TimeSpan.FromSeconds(1);
			string pipeName = ValidatedNamedPipeChannelManager.ComputeEndpointPipeName("/Tests/Prologue");
			try
			{
				// The second number of a prologue must follow the first.
				using (NamedPipeClientStream pipe = RawConnection(pipeName, 5, 7))
				{
					// A refused prologue gets the single byte 0, and then the connection closes.
					Assert.Equal(0, pipe.ReadByte());
					Assert.True(IsClosed(pipe));
				}
				// A message must carry the next number of the sequence.
				using (NamedPipeClientStream pipe = RawConnection(pipeName, 5, ValidatedNamedPipeSecurity.ComputeNextSequence(5)))
				{
					// An accepted prologue is answered with 1, where a refused one gets 0.
					Assert.Equal(1, pipe.ReadByte());
					new BinaryWriter(pipe).Write(99L);
					pipe.Write(new byte[] { 2, 1, 0, 0, 0, 0 }, 0, 6);
					Assert.True(IsClosed(pipe));
				}
				// A connection without a prologue is closed after the grace period.
				using (NamedPipeClientStream pipe = RawConnection(pipeName))
				{
					// IsClosed blocks in ReadByte until the server ends the connection, so it runs
					// on a task with a 20-second bound instead of hanging the test.
					Task<bool> closed = Task.Run(() => IsClosed(pipe));
					Assert.True(closed.Wait(TimeSpan.FromSeconds(20)) && closed.Result);
				}
			}
			finally
			{
				host.Close();
			}
		}

		/// <summary>
		/// A read of -1 (end of stream) and an IOException both count as closed. If a byte arrives
		/// instead, the method returns false and that byte is consumed.
		/// </summary>
		private static bool IsClosed(PipeStream pipe)
		{
			try
			{
				return pipe.ReadByte() == -1;
			}
			catch (IOException)
			{
				return true;
			}
		}

		private static NamedPipeClientStream RawConnection(string pipeName, params long[] prologue)
		{
			var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
			pipe.Connect(5000);
			// BinaryWriter writes each number as 8 little-endian bytes, so a two-number prologue
			// is 16 bytes. The writer is not disposed, because disposing it would close the pipe.
			var writer = new BinaryWriter(pipe);
			foreach (long number in prologue)
				writer.Write(number);
			return pipe;
		}

		[Fact]
		public void AClientWhosePrologueIsRefusedGetsUnauthorizedClientException()
		{
			string pipeName = ValidatedNamedPipeChannelManager.ComputeEndpointPipeName("/Tests/Refusing");
			using (new Mutex(false, @"Global\" + pipeName))
			using (var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte))
			using (ChannelFactory<IEchoService> factory = Client<IEchoService>("Tests/Refusing"))
			{
				// The fake listener reads the 16-byte prologue and answers 0, the refusal byte.
				// The client must turn that into an UnauthorizedClientException on the first call.
				Task refusal = Task.Run(() =>
				{
					server.WaitForConnection();
					new BinaryReader(server).ReadBytes(16);
					server.WriteByte(0);
				});
				IEchoService proxy = factory.CreateChannel();
				Assert.Throws<UnauthorizedClientException>(() => proxy.Echo("x"));
				((IClientChannel)proxy).Abort();
				refusal.Wait();
			}
		}

		[Fact]
		public void AReplyChannelWithACallerValidationExceptionAnswersWithAFault()
		{
			var binding = new ValidatedNamedPipeBinding();
			var uri = new Uri("net.vpipe://localhost/Tests/Unidentified");
			var listener = (ValidatedNamedPipeChannelListener)binding.BuildChannelListener<IReplyChannel>(uri);
			string pipeName = ValidatedNamedPipeChannelManager.ComputeEndpointPipeName(uri.AbsolutePath);
			IChannelFactory<IRequestChannel> factory = binding.BuildChannelFactory<IRequestChannel>();
			factory.Open();
			using (new Mutex(false, @"Global\" + pipeName))
			using (var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte))
			{
				Task connected = server.WaitForConnectionAsync();
				IRequestChannel client = factory.CreateChannel(new EndpointAddress(uri));
				client.Open();
				connected.Wait();
				// The reply channel gets the server end of the pipe and a caller validation
				// exception from the start. It must therefore answer the first request with a
				// fault carrying that message and then close itself.
				var replyChannel = new ValidatedNamedPipeReplyChannel(listener, server, BufferManager.CreateBufferManager(0, 65536),
					new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().Encoder, null, new UnauthorizedClientException("caller not identified"));
				replyChannel.Open();
				// Success here means TryReceiveRequest returned true with a null context, so the
				// request was answered by the fault and never handed on.
				Task<bool> received = Task.Run(() => replyChannel.TryReceiveRequest(TimeSpan.FromSeconds(10), out RequestContext context) && context == null);

				Message request = Message.CreateMessage(binding.MessageVersion, "urn:test");
				request.Headers.MessageId = new System.Xml.UniqueId();
				Message reply = client.Request(request, TimeSpan.FromSeconds(10));

				Assert.True(reply.IsFault);
				Assert.Contains("caller not identified", reply.GetReaderAtBodyContents().ReadOuterXml());
				Assert.True(received.Result);
				Assert.Equal(CommunicationState.Closed, replyChannel.State);
				client.Abort();
			}
			factory.Close();
		}

		[Fact]
		public void BindingEndpointFactorySetsTheSizeLimitsOfTheTransferMode()
		{
			BindingBehavior.TryCreate(typeof(IEchoService), out BindingBehavior buffered);
			BindingBehavior.TryCreate(typeof(ModuleTests.IStreamContract), out BindingBehavior streamed);

			BindingEndpoint endpoint = BindingEndpointFactory.Create("Tests/Limits", buffered);
			var binding = Assert.IsType<ValidatedNamedPipeBinding>(endpoint.Binding);
			Assert.Equal(new Uri("net.vpipe://localhost/Tests/Limits"), endpoint.EndpointAddress);
			Assert.Equal(TransferMode.Buffered, binding.TransferMode);
			// Buffered endpoints get a 2 MiB buffer pool (2,097,152 bytes) and accept messages of
			// up to 128 KiB (131,072 bytes).
			Assert.Equal(2 * 1024 * 1024, binding.MaxBufferPoolSize);
			Assert.Equal(128 * 1024, binding.MaxReceivedMessageSize);

			// Here the Uri overload takes a configure callback that runs after the defaults are
			// set, so its 4096-byte pool replaces them. A streamed message may be up to
			// int.MaxValue bytes.
			binding = (ValidatedNamedPipeBinding)BindingEndpointFactory.Create(new Uri("net.vpipe://localhost/Tests/Limits"), streamed,
				configured => ((ValidatedNamedPipeBinding)configured).MaxBufferPoolSize = 4096).Binding;
			Assert.Equal(TransferMode.Streamed, binding.TransferMode);
			Assert.Equal(4096, binding.MaxBufferPoolSize);
			Assert.Equal(int.MaxValue, binding.MaxReceivedMessageSize);
		}

		[Fact]
		public void MessageInspectorBehaviorAddsItsInspectorsToClientAndService()
		{
			var dispatchInspector = new CountingInspector();
			var clientInspector = new CountingInspector();
			BindingBehavior.TryCreate(typeof(IEchoService), out BindingBehavior behavior);
			BindingEndpoint endpoint = BindingEndpointFactory.Create("Tests/Inspected", behavior);
			var host = new ServiceHost(typeof(EchoService));
			// CountingInspector implements both inspector interfaces; the cast here and the one on
			// the client side pick the role each instance is given.
			host.AddServiceEndpoint(typeof(IEchoService), endpoint.Binding, endpoint.EndpointAddress)
				.Behaviors.Add(new MessageInspectorBehavior((IDispatchMessageInspector)dispatchInspector));
			host.Open();
			try
			{
				using (ChannelFactory<IEchoService> factory = Client<IEchoService>("Tests/Inspected"))
				{
					factory.Endpoint.Behaviors.Add(new MessageInspectorBehavior((IClientMessageInspector)clientInspector));
					IEchoService proxy = factory.CreateChannel();
					proxy.Echo("inspected");
					((IClientChannel)proxy).Close();
				}
			}
			finally
			{
				host.Close();
			}
			// One call gives two inspector calls on each side. The service receives the request
			// and sends the reply, and the client sends the request and receives the reply. The
			// counts are read only after host.Close, so the service side has finished.
			Assert.Equal(2, dispatchInspector.Calls);
			Assert.Equal(2, clientInspector.Calls);
		}

		private sealed class CountingInspector : IClientMessageInspector, IDispatchMessageInspector
		{
			public int Calls;

			/// <summary>
			/// Interlocked is used because client and service calls may run on different threads.
			/// The returned count becomes the correlation state, which nothing reads.
			/// </summary>
			public object BeforeSendRequest(ref Message request, IClientChannel channel) => Interlocked.Increment(ref Calls);

			public void AfterReceiveReply(ref Message reply, object correlationState) => Interlocked.Increment(ref Calls);

			public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext) => Interlocked.Increment(ref Calls);

			public void BeforeSendReply(ref Message reply, object correlationState) => Interlocked.Increment(ref Calls);
		}
	}
}
