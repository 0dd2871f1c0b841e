/*
 * Serves contracts in-process. Load scans one module, creates one instance per service class and
 * stores it in a static slot for each contract that class implements. Create then hands that
 * shared instance back together with a do-nothing disposable. Because the slots are static, they
 * are shared by every instance of this factory in the AppDomain.
 */
using System;

namespace Torritix.Obviria.ServiceShell.Core
{
	/// <summary>
	/// Factory for services in context of in-process.
	/// </summary>
	internal sealed class LocalServiceFactory : IServiceFactory
	{
		private static class InstanceContainer<T>
		{
			/// <summary>
			/// Each closed InstanceContainer&lt;T&gt; has its own field, which gives one slot per
			/// contract interface.
			/// </summary>
			private static T _Instance;

			public static void Initialize(T instance)
			{
				_Instance = instance;
			}

			public static T Get()
			{
				return(_Instance);
			}
		}

		private struct Disposable : IDisposable
		{
			public void Dispose() { }
		}

		// ---

		private bool _Loaded;

		public bool Load(string assemblyPathName)
		{
			if (_Loaded)
				throw new InvalidOperationException("Load was already called");
			// This flag is set before scanning, so even a failed Load blocks any later attempt.
			_Loaded = true;

			ModuleScanner scanner = new ModuleScanner();
			ModuleType moduleType = scanner.Scan(assemblyPathName);

			switch (moduleType)
			{
				case ModuleType.ContractService:
				case ModuleType.ContinualService:
				case ModuleType.MixedService:
				{
					Type instanceContainerType = typeof(InstanceContainer<>);

					foreach (ServiceInfo itemInfo in scanner.ServiceInfoList)
					{
						object itemInstance = Activator.CreateInstance(itemInfo.ClassType);
						foreach (ServiceContractInfo itemContractInfo in itemInfo.ContractInfoList)
						{
							Type itemContainerType = instanceContainerType.MakeGenericType(itemContractInfo.InterfaceType);
							// A class with several contracts shares one instance across them. A
							// later class with the same contract overwrites the earlier instance.
							itemContainerType.GetMethod("Initialize").Invoke(null, new object[] { itemInstance });
						}
					}
					return(true);
				}

				case ModuleType.Undefined:
				case ModuleType.Invalid:
					break;
				default:
					throw new ArgumentOutOfRangeException("moduleType");
			}
			return(false);
		}

		public IDisposable Create<T>(out T contract)
		{
			// Yields default(T), which is null for an interface, when no loaded service registered
			// T.
			contract = InstanceContainer<T>.Get();
			return(new Disposable());
		}
	}
}
