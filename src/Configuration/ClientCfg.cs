/*
 * Exposes client settings as static ConfigValue properties. Each property is read through a
 * ConfigHandler obtained for its own class, with a built-in default passed as the first argument
 * of Get.
 */
using System;
using Torritix.Obviria.Configuration;

namespace Torritix.Obviria.ServiceShell.Core.Configuration
{
    public static class ClientCfg
    {
        public const string CLIENT_CFG_FILENAME = "Client.cfg";

        /// <summary>
        /// The property is expression-bodied, so every access calls Get again instead of caching a
        /// value; the property name serves as both of the other arguments.
        /// </summary>
        public static ConfigValue<string> ServicePath => _ConfigHandler.Get(".\\Service", nameof(ServicePath), nameof(ServicePath));

        public static class Client
        {
            /// <summary>
            /// All five timeouts default to three minutes, parsed from hours:minutes:seconds text
            /// on each access.
            /// </summary>
            public static ConfigValue<TimeSpan> TriggerTimeout => _ConfigHandler.Get(TimeSpan.Parse("00:03:00"), nameof(TriggerTimeout), nameof(TriggerTimeout));

            public static ConfigValue<TimeSpan> OpenTimeout => _ConfigHandler.Get(TimeSpan.Parse("00:03:00"), nameof(OpenTimeout), nameof(OpenTimeout));

            public static ConfigValue<TimeSpan> CloseTimeout => _ConfigHandler.Get(TimeSpan.Parse("00:03:00"), nameof(CloseTimeout), nameof(CloseTimeout));

            public static ConfigValue<TimeSpan> ReceiveTimeout => _ConfigHandler.Get(TimeSpan.Parse("00:03:00"), nameof(ReceiveTimeout), nameof(ReceiveTimeout));

            public static ConfigValue<TimeSpan> SendTimeout => _ConfigHandler.Get(TimeSpan.Parse("00:03:00"), nameof(SendTimeout), nameof(SendTimeout));

            /// <summary>
            /// The nested class has its own handler, obtained for typeof(Client) rather than
            /// ClientCfg, so its values are looked up separately from ServicePath.
            /// </summary>
            private static readonly ConfigHandler _ConfigHandler = ConfigManager.GetHandler(typeof(Client));
        }

        private static readonly ConfigHandler _ConfigHandler = ConfigManager.GetHandler(typeof(ClientCfg));
    }
}
