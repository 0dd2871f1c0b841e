using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using SampleModule;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.ServiceShell.Core.Channels.ValidatedNamedPipe;
using Torritix.Obviria.ServiceShell.StandIn;
using Xunit;

namespace Torritix.Obviria.ServiceShell.Core.Tests
{
	/// <summary>
	/// Deferred activation (no client ProductVersion) with the activator and worker host stand-ins
	/// in this process.
	/// </summary>
	public sealed class WorkerHostTests : IDisposable
	{
		/// <summary>
		/// This name is used to look up the invoker and is also sent in the wake command, where the
		/// pipe test expects it literally as "WAKE|SampleModule".
		/// </summary>
		private const string Module = "SampleModule";
		private readonly IDisposable _CommandUpdateVersion = PolicyTests.ProductVersion(null);
		/// <summary>
		/// The second override takes an explicit registry path, so both version sources read as
		/// absent while the test runs.
		/// </summary>
		private readonly IDisposable _UpdateVersion = PolicyTests.ProductVersion(null, @"SOFTWARE\Torritix\UpdateService\Clients\Update\Preferences\Settings");
		private readonly WorkerHostStandIn _WorkerHost = new WorkerHostStandIn(Path.GetDirectoryName(ModuleTests.SampleModulePath));

		public WorkerHostTests()
		{
			// Without this, a module the cache trusts from an earlier test would skip the wake, as
			// the activator test further down shows.
			WorkerHostActivation.ClearBaselineWorkerPipeReady();
			ServiceFactoryPool.InvalidateOnCommunicationFailure(Module, null);
		}

		public void Dispose()
		{
			// The host is disposed first and the version overrides after it, in reverse order of
			// declaration.
			_WorkerHost.Dispose();
			_UpdateVersion.Dispose();
			_CommandUpdateVersion.Dispose();
		}

		[Fact]
		public void AnInvokerWakesTheWorkerHostAndReusesItsContract()
		{
			using (new ActivatorStandIn(_WorkerHost))
			using (var invoker = new ResilientServiceInvoker<ICalculatorService>(Module))
			{
				ICalculatorService first = null, second = null;
				// The first call finds no running host, so it has to wake one; 10 / 2 gives 5.
				Assert.Equal(5, invoker.Invoke(calculator => (first = calculator).Divide(10, 2)));
				Assert.True(_WorkerHost.IsRunning);
				Assert.Equal(3, invoker.Invoke(calculator => (second = calculator).Divide(9, 3)));
				Assert.Same(first, second);
				// The contract is not the in-process CalculatorService, so the call went to the
				// worker host.
				Assert.IsNotType<CalculatorService>(first);

				// A fault that the module answers with is no dead connection: the contract stays.
				Assert.ThrowsAny<System.ServiceModel.FaultException>(() => invoker.Invoke(calculator => calculator.Divide(1, 0)));
				// Reassigning second shows that the invoker kept the contract after the fault.
				invoker.Invoke(calculator => (second = calculator).Divide(1, 1));
				Assert.Same(first, second);
			}
		}

		[Fact]
		public void CallsAtOnceOnANewInvokerEachGetTheirOwnResult()
		{
			using (new ActivatorStandIn(_WorkerHost))
			using (var invoker = new ResilientServiceInvoker<ICalculatorService>(Module))
			{
				var results = new int[16];
				// Runs sixteen calls, at most four at a time. Call i divides i*3 by 3, so for i =
				// 5 it gets 15 / 3 = 5, and each slot must hold its own index.
				Parallel.For(0, results.Length, new ParallelOptions { MaxDegreeOfParallelism = 4 },
					i => results[i] = invoker.Invoke(calculator => calculator.Divide(i * 3, 3)));
				for (int i = 0; i < results.Length; i++)
					Assert.Equal(i, results[i]);
			}
		}

