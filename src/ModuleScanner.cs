using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.InteropServices;
using Torritix.Obviria.ServiceShell.ServiceModel;

namespace Torritix.Obviria.ServiceShell.Core
{
	/// <summary>
	/// Scans <see cref="BindingBehavior">service contracts</see> and <see cref="ContinualService.IContinual">continually called services</see>.
	/// </summary>
	public sealed class ModuleScanner : MarshalByRefObject
	{
		/// <summary>
		/// Filled only by Scan and emptied only by Reset, so a second Scan without Reset would add
		/// to the previous results.
		/// </summary>
		private readonly List<ServiceInfo> _ServiceInfoList = new List<ServiceInfo>();
		private readonly List<Type> _ContinualServiceList = new List<Type>();
		/// <summary>
		/// Set at the start of Scan even when the scan fails, so every Scan call must be followed
		/// by Reset before the next one.
		/// </summary>
		private bool _Scanned;

		/// <summary>
		/// Module path name.
		/// </summary>
		public string ModulePathName { get; private set; }
		/// <summary>
		/// Module guid.
		/// </summary>
		public Guid ModuleGuid { get; private set; }

		/// <summary>
		/// Collection of services.
		/// </summary>
		/// <remarks>
		/// Note: If module type is <see cref="ModuleType.MixedService"/> then list contains only services with at least one service contract.
		/// </remarks>
		public ReadOnlyCollection<ServiceInfo> ServiceInfoList { get { return _ServiceInfoList.AsReadOnly(); } }
		/// <summary>
		/// Collection of continually called services.
		/// </summary>
		public ReadOnlyCollection<Type> ContinualServiceList { get { return _ContinualServiceList.AsReadOnly(); } }

		/// <summary>
		/// Returning null keeps the remoting lease from expiring, so a scanner used across an
		/// application domain boundary stays alive.
		/// </summary>
		public override object InitializeLifetimeService() { return null; } // never expires

		/// <summary>
		/// Scan assembly.
		/// </summary>
		/// <param name="modulePathName">Module path name</param>
		public ModuleType Scan(string modulePathName)
		{
			if (modulePathName == null)
				throw new ArgumentNullException("modulePathName");
			if (modulePathName == String.Empty)
				throw new ArgumentException("Module path name must not be empty", "modulePathName");

			// Guards the lists from mixing results of two modules.
			if (_Scanned)
				throw new InvalidOperationException("Reset must be called before next Scan");

			_Scanned = true;
			try
			{
				ModulePathName = modulePathName;

				// LoadFrom loads into the load-from context of the current domain, and the
				// assembly cannot be unloaded without unloading that domain.
				Assembly asm = Assembly.LoadFrom(modulePathName);
				GuidAttribute attr = asm.GetCustomAttribute<GuidAttribute>();
				// An assembly without a GuidAttribute is reported as Invalid even if it holds
				// services.
				if (attr != null)
				{
					// Guid.Parse throws on a malformed value, and the catch below turns that into
					// Invalid.
					ModuleGuid = Guid.Parse(attr.Value);

					// Only top-level concrete classes are considered, so nested, abstract and
					// interface types are skipped.
					foreach (Type type in asm.GetTypes().Where((item) => item.DeclaringType == null && item.IsClass && !item.IsAbstract))
					{
						// service contract
						Type[] itemInterfaces = type.GetInterfaces();
						List<ServiceContractInfo> contractBindings = new List<ServiceContractInfo>();
						foreach (Type itemInterface in itemInterfaces)
						{
							BindingBehavior bindingBehavior;
							// Interfaces for which no binding behavior can be created are ignored,
							// and a class with none of them is not listed as a service.
							if (BindingBehavior.TryCreate(itemInterface, out bindingBehavior))
								contractBindings.Add(new ServiceContractInfo(itemInterface, bindingBehavior));
						}
						if (contractBindings.Count > 0)
							_ServiceInfoList.Add(new ServiceInfo(type, contractBindings.AsReadOnly()));

						// continual service
						if (itemInterfaces.Any((item) => item == typeof(ContinualService.IContinual)))
							_ContinualServiceList.Add(type);
					}

					// A module with both kinds is Mixed, and one with only continual services is
					// ContinualService.
					if (_ContinualServiceList.Count > 0)
						return(_ServiceInfoList.Count > 0 ? ModuleType.MixedService : ModuleType.ContinualService);

					if (_ServiceInfoList.Count > 0)
						return(ModuleType.ContractService);
				}

				return(ModuleType.Invalid);
			}
			catch (Exception) { }

			// Any failure while loading or scanning, including a type load error from GetTypes,
			// yields Invalid; entries added before the failure stay in the lists until Reset.
			return(ModuleType.Invalid);
		}

		/// <summary>
		/// Reset data which was acquired from Scan.
		/// </summary>
		public void Reset()
		{
			_Scanned = false;
			_ServiceInfoList.Clear();
			_ContinualServiceList.Clear();
			ModulePathName = null;
			ModuleGuid = Guid.Empty;
		}
	}
}
