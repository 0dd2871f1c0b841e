/*
 * Defines a service contract with one operation that divides two integers, its implementation, and
 * an empty Heartbeat type marked as ContinualService.IContinual.
 */
using System.Runtime.InteropServices;
using System.ServiceModel;
using Torritix.Obviria.ServiceShell.ServiceModel;

[assembly: Guid("5b0c7f4e-2d41-4c8a-9a3e-6f1d2b7c8e90")]

namespace SampleModule
{
	[ServiceContract]
	public interface ICalculatorService
	{
		[OperationContract]
		int Divide(int dividend, int divisor);
	}

	public sealed class CalculatorService : ICalculatorService
	{
		public int Divide(int dividend, int divisor)
		{
			// A zero divisor is answered with a FaultException, so the caller gets a service fault
			// instead of a DivideByZeroException.
			if (divisor == 0)
				throw new FaultException("The divisor must not be zero");
			return dividend / divisor;
		}
	}

	public sealed class Heartbeat : ContinualService.IContinual
	{
	}
}
