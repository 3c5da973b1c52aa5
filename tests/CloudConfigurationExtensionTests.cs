/*
 * Tests the cloud configuration extension end to end. MEF composition finds the API provider,
 * which is hosted over WCF on a free loopback port and called through a client channel, reading
 * its data from the global reference service registered in ServiceContainerCF. Other tests check
 * the runtime tool provider, the IDE tool's assembly and build-folder lists per target platform,
 * and the root designer chosen for CloudConfiguration. WithApi owns the host and channel lifetime,
 * so each API test tears them down even when an assertion fails.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using AutomationApiHost;
using Core.Api.GlobalReference;
using Core.Api.Platform;
using Core.Api.RuntimeControl;
using Core.Api.Service;
using Host;
using Valvilio.IXExtension.CloudConfigurationCF;
using Valvilio.IXExtension.CloudConfigurationContract;
using Valvilio.IXExtension.CloudConfigurationIde;
using Valvilio.IXExtension.CloudConfigurationIde.Designers;
using Valvilio.IXExtension.TelemetrySender;
using Xunit;

namespace Tests
{
    public class CloudConfigurationExtensionTests
    {
        /// <summary>
        /// Binding port 0 lets the OS pick an unused port. The listener is stopped at once so the
        /// WCF host can bind that port number.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Hosts the composed API providers as the API host does, with the given global
        /// references, and calls the test through a client channel of the contract.
        /// </summary>
        private static void WithApi(GlobalReferenceService globalReferences, Action<ICloudConfigurationService> test)
        {
            // The references go into the container before the host starts so that calls through
            // the channel see them. ApiFailsWithoutCloudConfiguration registers an empty service
            // the same way.
            ServiceContainerCF.AddService<IGlobalReferenceService>(globalReferences);
            int port = FreePort();
            // The providers are composed from the assembly that holds Tags, as in
            // ProvidersAreComposedThroughMef, and hosted on the port the client address below
            // uses.
            var hosts = Program.HostApi(Program.ComposeExports<IApiProvider>(typeof(Tags).Assembly), port);
            var factory = new ChannelFactory<ICloudConfigurationService>(new BasicHttpBinding(),
                $"http://127.0.0.1:{port}/ICloudConfigurationService");
            try
            {
                test(factory.CreateChannel());
            }
            finally
            {
                // Abort drops the channel factory without a graceful close. Both steps sit in
                // finally, so the hosts are closed and the port is freed even if the test throws.
                factory.Abort();
                hosts.ForEach(host => host.Close());
            }
        }

        [Fact]
        public void ApiCountsPagesFiltersAndEnablesThroughWcf()
        {
            var globalReferences = new GlobalReferenceService();
            var cloudConfiguration = new CloudConfiguration();
            globalReferences.Add(Tags.CloudConfiguration, cloudConfiguration);
            // Only B is built with 2 as its third argument. The paging asserts below show that it
            // is counted but never paged.
            foreach (var dataSource in new[]
            {
                new DataSourceValue("A", typeof(int), 0), new DataSourceValue("B", typeof(double), 2),
                new DataSourceValue("C", typeof(string), 0), new DataSourceValue("D", typeof(bool), 0)
            })
                globalReferences.Add(Tags.AllDataSources, dataSource);

            WithApi(globalReferences, api =>
            {
                // With a page size of 2 over A, B, C and D, page 0 yields only A because B is left
                // out. Page 1 yields C and D, and page 2 is empty, while the total still counts
                // all four.
                Assert.Equal(4, api.GetNumberOfDataSources());
                Assert.Equal(new[] { "A:Int32" }, api.GetDataSources(0, 2).Select(d => d.Name + ":" + d.DataType));
                Assert.Equal(new[] { "C:String", "D:Boolean" }, api.GetDataSources(1, 2).Select(d => d.Name + ":" + d.DataType));
                Assert.Empty(api.GetDataSources(2, 2));

                // SetCloudConfiguration also drives Enabled: the two DTOs below give opposite
                // results. A null DTO comes back to the client as a FaultException.
                api.SetCloudTagsTelemetryEnabled(true);
                Assert.True(cloudConfiguration.Enabled);
                api.SetCloudConfiguration(new CloudConfigurationDto(Guid.Empty));
                Assert.False(cloudConfiguration.Enabled);
                api.SetCloudConfiguration(new CloudConfigurationDto(Guid.NewGuid()));
                Assert.True(cloudConfiguration.Enabled);
                Assert.ThrowsAny<FaultException>(() => api.SetCloudConfiguration(null));
            });
        }

        [Fact]
        public void ApiFailsWithoutCloudConfiguration()
        {
            // Without a CloudConfiguration among the global references, the enable call faults
            // instead of doing nothing.
            WithApi(new GlobalReferenceService(), api =>
                Assert.ThrowsAny<FaultException>(() => api.SetCloudTagsTelemetryEnabled(true)));
        }

        [Fact]
        public void ProvidersAreComposedThroughMef()
        {
            // Exactly one API provider is composed, and its implementation type must implement the
            // contract type that WCF hosts.
            var apiProvider = Assert.Single(Program.ComposeExports<IApiProvider>(typeof(Tags).Assembly));
            Assert.Equal(typeof(ICloudConfigurationService), apiProvider.ContractType);
            Assert.True(apiProvider.ContractType.IsAssignableFrom(apiProvider.ImplementaionType));

            var toolProvider = Assert.Single(Program.ComposeExports<IRuntimeToolProvider>(typeof(Tags).Assembly));
            Assert.Equal(new[] { typeof(TelemetrySenderTool) }, toolProvider.RuntimeTools);
        }

        [Fact]
        public void IdeToolInitsAndNamesRuntimeAssembliesForX2Only()
        {
            var tool = new CloudConfigurationToolIde();
            bool initializedSeen = false;
            // IsInitialized is read inside the handler, so the test requires the tool to count as
            // initialized by the time Initialized is raised.
            tool.Initialized += (sender, e) => initializedSeen = tool.IsInitialized();
            tool.Init();
            Assert.True(initializedSeen);

            // X2 gets six distinct files that all exist on disk, while Pc gets none.
            string[] assemblies = tool.GetReferencedAssemblies(TargetPlatform.X2);
            Assert.Equal(6, assemblies.Distinct().Count());
            Assert.All(assemblies, file => Assert.True(File.Exists(file), file));
            Assert.Empty(tool.GetReferencedAssemblies(TargetPlatform.Pc));

            string folder = Path.GetDirectoryName(typeof(CloudConfiguration).Assembly.Location);
            // Even for Pc, GetBuildFiles yields one folder, "CF 5.9", beside the
            // CloudConfiguration assembly, and it must hold a copy of the TelemetrySender
            // assembly.
            string buildFolder = Assert.Single(tool.GetBuildFiles("src", "project", TargetPlatform.Pc));
            Assert.Equal(Path.Combine(folder, "CF 5.9"), buildFolder);
            Assert.True(File.Exists(Path.Combine(buildFolder, Path.GetFileName(typeof(TelemetrySenderTool).Assembly.Location))), buildFolder);
        }

        [Fact]
        public void DesignerTakesOnlyCloudConfiguration()
        {
            var cloudConfiguration = new CloudConfiguration();
            // TypeDescriptor picks the root designer from the component's type, and for
            // CloudConfiguration that is ConfigurationDesigner.
            IRootDesigner designer = Assert.IsType<ConfigurationDesigner>(
                TypeDescriptor.CreateDesigner(cloudConfiguration, typeof(IRootDesigner)));

            designer.Initialize(cloudConfiguration);

            Assert.Same(cloudConfiguration, designer.Component);
            Assert.Equal(new[] { ViewTechnology.Default }, designer.SupportedTechnologies);
            // Any other component type is refused with an InvalidCastException.
            Assert.Throws<InvalidCastException>(() => designer.Initialize(new Component()));
        }
    }
}