		[Fact]
		public void AfterTheWorkerHostStopsTheNextCallWakesItAgainAndSucceeds()
		{
			using (new ActivatorStandIn(_WorkerHost))
			using (var invoker = new ResilientServiceInvoker<ICalculatorService>(Module))
			{
				Assert.Equal(5, invoker.Invoke(calculator => calculator.Divide(10, 2)));
				// Stopping the host breaks the cached connection, so the next Invoke has to wake
				// the host again before 8 / 2 can return 4.
				_WorkerHost.Stop();
				Assert.Equal(4, invoker.Invoke(calculator => calculator.Divide(8, 2)));
				Assert.True(_WorkerHost.IsRunning);
			}
		}

		[Fact]
		public void AfterTheWorkerHostStopsANewInvokerWakesItAgainAndSucceeds()
		{
			using (new ActivatorStandIn(_WorkerHost))
			{
				using (var invoker = new ResilientServiceInvoker<ICalculatorService>(Module))
					Assert.Equal(5, invoker.Invoke(calculator => calculator.Divide(10, 2)));
				_WorkerHost.Stop();
				using (var invoker = new ResilientServiceInvoker<ICalculatorService>(Module))
					Assert.Equal(4, invoker.Invoke(calculator => calculator.Divide(8, 2)));
				Assert.True(_WorkerHost.IsRunning);
			}
		}

		[Fact]
		public void AnAdvancedPersistedGenerationDropsTheCachedContract()
		{
			using (new ActivatorStandIn(_WorkerHost))
			using (var invoker = new ResilientServiceInvoker<ICalculatorService>(Module))
			{
				ICalculatorService first = null, second = null;
				invoker.Invoke(calculator => (first = calculator).Divide(4, 2));
				ServiceStateMonitor stateMonitor = StateMonitorFactory.GetInstance();
				// Raising the shared generation by one is enough to make the invoker build a new
				// contract on its next call.
				stateMonitor.FactoryInvalidationGeneration = stateMonitor.FactoryInvalidationGeneration + 1;
				Assert.Equal(2, invoker.Invoke(calculator => (second = calculator).Divide(4, 2)));
				Assert.NotSame(first, second);
			}
		}

		[Fact]
		public void WithALegacyClientTheCallRunsInProcess()
		{
			using (PolicyTests.ProductVersion("5.7.0"))
			using (var invoker = new ResilientServiceInvoker<ICalculatorService>(Module))
			{
				// Drops the module's pooled factory after the override is in place.
				ServiceFactoryPool.InvalidateOnCommunicationFailure(Module, null);
				ICalculatorService contract = null;
				Assert.Equal(6, invoker.Invoke(calculator => (contract = calculator).Divide(12, 2)));
				Assert.IsType<CalculatorService>(contract);
				Assert.False(_WorkerHost.IsRunning);
			}
		}

		[Fact]
		public void TheActivatorRefusesAnUnknownModuleAndWakesForAKnownOne()
		{
			using (new ActivatorStandIn(_WorkerHost))
			{
				Assert.False(WorkerHostActivation.TryActivate(ActivationPipeSettings.WakeCommand, "NoSuchModule"));
				Assert.True(WorkerHostActivation.TryBaselineWakeForModule(Module));
				Assert.True(WorkerHostActivation.TryVerifyModuleRegistered(Module));
				Assert.False(WorkerHostActivation.TryVerifyModuleRegistered("NoSuchModule"));

				// The ready cache trusts the module until it is cleared.
				_WorkerHost.Stop();
				Assert.True(WorkerHostActivation.TryBaselineWakeForModule(Module));
				// The cached ready answer made the wake succeed without starting the host.
				Assert.False(_WorkerHost.IsRunning);
				// Setting the flag first shows that clearing the ready cache also resets pipe
				// security initialization.
				ValidatedNamedPipeSecurity.Initialized = true;
				WorkerHostActivation.ClearBaselineWorkerPipeReady();
				Assert.False(ValidatedNamedPipeSecurity.Initialized);
				Assert.True(WorkerHostActivation.TryBaselineWakeForModule(Module));
				Assert.True(_WorkerHost.IsRunning);
			}
		}

