/*
 * Holds common settings. The binding mode is fixed in code, while the named-pipe trace switch is
 * read through a ConfigHandler and defaults to off.
 */
using Torritix.Obviria.Configuration;

namespace Torritix.Obviria.ServiceShell.Core.Configuration
{
    public static class CommonCfg
    {
        /// <summary>
        /// Returns a constant, so changing the binding needs a code change, not a configuration
        /// edit.
        /// </summary>
        public static BindingMode BindingMode => BindingMode.ValidatedNamedPipeBinding;

        public static class ValidatedNamedPipe
        {
            public static ConfigValue<bool> IsTraceEnabled => _ConfigHandler.Get(false, nameof(IsTraceEnabled), nameof(IsTraceEnabled));

            private static readonly ConfigHandler _ConfigHandler = ConfigManager.GetHandler(typeof(ValidatedNamedPipe));
        }

        private static readonly ConfigHandler _ConfigHandler = ConfigManager.GetHandler(typeof(CommonCfg));
    }
}
