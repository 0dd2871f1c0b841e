// Stand-in for the maker's Torritix.Obviria.Interop library (not served by any registry): only
// the calls this project makes. Linux has no GetNamedPipeHandleState, so that call reports failure;
// a pipe here is a Unix socket, whose peer credentials give the client's process id.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Torritix.Obviria.Interop
{
	public static class Kernel
	{
		public static bool GetNamedPipeHandleState(IntPtr hNamedPipe, out uint lpState, out uint lpCurInstances,
			uint[] lpMaxCollectionCount, uint[] lpCollectDataTimeout, StringBuilder lpUserName, uint nMaxUserNameSize)
		{
			lpState = 0;
			lpCurInstances = 0;
			return false;
		}

		public static bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId)
		{
			int length = Marshal.SizeOf<PeerCredentials>();
			bool succeeded = getsockopt(pipe.ToInt32(), SOL_SOCKET, SO_PEERCRED, out PeerCredentials credentials, ref length) == 0;
			clientProcessId = succeeded ? (uint)credentials.ProcessId : 0;
			return succeeded;
		}

		private const int SOL_SOCKET = 1;
		private const int SO_PEERCRED = 17;

		[StructLayout(LayoutKind.Sequential)]
		private struct PeerCredentials
		{
			public int ProcessId;
			public uint UserId;
			public uint GroupId;
		}

		[DllImport("libc", SetLastError = true)]
		private static extern int getsockopt(int socket, int level, int optionName, out PeerCredentials value, ref int length);
	}
}
