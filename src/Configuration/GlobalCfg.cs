/*
 * Collects fixed names used across the code: registry key paths under the local machine hive, the
 * service name and its display name, and the host names of online download locations. All are
 * compile-time constants except OnlineBaseLocations, which wraps the four host constants in a
 * read-only collection in their declared order.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Torritix.Obviria.ServiceShell.Core.Configuration
{
    public static class GlobalCfg
    {
        public const string ServiceRegistryPath = @"HKLM\SOFTWARE\TORRITIX\UpdateService\Service";
        public const string CommonRegistryPath = @"HKLM\SOFTWARE\TORRITIX\UpdateService\Common";
        public const string ClientRegistryPath = @"HKLM\SOFTWARE\TORRITIX\UpdateService\Client";
        /// <summary>
        /// These client paths use a different casing than the TORRITIX paths above; registry keys
        /// are case-insensitive, so both point into the same tree.
        /// </summary>
        public const string TorritixUpdateClientRegistryPath = @"HKLM\SOFTWARE\Torritix\UpdateService\Clients\Update";
        /// <summary>
        /// Appending ClientPreferencesSettingsRegistrySuffix to this path gives
        /// CommandUpdateSettingsRegistryPath, so the two must be edited together.
        /// </summary>
        public const string CommandUpdateClientRegistryPath = @"HKLM\SOFTWARE\Torritix\UpdateService\Clients\CommandUpdate";

        /// <summary>
        /// Appended to a client registry path, e.g. the update client path plus this suffix gives
        /// TorritixUpdateSettingsRegistryPath.
        /// </summary>
        public const string ClientPreferencesSettingsRegistrySuffix = @"\Preferences\Settings";

        /// <summary>
        /// Both settings paths are written out in full rather than built from the suffix, so a
        /// change to a client path or to the suffix does not carry over here.
        /// </summary>
        public const string CommandUpdateSettingsRegistryPath = @"HKLM\SOFTWARE\Torritix\UpdateService\Clients\CommandUpdate\Preferences\Settings";
        public const string TorritixUpdateSettingsRegistryPath = @"HKLM\SOFTWARE\Torritix\UpdateService\Clients\Update\Preferences\Settings";

        public const string PluginRegistryPath = @"HKLM\SOFTWARE\TORRITIX\UpdatePlugins";

        public const string SelfUpdateRegistryPath = @"HKLM\SOFTWARE\Torritix\UpdateService\Service\UpdateRegistration";
        public const string ServiceName = @"TorritixClientManagementService";
        public const string DisplayServiceName = @"Torritix Client Management Service";

        public const string DOWNLOADS_TORRITIX_COM = @"downloads.updates.example";
        public const string DL_TORRITIX_COM = @"dl.updates.example";
        public const string DELLUPDATER_TORRITIX_COM = @"updater.updates.example";
        public const string SAUPDATES_TORRITIX_COM = @"saupdates.updates.example";

        /// <summary>
        /// ReadOnlyCollection blocks adding, removing or replacing entries through this reference,
        /// and callers see the hosts in the order listed.
        /// </summary>
        public static IReadOnlyCollection<string> OnlineBaseLocations = new ReadOnlyCollection<string>
            (
            	new[] {
                    DOWNLOADS_TORRITIX_COM,
                    DL_TORRITIX_COM,
                    DELLUPDATER_TORRITIX_COM,
                    SAUPDATES_TORRITIX_COM
                }
            );
    }
}
