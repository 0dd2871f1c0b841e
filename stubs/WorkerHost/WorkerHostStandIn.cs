// Stand-in for the worker host (ServiceShell.ServiceHost.exe), which is not here. It runs in the
// caller's process, since under Mono a named mutex is seen only by the process that made it, and is
// built on the library's public classes: it scans the module assemblies of a folder with
// ModuleScanner, hosts each contract with ServiceHost on a BindingEndpointFactory endpoint, hosts
// IModuleContainer at "ModuleContainer", and advances the persisted factory-invalidation generation
// each time it starts, as a new worker does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.ServiceShell.Core;

namespace Torritix.Obviria.ServiceShell.StandIn
{
	public sealed class WorkerHostStandIn : IDisposable
	{
		private readonly string _ModuleFolder;
		private readonly object _Sync = new object();
		private readonly List<ServiceHost> _Hosts = new List<ServiceHost>();
		private ModuleContainer _ModuleContainer;

		public WorkerHostStandIn(string moduleFolder)
		{
			_ModuleFolder = moduleFolder;
		}

		public bool IsRunning
		{
			get { lock (_Sync) return(_ModuleContainer != null); }
		}

		public bool HasModule(string moduleName)
		{
			lock (_Sync)
				return(_ModuleContainer?.Request(moduleName) != null);
		}

		public void Start()
		{
			lock (_Sync)
			{
				if (_ModuleContainer != null)
					return;

				var modules = new List<Module>();
				foreach (string modulePathName in Directory.GetFiles(_ModuleFolder, "*.dll"))
				{
					var scanner = new ModuleScanner();
					if (scanner.Scan(modulePathName) == ModuleType.Invalid)
						continue;

					var module = new Module(Path.GetFileNameWithoutExtension(modulePathName), scanner.ModuleGuid);
					foreach (ServiceInfo serviceInfo in scanner.ServiceInfoList)
					{
						var host = new ServiceHost(serviceInfo.ClassType);
						foreach (ServiceContractInfo contractInfo in serviceInfo.ContractInfoList)
						{
							BindingEndpoint endpoint = BindingEndpointFactory.Create(module.Name + "/" + contractInfo.InterfaceType.FullName, contractInfo.BindingBehavior);
							host.AddServiceEndpoint(contractInfo.InterfaceType, endpoint.Binding, endpoint.EndpointAddress);
							module.Descriptor.TypeToEndpointMap[contractInfo.InterfaceType.FullName] = endpoint.EndpointAddress.AbsoluteUri;
						}
						Open(host);
					}
					modules.Add(module);
				}

				var moduleContainer = new ModuleContainer(modules);
				var containerHost = new ServiceHost(moduleContainer);
				BindingEndpoint containerEndpoint = BindingEndpointFactory.Create("ModuleContainer", null);
				containerHost.AddServiceEndpoint(typeof(IModuleContainer), containerEndpoint.Binding, containerEndpoint.EndpointAddress);
				Open(containerHost);
				_ModuleContainer = moduleContainer;

				ServiceStateMonitor stateMonitor = StateMonitorFactory.GetInstance();
				stateMonitor.FactoryInvalidationGeneration = stateMonitor.FactoryInvalidationGeneration + 1;
			}
		}

		public void Stop()
		{
			lock (_Sync)
			{
				foreach (ServiceHost host in _Hosts)
				{
					try
					{
						host.Close();
					}
					catch
					{
						host.Abort();
					}
				}
				_Hosts.Clear();
				_ModuleContainer = null;
			}
		}

		public void Dispose()
		{
			Stop();
		}

		/// <summary>
		/// A service's faults reach the caller with their own message.
		/// </summary>
		private void Open(ServiceHost host)
		{
			var debugBehavior = host.Description.Behaviors.Find<ServiceDebugBehavior>();
			if (debugBehavior == null)
				host.Description.Behaviors.Add(debugBehavior = new ServiceDebugBehavior());
			debugBehavior.IncludeExceptionDetailInFaults = true;
			_Hosts.Add(host);
			host.Open();
		}

		private sealed class Module
		{
			public string Name { get; }
			public Guid Guid { get; }
			public ServiceFactoryDescriptor Descriptor { get; } = ServiceFactoryDescriptor.Create();

			public Module(string name, Guid guid)
			{
				Name = name;
				Guid = guid;
			}
		}

		[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
		private sealed class ModuleContainer : IModuleContainer
		{
			private readonly List<Module> _Modules;

			public ModuleContainer(List<Module> modules)
			{
				_Modules = modules;
			}

			public ServiceFactoryDescriptor Request(Guid moduleGuid)
			{
				return(_Modules.FirstOrDefault(module => module.Guid == moduleGuid)?.Descriptor);
			}

			public ServiceFactoryDescriptor Request(string moduleName)
			{
				return(_Modules.FirstOrDefault(module => string.Equals(module.Name, moduleName, StringComparison.OrdinalIgnoreCase))?.Descriptor);
			}
		}
	}
}
