/*
 * Codes for why a module scan failed, numbered one to four.
 */
namespace Torritix.Obviria.ServiceShell.Core {
    public enum ModuleScanError
    {
        /// <summary>
        /// Implicitly zero, so an unset value reads as this.
        /// </summary>
        Undefined,
        NoGuid       = 1,
        NoInterfaces = 2,
        UnableToScan = 3,
        DuplicateAssemblyName = 4,
    }
}
