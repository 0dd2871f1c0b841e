/*
 * Creates a contract instance of a given type, returning an IDisposable.
 */
using System;

namespace Torritix.Obviria.ServiceShell.Core
{
    public interface IServiceFactory
    {
        IDisposable Create<T>(out T contract);
    }
}
