using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;

namespace Torritix.Obviria.ServiceShell.ServiceModel
{
	/// <summary>
	/// How a service contract is bound: a contract with an operation that takes or returns a
	/// <see cref="Stream"/> is streamed, any other is buffered.
	/// </summary>
	public sealed class BindingBehavior
	{
		public TransferMode TransferMode { get; }

		private BindingBehavior(TransferMode transferMode)
		{
			TransferMode = transferMode;
		}

		/// <summary>
		/// Succeeds only for an interface marked with <see cref="ServiceContractAttribute"/>.
		/// </summary>
		public static bool TryCreate(Type contractType, out BindingBehavior bindingBehavior)
		{
			bindingBehavior = null;
			if (!contractType.IsInterface || contractType.GetCustomAttribute<ServiceContractAttribute>() == null)
				return(false);

			bool streamed = contractType.GetMethods()
				.Where(method => method.GetCustomAttribute<OperationContractAttribute>() != null)
				.Any(method => method.ReturnType == typeof(Stream) || method.GetParameters().Any(parameter => parameter.ParameterType == typeof(Stream)));
			bindingBehavior = new BindingBehavior(streamed ? TransferMode.Streamed : TransferMode.Buffered);
			return(true);
		}
	}
}
