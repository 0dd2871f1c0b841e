namespace Torritix.Obviria.ServiceShell.ServiceModel
{
	/// <summary>
	/// Marks a client of the worker host's module registry (ModuleContainerClient).
	/// </summary>
	public interface IModuleManager
	{
	}
}
