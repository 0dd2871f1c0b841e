/*
 * Drives DeferredActivationPolicy through the ProductVersion value under two clients' settings
 * keys in HKLM, so the test needs write access there. Each case sets a value inside a using, and
 * disposing that using deletes the value again.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace Torritix.Obviria.ServiceShell.Core.Tests
{
	public class PolicyTests
	{
		private const string CommandUpdateSettings = @"SOFTWARE\Torritix\UpdateService\Clients\CommandUpdate\Preferences\Settings";
		private const string UpdateSettings = @"SOFTWARE\Torritix\UpdateService\Clients\Update\Preferences\Settings";

		/// <summary>
		/// Writes the client's ProductVersion (null removes it) and returns what removes it again.
		/// </summary>
		internal static IDisposable ProductVersion(string version, string keyPath = CommandUpdateSettings)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
			{
				if (version == null)
					key.DeleteValue("ProductVersion", false);
				else
					key.SetValue("ProductVersion", version);
			}
			// The cleanup deletes the value rather than restoring the earlier one. Nesting still
			// works because every outer level here starts from an absent value, which the top of
			// the test sets up.
			return new Cleanup(() =>
			{
				using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
					key.DeleteValue("ProductVersion", false);
			});
		}

		[Fact]
		public void DeferredActivationFollowsTheClientProductVersion()
		{
			using (ProductVersion(null))
			using (ProductVersion(null, UpdateSettings))
			{
				Assert.True(DeferredActivationPolicy.UsesDeferredActivation);
				// 5.7.0 turns deferral off and 5.7.1 turns it on, so the cut lies between them; a
				// version that cannot be read counts as deferral.
				using (ProductVersion("5.7.0"))
					Assert.False(DeferredActivationPolicy.UsesDeferredActivation);
				using (ProductVersion("5.7.1"))
					Assert.True(DeferredActivationPolicy.UsesDeferredActivation);
				using (ProductVersion("not a version"))
					Assert.True(DeferredActivationPolicy.UsesDeferredActivation);
				// The CommandUpdate client's value comes before the Update client's.
				using (ProductVersion("4.0", UpdateSettings))
				{
					// 4.0 decides the result here only because the CommandUpdate value is absent
					// at this point.
					Assert.False(DeferredActivationPolicy.UsesDeferredActivation);
					using (ProductVersion("6.0"))
						Assert.True(DeferredActivationPolicy.UsesDeferredActivation);
				}
			}
		}

		internal sealed class Cleanup : IDisposable
		{
			private readonly Action _Action;
			public Cleanup(Action action) { _Action = action; }
			public void Dispose() { _Action(); }
		}
	}
}
