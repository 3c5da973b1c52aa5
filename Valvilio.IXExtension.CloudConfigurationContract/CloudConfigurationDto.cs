/*
 * Holds a namespace identifier as a WCF data contract; it is set once by the constructor and
 * filled again by deserialization through the private setter.
 */
using System.Runtime.Serialization;

namespace Valvilio.IXExtension.CloudConfigurationContract
{
    [DataContract]
    public sealed class CloudConfigurationDto
    {
        public CloudConfigurationDto(System.Guid namespaceId)
        {
            NamespaceId = namespaceId;
        }

        [DataMember]
        public System.Guid NamespaceId { get; private set; }
    }
}
