/*
 * Writes one framed message to an underlying stream as a write-only Stream. Write fills the shared
 * block buffer and sends each full block as a type byte followed by the payload. Flush sends the
 * remaining bytes as a short block with its length, which InputMessageStream treats as the end of
 * the message. The caller therefore needs to call Flush once after the last Write.
 */
using System;
using System.IO;
using System.Text;

namespace Torritix.Obviria.ServiceShell.Core.Channels
{
	internal sealed class OutputMessageStream : MessageStream
	{
		public override bool CanRead => false;

		public override bool CanWrite => _Writer.BaseStream.CanWrite;

		public override Stream BaseStream => _Writer.BaseStream;

		public OutputMessageStream(MessageSynchronizationReleaser synchronizationReleaser, Stream stream, bool leaveOpen = false, int blockSize = DEFAULT_BLOCK_SIZE)
			: base(synchronizationReleaser, blockSize)			
		{
			_Writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_Writer.Dispose();
			}

			base.Dispose(disposing);
		}

		public override void Flush()
		{
			WriteBlock(_Writer);

			// A message that filled its last block exactly gets an empty short block to end it.
			if (_EndsWithNominalBlock)
			{
				// Example with 4096-byte blocks: writing exactly 4096 bytes sends one full block
				// and leaves the buffer empty, so WriteBlock sends nothing and this line adds a
				// type byte and a zero length.
				new BlockHeader(0, Block.Length).Write(_Writer);
				_EndsWithNominalBlock = false;
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException("The stream is output stream and cannot read");
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			var blockSize = Block.Length;
			while (count > 0)
			{
				var remainBlockCount = blockSize - BlockIndex;
				var copyCount = Math.Min(count, remainBlockCount);
				Array.Copy(buffer, offset, Block, BlockIndex, copyCount);

				BlockIndex += copyCount;
				count -= copyCount;
				offset += copyCount;

				// A full block is written at once; Flush ends the message after it.
				if (BlockIndex == blockSize)
				{
					WriteBlock(_Writer);
				}
			}
		}

		private void WriteBlock(BinaryWriter writer)
		{
			if (BlockIndex > 0)
			{
				var blockHeader = new BlockHeader(BlockIndex, Block.Length);
				blockHeader.Write(writer);
				writer.Write(Block, 0, BlockIndex);

				InnerPosition += BlockIndex;
				// Remembered so Flush knows whether the message so far ends on a full block, which
				// the reader would not treat as the end.
				_EndsWithNominalBlock = blockHeader.Type == BlockType.NominalLength;
				BlockIndex = 0;
			}
		}

		private readonly BinaryWriter _Writer;
		private bool _EndsWithNominalBlock;
	}
}
