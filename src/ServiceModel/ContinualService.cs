namespace Torritix.Obviria.ServiceShell.ServiceModel
{
	public static class ContinualService
	{
		/// <summary>
		/// Marks a class of a module as a continually called service (see ModuleScanner).
		/// </summary>
		public interface IContinual
		{
		}
	}
}
