/*
 * Lists the three channel binding choices a service shell can be configured with.
 */
namespace Torritix.Obviria.ServiceShell.Core.Configuration
{
    public enum BindingMode
    {
        NetTcpBinding,
        NetNamedPipeBinding,
        ValidatedNamedPipeBinding
    }
}
