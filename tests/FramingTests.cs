using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Torritix.Obviria.ServiceShell.Core.Channels;
using Xunit;

namespace Torritix.Obviria.ServiceShell.Core.Tests
{
	public class FramingTests
	{
		private static byte[] RoundTrip(byte[] message, int trailingBytes = 0)
		{
			// Like a pipe, the wire may hand out less of a block than a read asks for.
			var wire = new ShortReadStream();
			using (var output = new OutputMessageStream(null, wire, leaveOpen: true))
			{
				output.Write(message, 0, message.Length);
				output.Flush();
				output.Flush();
			}
			wire.Write(new byte[trailingBytes], 0, trailingBytes);
			wire.Position = 0;

			using (var input = new InputMessageStream(null, wire, leaveOpen: true))
			{
				var read = new MemoryStream();
				input.CopyTo(read);
				Assert.Equal(trailingBytes, wire.Length - wire.Position);
				return read.ToArray();
			}
		}

		private sealed class ShortReadStream : MemoryStream
		{
			public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1000));
		}

		[Fact]
		public void MessagesCrossBlockBoundariesAndEndOnOne()
		{
			byte[] across = Enumerable.Range(0, 4096 + 100).Select(i => (byte)i).ToArray();
			Assert.Equal(across, RoundTrip(across, trailingBytes: 3));
			// A message that fills its blocks exactly still ends before what follows it.
			byte[] exact = Enumerable.Range(0, 2 * 4096).Select(i => (byte)(i * 7)).ToArray();
			Assert.Equal(exact, RoundTrip(exact, trailingBytes: 3));
		}

		[Fact]
		public void BadBlockTypeIsAnInvalidMessage()
		{
			using (var input = new InputMessageStream(null, new MemoryStream(new byte[] { 9, 0, 0 })))
				Assert.Throws<InvalidMessageException>(() => input.ReadByte());
		}

		[Fact]
		public void DisposingAMessageStreamReleasesItsMessageLock()
		{
			var context = new MessageSynchronizationContext();
			using (new OutputMessageStream(context.Lock(), new MemoryStream()))
			{
			}
			// The slot is free again, so a second lock does not block, nor does the context's disposal.
			Assert.True(Task.Run(() => new InputMessageStream(context.Lock(), new MemoryStream()).Dispose()).Wait(5000));
			Assert.True(Task.Run(() => context.Dispose()).Wait(5000));
		}
	}
}
