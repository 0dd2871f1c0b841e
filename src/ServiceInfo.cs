/*
 * Holds a concrete service class and its read-only list of contracts with bindings. The scanner
 * adds one only when that list is non-empty.
 */
using System;
using System.Collections.ObjectModel;

namespace Torritix.Obviria.ServiceShell.Core
{
	public sealed class ServiceInfo
	{
		public Type ClassType { get; }
		public ReadOnlyCollection<ServiceContractInfo> ContractInfoList { get; }

		internal ServiceInfo(Type classType, ReadOnlyCollection<ServiceContractInfo> contractInfoList)
		{
			ClassType = classType;
			ContractInfoList = contractInfoList;
		}
	}
}
