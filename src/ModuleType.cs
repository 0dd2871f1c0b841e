/*
 * Lists the kinds of module the service shell can classify.
 */
namespace Torritix.Obviria.ServiceShell.Core
{
    public enum ModuleType
    {
        Undefined,
        ContractService,
        ContinualService,
        MixedService,
        Invalid,
    }
}
