/*
 * Base for the one-way message streams. It holds the block buffer, the index into it and the
 * running payload position that InputMessageStream and OutputMessageStream share, and it defines
 * the block header format both sides use. On the wire each block is a type byte, then a 4-byte
 * length for short blocks only, then the payload. Full-size blocks omit the length because the
 * receiver takes it from its own buffer size. Seeking, reading Length and setting Position all
 * throw, and disposing releases the caller's hold on the shared channel.
 */
using System;
using System.IO;

namespace Torritix.Obviria.ServiceShell.Core.Channels
{
	internal abstract class MessageStream : Stream
	{
        public sealed override bool CanSeek => false;

        public sealed override long Length => throw new NotSupportedException("Message stream length cannot be determined until it is fully transmitted");

        public sealed override long Position
        {
			get => InnerPosition;
			set => throw new NotSupportedException("Message stream position cannot be changed");
		}

		public abstract Stream BaseStream { get; }

		protected const int DEFAULT_BLOCK_SIZE = 4096;

        protected byte[] Block { get; }
        protected int BlockIndex { get; set; }
        protected long InnerPosition { get; set; }

        protected MessageStream(MessageSynchronizationReleaser synchronizationReleaser = null, int blockSize = DEFAULT_BLOCK_SIZE)
        {
	        _SynchronizationReleaser = synchronizationReleaser;
	        Block = new byte[blockSize];
        }

        protected override void Dispose(bool disposing)
        {
	        base.Dispose(disposing);

	        if (disposing)
	        {
		        _SynchronizationReleaser?.Dispose();
	        }
	    }

		public sealed override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException("The stream is unidirectional");
		}

		public sealed override void SetLength(long value)
		{
			throw new NotSupportedException("The stream length cannot be changed");
		}

		protected struct BlockHeader
		{
			public BlockType Type { get; }

			public int Length { get; }

			/// <summary>
			/// The type comes from the length, not from the caller. With a 4096-byte buffer, a
			/// length of 4096 gives NominalLength, while 904 or 0 gives SpecifiedLength.
			/// </summary>
			public BlockHeader(int blockLength, int totalBlockLength)
			{
				Type = blockLength < totalBlockLength
					? BlockType.SpecifiedLength
					: BlockType.NominalLength;
				Length = blockLength;
			}

			public void Write(BinaryWriter writer)
			{
				writer.Write((byte)Type);

				if (Type == BlockType.SpecifiedLength)
				{
					writer.Write(Length);
				}
			}

			public override string ToString()
			{
				return $"{Type}: {Length}";
			}

			public static BlockHeader Read(BinaryReader reader, int totalBlockLength)
			{
				int blockLength;
				// BinaryReader.ReadByte throws EndOfStreamException if the stream ends before a
				// header arrives.
				var blockType = (BlockType)reader.ReadByte();
				switch (blockType)
				{
					case BlockType.NominalLength:
						blockLength = totalBlockLength;
						break;
					case BlockType.SpecifiedLength:
						blockLength = reader.ReadInt32();
						break;
					default:
						{
							throw new InvalidMessageException($"Invalid message block type {blockType}");
						}
				}

				return new BlockHeader(blockLength, totalBlockLength);
			}
		}

		protected enum BlockType : byte
		{
			Undefined = 0,
			NominalLength = 1,
			SpecifiedLength = 2,
		}

        private readonly MessageSynchronizationReleaser _SynchronizationReleaser;
    }
}
