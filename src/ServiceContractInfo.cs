/*
 * Pairs a contract interface with its BindingBehavior. Only code in this assembly, such as
 * ModuleScanner, can construct one.
 */
using System;
using System.ServiceModel;
using Torritix.Obviria.ServiceShell.ServiceModel;

namespace Torritix.Obviria.ServiceShell.Core
{
	public sealed class ServiceContractInfo
	{
		public Type InterfaceType { get; }
		public BindingBehavior BindingBehavior { get; }

		internal ServiceContractInfo(Type interfaceType, BindingBehavior bindingBehavior)
		{
			InterfaceType = interfaceType;
			BindingBehavior = bindingBehavior;
		}
	}
}
