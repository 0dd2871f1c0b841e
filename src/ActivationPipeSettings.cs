/*
 * Defines the command strings, the '|' argument separator and the reply strings used on the
 * activator pipe. BuildWakeCommand attaches an optional module name to a wake command.
 */
using System;

namespace Torritix.Obviria.ServiceShell.Core
{
	public static class ActivationPipeSettings
	{
		public const string PipeName = "Torritix.ServiceShell.Activator";
		public const string WakeCommand = "WAKE";
		public const string WakeGuiCommand = "WAKE_GUI";
		public const char CommandArgumentSeparator = '|';
		public const string ReadyResponse = "READY";
		public const string FailedResponse = "FAILED";

		public static bool UseGuiIntent { get; set; }

		public static string BuildWakeCommand(string wakeCommand, string moduleName)
		{
			if (string.IsNullOrWhiteSpace(moduleName))
				return(wakeCommand);

			// For example, WAKE with " Mod " gives "WAKE|Mod". A null or blank name returns the
			// bare command.
			return(wakeCommand + CommandArgumentSeparator + moduleName.Trim());
		}
	}
}
