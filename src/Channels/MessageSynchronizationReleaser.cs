/*
 * Releases the semaphore slot taken by MessageSynchronizationContext.Lock when disposed. The
 * Interlocked flag makes repeated Dispose calls release the slot only once.
 */
using System;
using System.Threading;

namespace Torritix.Obviria.ServiceShell.Core.Channels
{
	internal sealed class MessageSynchronizationReleaser : IDisposable
	{
		public MessageSynchronizationReleaser(Semaphore semaphore)
		{
			_Semaphore = semaphore;
		}

		~MessageSynchronizationReleaser()
		{
			Dispose(false);
			GC.SuppressFinalize(this);
		}

		public void Dispose()
		{
			Dispose(true);
		}

		private void Dispose(bool disposing)
		{
			if (disposing && Interlocked.Exchange(ref _Disposed, 1) == 0)
			{
				_Semaphore.Release();
			}
		}

		private readonly Semaphore _Semaphore;

		private int _Disposed;
	}
}