		[Fact]
		public void AnActivatorThatDoesNotKnowModulesIsAskedAgainWithoutOne()
		{
			var commands = new List<string>();
			// One server instance in byte mode stands in for an older activator that only
			// understands a bare wake command.
			using (var pipe = new NamedPipeServerStream(ActivationPipeSettings.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte))
			{
				Task legacyActivator = Task.Run(() =>
				{
					pipe.WaitForConnection();
					var reader = new StreamReader(pipe);
					var writer = new StreamWriter(pipe) { AutoFlush = true };
					string command;
					while ((command = reader.ReadLine()) != null)
					{
						commands.Add(command);
						// Only the exact wake command gets READY. "WAKE|SampleModule" gets UNKNOWN
						// COMMAND, which makes TryActivate retry without the module name.
						writer.WriteLine(command == ActivationPipeSettings.WakeCommand ? "READY" : "UNKNOWN COMMAND");
					}
				});
				Assert.True(WorkerHostActivation.TryActivate(ActivationPipeSettings.WakeCommand, Module));
				// The read loop ends when the client closes its end. The ten-second bound keeps
				// the test from hanging.
				Assert.True(legacyActivator.Wait(TimeSpan.FromSeconds(10)));
			}
			Assert.Equal(new[] { "WAKE|SampleModule", "WAKE" }, commands);
		}

		[Fact]
		public void WithoutAnActivatorTheWakeFails()
		{
			// No pipe server is listening, so the activation attempt fails.
			Assert.False(WorkerHostActivation.TryActivate(ActivationPipeSettings.WakeCommand, null));
		}

		[Fact]
		public void TheSessionLockIsReentrantAndReleasedByTheLastExit()
		{
			// Probes from another thread because a mutex is owned per thread, and a wait on the
			// owning thread would succeed anyway. A failed zero-timeout wait means someone else
			// holds the mutex. A successful one is released at once.
			Func<bool> heldElsewhere = () => Task.Run(() =>
			{
				using (Mutex mutex = Mutex.OpenExisting("Global\\Torritix.Obviria.BaselineWorkerWake"))
				{
					if (!mutex.WaitOne(0))
						return(true);
					mutex.ReleaseMutex();
					return(false);
				}
			}).Result;

			Assert.True(WorkerHostActivation.EnterBaselineCrossProcessSession());
			Assert.True(WorkerHostActivation.EnterBaselineCrossProcessSession());
			// After two entries and one exit, the session still holds the mutex.
			WorkerHostActivation.ExitBaselineCrossProcessSession();
			Assert.True(heldElsewhere());
			WorkerHostActivation.ExitBaselineCrossProcessSession();
			// The last exit releases the mutex, so the probe can take it.
			Assert.False(heldElsewhere());
		}

		[Fact]
		public void TheModuleContainerClientFindsARegisteredModuleByNameAndByGuid()
		{
			// The host is started directly, without an activator.
			_WorkerHost.Start();
			var client = new ModuleContainerClient();
			using (client)
			{
				ServiceFactoryDescriptor byName = client.Request(Module);
				Assert.Contains(typeof(ICalculatorService).FullName, byName.TypeToEndpointMap.Keys);
				// A lookup by GUID must return the same token as the lookup by name.
				Assert.Equal(byName.Token, client.Request(new Guid("5b0c7f4e-2d41-4c8a-9a3e-6f1d2b7c8e90")).Token);
				Assert.Null(client.Request("NoSuchModule"));
			}
			// Disposing the client closes its channel factory too.
			Assert.Equal(System.ServiceModel.CommunicationState.Closed, client.ChannelFactory.State);
			// A blank module name yields no descriptor.
			Assert.Null(ModuleContainerClient.RequestDescriptorOnce(" "));
			Assert.NotNull(ModuleContainerClient.RequestDescriptorOnce(Module));
		}
	}
}
