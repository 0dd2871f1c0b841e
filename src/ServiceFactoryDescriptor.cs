/*
 * Serializable descriptor that pairs a token with a string-to-string map; Create gives a fresh
 * random Guid and an empty map.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Torritix.Obviria.ServiceShell.Core
{
    [DataContract(Name = "ServiceFactoryDescriptor")]
    [Serializable]
    public sealed class ServiceFactoryDescriptor
    {
        [DataMember(Name = "Token")]
        public Guid Token { get; private set; }

        [DataMember(Name = "TypeToEndpointMap")]
        public Dictionary<string, string> TypeToEndpointMap { get; private set; }

        public static ServiceFactoryDescriptor Create()
        {
            // The setters are private, so values come only from Create or from deserialization.
            return new ServiceFactoryDescriptor() { Token = Guid.NewGuid(), TypeToEndpointMap = new Dictionary<string, string>() };
        }
    }
}
