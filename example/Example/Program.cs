/*
 * Parses a dividend and divisor from the command line, calls Divide on the SampleModule's
 * ICalculatorService through a ResilientServiceInvoker, and prints the quotient. It returns 0 on
 * success, 1 when the call throws and 2 on bad arguments.
 */
using System;
using System.IO;
using SampleModule;
using Torritix.Obviria.ServiceShell.Core;
using Torritix.Obviria.ServiceShell.Core.Configuration;
using Torritix.Obviria.ServiceShell.StandIn;

namespace Example
{
	/// <summary>
	/// Divides two numbers through the sample module, as a caller of the library does:
	/// Example &lt;dividend&gt; &lt;divisor&gt;.
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			// Both arguments must be present and parse as int. For example, "7 x" fails the second
			// parse and ends with exit code 2.
			if (args.Length != 2 || !int.TryParse(args[0], out int dividend) || !int.TryParse(args[1], out int divisor))
			{
				Console.Error.WriteLine("usage: Example <dividend> <divisor>");
				return(2);
			}

			string moduleFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ClientCfg.ServicePath);
			// The usings are disposed in reverse order, so the invoker goes first, then the
			// activator, then the worker host it was given.
			using (var workerHost = new WorkerHostStandIn(moduleFolder))
			using (new ActivatorStandIn(workerHost))
			using (var invoker = new ResilientServiceInvoker<ICalculatorService>("SampleModule"))
			{
				try
				{
					int quotient = invoker.Invoke(calculator => calculator.Divide(dividend, divisor));
					Console.WriteLine($"{dividend} / {divisor} = {quotient}");
					return(0);
				}
				catch (Exception exception)
				{
					Console.Error.WriteLine($"error: {exception.Message}");
					return(1);
				}
			}
		}
	}
}
