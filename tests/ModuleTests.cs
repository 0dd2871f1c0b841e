/*
 * Checks ModuleScanner on the sample module and on two assemblies that are not modules,
 * BindingBehavior's choice of transfer mode, and LocalServiceFactory loading the sample module and
 * calling it. The scanner and the factory each take one load: the scanner needs Reset before
 * another Scan, and the factory refuses a second Load.
 */
using System;
using System.IO;
using System.Linq;
using SampleModule;
using Torritix.Obviria.ServiceShell.ServiceModel;
using Xunit;

namespace Torritix.Obviria.ServiceShell.Core.Tests
{
	public class ModuleTests
	{
		internal static string SampleModulePath => ServiceLocation.FromName("SampleModule").PathName;

		[Fact]
		public void ScannerClassifiesTheSampleModuleAndListsItsServices()
		{
			var scanner = new ModuleScanner();

			Assert.Equal(ModuleType.MixedService, scanner.Scan(SampleModulePath));
			Assert.Equal(new Guid("5b0c7f4e-2d41-4c8a-9a3e-6f1d2b7c8e90"), scanner.ModuleGuid);
			ServiceInfo service = Assert.Single(scanner.ServiceInfoList);
			Assert.Equal(typeof(CalculatorService), service.ClassType);
			ServiceContractInfo contract = Assert.Single(service.ContractInfoList);
			Assert.Equal(typeof(ICalculatorService), contract.InterfaceType);
			// Buffered, because no operation of ICalculatorService takes or returns a Stream.
			Assert.Equal(System.ServiceModel.TransferMode.Buffered, contract.BindingBehavior.TransferMode);
			Assert.Equal(typeof(Heartbeat), Assert.Single(scanner.ContinualServiceList));

			// A second scan needs a reset first.
			Assert.Throws<InvalidOperationException>(() => scanner.Scan(SampleModulePath));
			scanner.Reset();
			Assert.Empty(scanner.ServiceInfoList);
		}

		[Fact]
		public void ScannerReportsInvalidForAnAssemblyWithoutGuidOrAPathThatDoesNotLoad()
		{
			var scanner = new ModuleScanner();
			Assert.Equal(ModuleType.Invalid, scanner.Scan(typeof(Torritix.Obviria.Logger.ILog).Assembly.Location));
			scanner.Reset();
			// A file that does not exist also gives Invalid instead of an exception.
			Assert.Equal(ModuleType.Invalid, scanner.Scan(Path.Combine(Path.GetTempPath(), "NoSuchModule.dll")));
		}

		[Fact]
		public void BindingBehaviorIsStreamedForAStreamContractAndRefusesAPlainInterface()
		{
			Assert.True(BindingBehavior.TryCreate(typeof(IStreamContract), out BindingBehavior behavior));
			Assert.Equal(System.ServiceModel.TransferMode.Streamed, behavior.TransferMode);
			// IDisposable has no ServiceContractAttribute, so TryCreate fails and resets the
			// reused out variable to null.
			Assert.False(BindingBehavior.TryCreate(typeof(IDisposable), out behavior));
			Assert.Null(behavior);
		}

		[Fact]
		public void LocalServiceFactoryLoadsTheModuleByNameAndCallsItsContract()
		{
			var factory = new LocalServiceFactory();
			Assert.True(factory.Load(ServiceLocation.FromName("SampleModule.dll").PathName));

			// 21 / 3 goes through the loaded module's calculator and must come back as 7.
			using (factory.Create(out ICalculatorService calculator))
				Assert.Equal(7, calculator.Divide(21, 3));
			Assert.Throws<InvalidOperationException>(() => factory.Load(SampleModulePath));
		}

		/// <summary>
		/// Returning a Stream makes this contract Streamed; TransportTests reuses it to check the
		/// streamed size limits.
		/// </summary>
		[System.ServiceModel.ServiceContract]
		public interface IStreamContract
		{
			[System.ServiceModel.OperationContract]
			Stream Download(string name);
		}
	}
}
