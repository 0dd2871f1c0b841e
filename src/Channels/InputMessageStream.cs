/*
 * Reads one framed message from an underlying stream as a read-only, forward-only Stream. Each
 * Read call copies payload out of the block buffer inherited from MessageStream. When that buffer
 * is used up, Read loads the next block header and payload through a BinaryReader. Full-size
 * blocks keep the message going, and the first short block ends it; after that, Read returns what
 * it has copied so far and then 0. The synchronization releaser passed in is disposed with the
 * stream, so the channel lock is held for the message's whole lifetime.
 */
using System;
using System.IO;
using System.Text;

namespace Torritix.Obviria.ServiceShell.Core.Channels
{
	internal sealed class InputMessageStream : MessageStream
	{
		public override bool CanRead => _Reader.BaseStream.CanRead;

		public override bool CanWrite => false;

		public override Stream BaseStream => _Reader.BaseStream;

		/// <summary>
		/// blockSize must match the writer's block size, because full-size blocks carry no length
		/// on the wire and the reader takes their length from its own buffer.
		/// </summary>
		public InputMessageStream(MessageSynchronizationReleaser synchronizationReleaser, Stream stream, bool leaveOpen = false, int blockSize = DEFAULT_BLOCK_SIZE)
			: base(synchronizationReleaser, blockSize)
		{
			_Reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_Reader.Dispose();
			}

			base.Dispose(disposing);
		}

		public override void Flush()
		{
			throw new NotSupportedException("The stream is input stream and cannot flush");
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			var readCount = 0;
			while (count > 0)
			{
				// The default header has type Undefined and length 0, so the first call with count
				// above zero loads a block before copying anything.
				if (BlockIndex == _BlockHeader.Length)
				{
					switch (_BlockHeader.Type)
					{
						case BlockType.Undefined:
						case BlockType.NominalLength:
							ReadBlock(_Reader);
							break;
						// A short block is the last one, so once it is drained the message is
						// over. For example, with 4096-byte blocks a 5000-byte message arrives as
						// a full block and then a 904-byte block, and any read past byte 5000
						// returns 0.
						case BlockType.SpecifiedLength:
							return readCount;
						default:
							throw new InvalidMessageException($"Invalid message block type {_BlockHeader.Type}");
					}
				}

				var remainBlockCount = _BlockHeader.Length - BlockIndex;
				var copyCount = Math.Min(count, remainBlockCount);
				Array.Copy(Block, BlockIndex, buffer, offset, copyCount);

				BlockIndex += copyCount;
				count -= copyCount;
				offset += copyCount;
				readCount += copyCount;
			}

			return readCount;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException("The stream is input stream and cannot write");
		}

		private void ReadBlock(BinaryReader reader)
		{
			var blockHeader = BlockHeader.Read(reader, Block.Length);

			// A single Read may return fewer bytes than asked on a pipe, so reading goes on until the
			// block is complete; only a stream that ends first makes a malformed message.
			var actualLength = 0;
			int readLength;
			while (actualLength < blockHeader.Length && (readLength = reader.Read(Block, actualLength, blockHeader.Length - actualLength)) > 0)
			{
				actualLength += readLength;
			}
			if (actualLength != blockHeader.Length)
			{
				throw new InvalidMessageException($"Expected message block length {blockHeader.Length} does not match actually read amount of data {actualLength}");
			}

			_BlockHeader = blockHeader;
			BlockIndex = 0;
			// InnerPosition counts each block as it is loaded, so Position can run ahead of the
			// bytes already handed to the caller.
			InnerPosition += actualLength;
		}

		private readonly BinaryReader _Reader;
		private BlockHeader _BlockHeader;
	}
}
