using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using Torritix.Obviria.Logger;

namespace Torritix.Obviria.ServiceShell.Core
{
	/// <summary>
	/// One service factory per module, made on first use: with deferred activation a
	/// <see cref="RemoteServiceFactory"/> for the module in the worker host, woken for it first;
	/// otherwise a <see cref="LocalServiceFactory"/> that runs the module in-process.
	/// </summary>
	internal static class ServiceFactoryPool
	{
		private static readonly ILog _Logger = LogManager.GetLogger(typeof(ServiceFactoryPool));
		private static readonly object _Sync = new object();
		private static readonly Dictionary<string, IServiceFactory> _Factories = new Dictionary<string, IServiceFactory>(StringComparer.OrdinalIgnoreCase);
		private static int _PoolGeneration;
		private static long _LastSeenInvalidationGeneration = FactoryInvalidationMonitor.GenerationNotInitialized;

		/// <summary>
		/// Advances whenever factories are dropped, so holders of a contract know to make a new one.
		/// </summary>
		public static int PoolGeneration => Volatile.Read(ref _PoolGeneration);

		/// <summary>
		/// The module's factory, made when there is none yet or its worker host no longer listens;
		/// null when it cannot be made.
		/// </summary>
		public static IServiceFactory Get(string moduleName)
		{
			bool workerHostStopped = false;
			lock (_Sync)
			{
				if (_Factories.TryGetValue(moduleName, out IServiceFactory factory))
				{
					if (!(factory is RemoteServiceFactory) || WorkerHostActivation.IsModuleContainerEndpointListening())
						return(factory);
					// The worker host has stopped since the factory was made: the factory is made
					// again below, which wakes the worker host.
					_Factories.Remove(moduleName);
					Interlocked.Increment(ref _PoolGeneration);
					workerHostStopped = true;
				}
			}
			if (workerHostStopped)
			{
				_Logger.Info($"ServiceFactoryPool: factory of '{moduleName}' dropped, its worker host is not listening.");
				WorkerHostActivation.ClearBaselineWorkerPipeReady();
			}

			IServiceFactory created = Create(moduleName);
			if (created == null)
				return(null);

			lock (_Sync)
			{
				if (_Factories.TryGetValue(moduleName, out IServiceFactory factory))
					return(factory);
				_Factories.Add(moduleName, created);
				return(created);
			}
		}

		/// <summary>
		/// A channel that died, as opposed to a fault that the service answered with.
		/// </summary>
		public static bool IsStaleConnectionException(Exception exception)
		{
			return((exception is CommunicationException && !(exception is FaultException)) || exception is ObjectDisposedException);
		}

		public static void InvalidateOnCommunicationFailure(string moduleName, Exception exception)
		{
			lock (_Sync)
			{
				if (_Factories.Remove(moduleName))
					Interlocked.Increment(ref _PoolGeneration);
			}
			_Logger.Info($"ServiceFactoryPool: factory of '{moduleName}' dropped after a communication failure [{exception?.GetType().Name}: {exception?.Message}].");
		}

		/// <summary>
		/// Drops every factory when the persisted invalidation generation has advanced, for example
		/// after the worker host was replaced.
		/// </summary>
		public static void ApplyLazyFactoryInvalidationIfNeeded()
		{
			lock (_Sync)
			{
				FactoryInvalidationMonitor.ApplyLazyPoolInvalidationIfNeeded(ref _LastSeenInvalidationGeneration, () =>
				{
					// An empty pool drops nothing, so its generation stays.
					if (_Factories.Count == 0)
						return;
					_Factories.Clear();
					Interlocked.Increment(ref _PoolGeneration);
				});
			}
		}

		private static IServiceFactory Create(string moduleName)
		{
			if (DeferredActivationPolicy.UsesDeferredActivation)
			{
				if (!WorkerHostActivation.TryBaselineWakeForModule(moduleName))
					return(null);
				// The wake may have started a new worker: its generation is taken in before a factory
				// for it is made, so that the factory is not dropped for it later.
				ApplyLazyFactoryInvalidationIfNeeded();

				ServiceFactoryDescriptor descriptor = ModuleContainerClient.RequestDescriptorOnce(moduleName);
				return(descriptor != null ? new RemoteServiceFactory(moduleName, descriptor) : null);
			}

			var localServiceFactory = new LocalServiceFactory();
			return(localServiceFactory.Load(ServiceLocation.FromName(moduleName).PathName) ? localServiceFactory : null);
		}
	}
}
