/*
 * Service contract that looks up a module by Guid or by name and returns its service factory
 * descriptor; the two overloads get distinct operation names.
 */
using System;
using System.ServiceModel;

namespace Torritix.Obviria.ServiceShell.Core
{
    [ServiceContract(Namespace = "Torritix.ServiceShell.Core")]
    public interface IModuleContainer
    {
        [OperationContract(Name = "RequestByGuid")]
        ServiceFactoryDescriptor Request(Guid moduleGuid);

        [OperationContract(Name = "RequestByName")]
        ServiceFactoryDescriptor Request(String moduleName);
    }
}
