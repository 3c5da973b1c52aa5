/*
 * Describes a data source by its name and data type as a serializable data contract whose values
 * are checked once, when it is constructed.
 */
using System;
using System.Runtime.Serialization;

namespace Valvilio.IXExtension.CloudConfigurationContract
{
    [DataContract]
    public sealed class DataSourceDto
    {
        public DataSourceDto(string name, string dataType)
        {
            // Empty or whitespace-only strings count as missing, just as null does, and raise
            // ArgumentNullException.
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException("name");

            if (string.IsNullOrWhiteSpace(dataType))
                throw new ArgumentNullException("dataType");

            Name = name;
            DataType = dataType;
        }

        [DataMember]
        public string Name { get; private set; }

        [DataMember]
        public string DataType { get; private set; }
    }
}
