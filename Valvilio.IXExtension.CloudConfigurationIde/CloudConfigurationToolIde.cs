/*
 * Plugs the cloud configuration feature into the IDE's tool model. Init only marks the tool ready
 * and raises Initialized, while the service, run, stop, feature and storage hooks do nothing. The
 * real work is build support: GetReferencedAssemblies lists the runtime assemblies an X2 project
 * must reference, and GetBuildFiles points at a folder of runtime files beside the
 * CloudConfiguration assembly. The other build queries return empty arrays, so they add no
 * directories, ignore rules or simulation files.
 */
using System;
using System.IO;
using System.Linq;
using Core.Api;
using Core.Api.DI;
using Core.Api.Platform;
using Core.Api.ProjectOutput;
using Core.Api.Service;
using Core.Api.Tools;
using log4net;
using Valvilio.DeviceInfo;
using Valvilio.DeviceInfo.X2;
using Valvilio.IXExtension.CloudConfigurationCF;
using Valvilio.IXExtension.ServicesCF;
using Valvilio.IXExtension.TelemetrySender;
using Valvilio.IXExtension.TelemetrySender.Providers;

namespace Valvilio.IXExtension.CloudConfigurationIde
{
    [NeoTool]
    public sealed class CloudConfigurationToolIde : IToolIde, IAdditionalStorage
    {
        private static readonly ILog s_logger = LogManager.GetLogger(typeof(CloudConfigurationToolIde));
        private bool m_isInitialized;

        public string Name => typeof(CloudConfigurationToolIde).Name;

        public IServiceContainerCF Owner { get; set; }

        public bool HasAccess => true;

        public void Init()
        {
            // The flag is set before Initialized fires, so a handler that calls IsInitialized
            // already sees true.
            m_isInitialized = true;

            Initialized?.Invoke(this, new ToolEventArgs(this));
        }

        public bool IsInitialized()
        {
            return m_isInitialized;
        }

        public void RegisterServices()
        {
        }

        public void Run()
        {

        }

        public void Stop()
        {
        }

        public void RegisterFeatureAccess()
        {
        }

        public void Load(string sourcePath, string fileName)
        {
        }

        public void Save(string destinationPath, string fileName)
        {
        }

        public void Delete(string path, string fileName)
        {
        }

        public string[] GetReferencedAssemblies(TargetPlatform buildTarget)
        {
            // Every target other than X2 gets an empty array rather than null, so the build adds
            // no references for it.
            if (buildTarget != TargetPlatform.X2)
                return new string[0];

            // There is one slot per runtime assembly, and each Location is the full path of that
            // assembly file as the IDE loaded it.
            var referencedAssemblies = new string[6];

            referencedAssemblies[0] = typeof(CloudConfiguration).Assembly.Location;
            referencedAssemblies[1] = typeof(ICloudSettingsStorage).Assembly.Location;
            referencedAssemblies[2] = typeof(TelemetrySenderTool).Assembly.Location;
            referencedAssemblies[3] = typeof(IIoTClientProvider).Assembly.Location;
            referencedAssemblies[4] = typeof(IDeviceInfoProvider).Assembly.Location;
            referencedAssemblies[5] = typeof(X2DeviceInfoProvider).Assembly.Location;

            return referencedAssemblies;
        }

        public string[] GetBuildFiles(string sourcePath, string fileName, TargetPlatform buildTarget)
        {
            // The folder is found relative to where the CloudConfiguration assembly was loaded
            // from, and buildTarget is not checked, so every target gets the same path.
            var assemblyPath = Path.GetDirectoryName(typeof(CloudConfiguration).Assembly.Location);
            // If GetDirectoryName yields null, the empty string makes Combine return just the
            // relative folder name.
            var runtimeToolsPath = Path.Combine(assemblyPath ?? string.Empty, "CF 5.9");

            return new[] { runtimeToolsPath };
        }

        public string[] GetBuildDirectories(string sourcePath, string fileName, TargetPlatform buildTarget)
        {
            return Enumerable.Empty<string>().ToArray();
        }

        public string[] GetFilesToIgnore(string sourcePath, TargetPlatform buildTarget)
        {
            return Enumerable.Empty<string>().ToArray();
        }

        public string[] GetSimulationFiles(TargetPlatform buildTarget)
        {
            return Enumerable.Empty<string>().ToArray();
        }

        public event EventHandler<ToolEventArgs> Initialized;
    }
}
