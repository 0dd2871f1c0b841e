/*
 * Decides from a product version whether the deferred worker-host or the legacy in-process host
 * applies, and logs that decision once for the client and once for the service. The client version
 * comes from the ProductVersion value under two settings registry paths, tried in order, and falls
 * back to 1.0.0. Unparsable text also ends up at the default. The default version counts as
 * deferred, and so does any version at or above 5.7.1. The bootstrap flag lives in a process
 * environment variable rather than in a field.
 */
using System;
using System.Security.Principal;
using Torritix.Obviria.Logger;
using Torritix.Obviria.FrameworkCore.Storage;
using Torritix.Obviria.ServiceShell.Core.Configuration;

namespace Torritix.Obviria.ServiceShell.Core
{
	public static class DeferredActivationPolicy
	{
		private const string ProductVersionValueName = "ProductVersion";
		/// <summary>
		/// Holds 0 until the first LogClientArchitectureOnce call swaps in 1. The service
		/// counterpart below works the same way.
		/// </summary>
		private static int _ClientArchitectureLogged;
		private static int _ServiceArchitectureLogged;

		/// <summary>
		/// Environment variable that marks a bootstrap launch of the worker.
		/// </summary>
		private const string BootstrapEnvVar = "TORRITIX_WORKER_BOOTSTRAP";

		public const string DeferredArchitectureName = "deferred worker-host";
		public const string LegacyArchitectureName = "legacy in-process WCF host";

		/// <summary>
		/// True when the bootstrap environment variable is set to "1".
		/// </summary>
		public static bool IsBootstrapWorkerStart
		{
			get { return(Environment.GetEnvironmentVariable(BootstrapEnvVar) == "1"); }
			// Setting false passes null, which removes the variable, so the getter then reads null
			// and returns false.
			set { Environment.SetEnvironmentVariable(BootstrapEnvVar, value ? "1" : null); }
		}

		public static bool IsDeferredActivation(Version productVersion)
		{
			// A null version means legacy; the string overload never passes null here.
			if (productVersion == null)
				return(false);

			// default product version is treated as deferred
			if (IsDefaultProductVersion(productVersion))
				return(true);

			// For example, 5.7.0 is legacy, while 5.7.1 and 6.0 are deferred. 1.0.5 fails the
			// default check because its Build is 5, and it is below 5.7.1, so it is legacy.
			return(productVersion >= MinimumProductVersion);
		}

		/// <summary>Detect the default product version.</summary>
		private static bool IsDefaultProductVersion(Version productVersion)
		{
			// "1.0"   — parsed as Major=1, Minor=0, Build=-1, Revision=-1 (IsDeferredActivation(string) fallback)
			// "1.0.0" — parsed as Major=1, Minor=0, Build=0,  Revision=-1 (ReadClientProductVersion fallback)
			return(productVersion.Major == DefaultProductVersion.Major
				&& productVersion.Minor == DefaultProductVersion.Minor
				&& (productVersion.Build < 0 || productVersion.Build == DefaultProductVersion.Build));
		}

		public static bool IsDeferredActivation(string productVersion)
		{
			Version version;
			// Null or unparsable text becomes 1.0, which IsDefaultProductVersion accepts through
			// its Build < 0 branch, so such input counts as deferred.
			return(IsDeferredActivation(Version.TryParse(productVersion, out version) ? version : new Version(1, 0)));
		}

		public static Version GetClientVersion()
		{
			Version version;
			// ReadClientProductVersion already falls back to "1.0.0", so this branch only covers a
			// stored value that is present but not a valid version.
			if (!Version.TryParse(ReadClientProductVersion(), out version))
				return(DefaultProductVersion);
			return version;
		}

		public static bool UsesDeferredActivation
		{
			// Reads the registry again on every access; nothing is cached.
			get { return(IsDeferredActivation(GetClientVersion())); }
		}

		public static bool UsesDeferredActivationForService(Version clientVersion)
		{
			return(IsDeferredActivation(clientVersion));
		}

		public static string GetServiceRegistryProductVersion()
		{
			return(ReadProductVersionFromRegistry(GlobalCfg.ServiceRegistryPath));
		}

		public static string GetClientRegistryProductVersion()
		{
			return(ReadClientProductVersion());
		}

		public static void LogClientArchitectureOnce()
		{
			// Exchange returns the old value, so only the first caller across all threads logs.
			// Later calls return at once, even if the version has changed since.
			if (System.Threading.Interlocked.Exchange(ref _ClientArchitectureLogged, 1) != 0)
				return;

			string architecture = (UsesDeferredActivation ? DeferredArchitectureName : LegacyArchitectureName);
			_Logger.Info("Client architecture: " + architecture + ". "
				+ string.Format("Client version='{0}', ", GetClientVersion())
				+ string.Format("minimum for deferred={0} or default {1}.", MinimumProductVersion, DefaultProductVersion));
		}

		public static void LogServiceArchitectureOnce(bool deferred, Version clientVersion)
		{
			if (System.Threading.Interlocked.Exchange(ref _ServiceArchitectureLogged, 1) != 0)
				return;

			string architecture = (deferred ? DeferredArchitectureName : LegacyArchitectureName);
			_Logger.Info("Service architecture: " + architecture + ". "
				+ "Client version='" + (clientVersion != null ? clientVersion.ToString() : "(not set)") + "', "
				+ string.Format("minimum for deferred={0} or default {1}.", MinimumProductVersion, DefaultProductVersion));
		}

		private static string ReadClientProductVersion()
		{
			// The command settings path wins whenever it yields a string. The second path is tried
			// only when the first yields null.
			return(ReadProductVersionFromRegistry(GlobalCfg.CommandUpdateSettingsRegistryPath)
				?? ReadProductVersionFromRegistry(GlobalCfg.TorritixUpdateSettingsRegistryPath)
				?? DefaultProductVersion.ToString());
		}

		private static string ReadProductVersionFromRegistry(string settingsRegistryPath)
		{
			try
			{
				return Registry.GetValue(settingsRegistryPath + @"\" + ProductVersionValueName, null) as string;
			}
			catch
			{
				// Any failure while reading is treated like a missing value, so the caller falls
				// through to its next source.
				return null;
			}
		}

		private static readonly ILog _Logger = LogManager.GetLogger(typeof(DeferredActivationPolicy));

		public static readonly Version MinimumProductVersion = new Version(5, 7, 1);
		private static readonly Version DefaultProductVersion = new Version(1, 0, 0);
	}
}
