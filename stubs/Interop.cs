// Stand-in for the maker's Torritix.Obviria.Interop library (not served by any registry): only
// the call this project makes. Linux has no GetNamedPipeHandleState, so the call reports failure.
using System;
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
	}
}
