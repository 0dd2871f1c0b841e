/*
 * Grants exclusive access to one holder at a time. Lock blocks on a one-slot semaphore and returns
 * a releaser that frees the slot when disposed.
 */
using System;
using System.Threading;

namespace Torritix.Obviria.ServiceShell.Core.Channels
{
	internal sealed class MessageSynchronizationContext : IDisposable
	{
		public MessageSynchronizationContext()
		{
			_Semaphore = new Semaphore(1, 1);
		}

		~MessageSynchronizationContext()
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
				// Waits until the current holder disposes its releaser, so the semaphore is not
				// closed while a releaser still holds it.
				_Semaphore.WaitOne();
				_Semaphore.Dispose();
			}
		}

		public MessageSynchronizationReleaser Lock()
		{
			_Semaphore.WaitOne();
			return new MessageSynchronizationReleaser(_Semaphore);
		}

		private readonly Semaphore _Semaphore;

		private int _Disposed;
	}
}
