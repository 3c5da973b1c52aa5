/*
 * Exported through MEF as an API provider, it names ICloudConfigurationService as the contract and
 * WcfCloudConfigurationService as the class that implements it.
 */
using System.ComponentModel.Composition;
using AutomationApiHost;
using Valvilio.IXExtension.CloudConfigurationContract;

namespace Valvilio.IXExtension.CloudConfigurationIde
{
    [Export(typeof(IApiProvider))]
    internal sealed class WcfCloudConfigurationServiceProvider : IApiProvider
    {
        public System.Type ContractType { get { return typeof(ICloudConfigurationService); } }

        public System.Type ImplementaionType { get { return typeof(WcfCloudConfigurationService); } }
    }
}
