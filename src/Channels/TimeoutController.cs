/*
 * Makes the base class's TimeoutAction callable from outside by hiding it with a public method
 * that forwards the action unchanged.
 */
using System;

namespace Torritix.Obviria.ServiceShell.Core.Channels
{
	internal sealed class TimeoutController : TimeoutControllerBase
	{
		public TimeoutController(int timeoutMilliseconds) : base(timeoutMilliseconds) {}

		public TimeoutController(TimeSpan timeout) : base(timeout) {}

		public new TimeoutControllerBase TimeoutAction(Action action)
		{
			return base.TimeoutAction(action);
		}
	}
}
