// The example program that does the hosts' part for each of the project's parts: it registers
// the services a host would, creates the part's classes the way the host does, and calls them.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using AutomationApiHost;
using Core.Api.DataSource;
using Core.Api.DI.PlatformFactory;
using Core.Api.GlobalReference;
using Core.Api.Platform;
using Core.Api.RuntimeControl;
using Core.Api.Service;
using Core.Api.Tools;
using Neo.ApplicationFramework.CustomerExtensions.IntegratorSwapActiveProjectCF;
using Neo.ApplicationFramework.Interfaces;
using Neo.ApplicationFramework.Storage.Common;
using Neo.ApplicationFramework.Storage.Query;
using Neo.ApplicationFramework.Storage.Settings;
using Neo.ApplicationFramework.Tools.Storage;
using Valvilio.IXExtension.CloudConfigurationCF;
using Valvilio.IXExtension.CloudConfigurationIde;

namespace Host
{
    public static class Program
    {
        private const string Usage =
            "usage: Host swap template|extension [--simulation]\n" +
            "       Host storage DIR NAME [VALUE...]\n" +
            "       Host api PORT [NAME:TYPE:STATUS...]\n" +
            "       Host extension TARGET";

        public static int Main(string[] args)
        {
            log4net.Config.BasicConfigurator.Configure();
            switch (args.Length > 0 ? args[0] : string.Empty)
            {
                case "swap" when args.Length >= 2:
                    return Swap(args[1], Array.IndexOf(args, "--simulation") > 0);
                case "storage" when args.Length >= 3:
                    return Storage(args[1], args[2], args.Skip(3));
                case "api" when args.Length >= 2:
                    return Api(int.Parse(args[1]), args.Skip(2));
                case "extension" when args.Length == 2 && Enum.TryParse(args[1], true, out TargetPlatform target):
                    return Extension(target);
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }

        /// <summary>
        /// The panel runtime's part for the swap extension: a message box service, and the
        /// implementation that the platform factory picks for target or simulation.
        /// </summary>
        private static int Swap(string project, bool simulation)
        {
            ServiceContainerCF.AddService<IMessageBoxServiceCF>(new ConsoleMessageBoxService());
            var actions = PlatformFactory.Create<IIntegratorSwapActiveProjectActions>(
                typeof(IIntegratorSwapActiveProjectActions).Assembly, simulation);
            if (project == "template")
                actions.RunTemplateProject();
            else if (project == "extension")
                actions.RunExtensionProject();
            else
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            return 0;
        }

        /// <summary>
        /// The panel runtime's part for a storage: the project's storage settings as the
        /// generated Globals sets them, the provider they name, and one storage of it.
        /// </summary>
        private static int Storage(string rootDirectory, string name, IEnumerable<string> values)
        {
            var settings = new LocallyHostedProjectStorageProviderSettings(
                "SQLite Database",
                new List<IStorageProviderSetting>
                {
                    new ProjectStorageProviderSetting("BackupAtStartup", false),
                    new ProjectStorageProviderSetting("MaxSize", 0),
                },
                rootDirectory);
            IStorageProvider provider = CreateStorageProvider(settings);
            using (IStorage storage = provider.CreateStorage(name, settings))
            {
                storage.Open();
                storage.Scheme.EnsureTable(new Note());
                storage.Query.Insert(values.Select(text => (IStorableItem)new Note { Text = text, Time = DateTime.Now }).ToArray());
                storage.Query.Select(
                    reader =>
                    {
                        while (reader.Read())
                            Console.WriteLine("{0}\t{1}\t{2:s}", reader["Id"], reader["Text"], reader["Time"]);
                        return 0;
                    },
                    Note.Table, null, null, 0, new[] { new SortColumn("Id") });
                Console.WriteLine("count: " + storage.Query.Count(Note.Table, null));
                Console.WriteLine("verify: " + storage.Verify());
                storage.Close();
            }
            return 0;
        }

        /// <summary>
        /// The storage provider that the platform factory registers, when it is the one the
        /// settings name.
        /// </summary>
        public static IStorageProvider CreateStorageProvider(LocallyHostedProjectStorageProviderSettings settings)
        {
            IStorageProvider provider = PlatformFactory.Create<ISQLiteStorageProvider>(typeof(ISQLiteStorageProvider).Assembly, false);
            if (provider.DisplayName != settings.ProviderName)
                throw new InvalidOperationException("No storage provider named " + settings.ProviderName);
            return provider;
        }

        /// <summary>
        /// The IDE API host's part: the project's objects in the global reference service, and
        /// each composed API provider's implementation hosted for its contract.
        /// </summary>
        private static int Api(int port, IEnumerable<string> dataSources)
        {
            var globalReferences = new GlobalReferenceService();
            foreach (string[] parts in dataSources.Select(value => value.Split(':')))
            {
                var dataSource = new DataSourceValue(parts[0], Type.GetType("System." + parts[1], true), int.Parse(parts[2]));
                globalReferences.Add(Tags.AllDataSources, dataSource);
            }
            var cloudConfiguration = new CloudConfiguration();
            globalReferences.Add(Tags.CloudConfiguration, cloudConfiguration);
            ServiceContainerCF.AddService<IGlobalReferenceService>(globalReferences);

            List<ServiceHost> hosts = HostApi(ComposeExports<IApiProvider>(typeof(Tags).Assembly), port);
            foreach (ServiceHost host in hosts)
                Console.WriteLine(host.Description.Endpoints[0].Address);
            Console.ReadLine();
            Console.WriteLine("CloudConfiguration enabled: " + cloudConfiguration.Enabled);
            hosts.ForEach(host => host.Close());
            return 0;
        }

        /// <summary>
        /// Hosts each provider's implementation on http://127.0.0.1:PORT/ with BasicHttpBinding,
        /// at the contract's name.
        /// </summary>
        public static List<ServiceHost> HostApi(IEnumerable<IApiProvider> providers, int port)
        {
            var hosts = new List<ServiceHost>();
            foreach (IApiProvider provider in providers)
            {
                var host = new ServiceHost(provider.ImplementaionType, new Uri($"http://127.0.0.1:{port}/"));
                host.AddServiceEndpoint(provider.ContractType, new BasicHttpBinding(), provider.ContractType.Name);
                host.Open();
                hosts.Add(host);
            }
            return hosts;
        }

        /// <summary>
        /// The IDE's and the runtime's part for the extension: its tools, inited and asked what a
        /// build for the target needs, the root designer of its component, and the runtime tools
        /// its providers hand on.
        /// </summary>
        private static int Extension(TargetPlatform target)
        {
            Assembly assembly = typeof(Tags).Assembly;
            foreach (Type type in LoadableTypes(assembly).Where(type => type.IsDefined(typeof(NeoToolAttribute))))
            {
                var tool = (IToolIde)Activator.CreateInstance(type);
                tool.Initialized += (sender, e) => Console.WriteLine("tool " + tool.Name + " initialized");
                tool.Init();
                foreach (string file in tool.GetReferencedAssemblies(target))
                    Console.WriteLine("  referenced assembly: " + file);
                foreach (string file in tool.GetBuildFiles(string.Empty, string.Empty, target))
                    Console.WriteLine("  build file: " + file);
            }
            var cloudConfiguration = new CloudConfiguration();
            IDesigner designer = TypeDescriptor.CreateDesigner(cloudConfiguration, typeof(IRootDesigner));
            designer.Initialize(cloudConfiguration);
            Console.WriteLine("root designer: " + designer.GetType().Name);
            foreach (IRuntimeToolProvider provider in ComposeExports<IRuntimeToolProvider>(assembly))
                foreach (Type tool in provider.RuntimeTools)
                    Console.WriteLine("runtime tool: " + tool.FullName);
            return 0;
        }

        /// <summary>
        /// The MEF exports of T in the assembly, as the hosts compose them.
        /// </summary>
        public static List<T> ComposeExports<T>(Assembly assembly)
        {
            var container = new CompositionContainer(new TypeCatalog(LoadableTypes(assembly)));
            return container.GetExportedValues<T>().ToList();
        }

        /// <summary>
        /// WPF types cannot load under Mono, so only the types that load are looked at.
        /// </summary>
        private static Type[] LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(type => type != null).ToArray();
            }
        }
    }

    /// <summary>
    /// Stand-in for the panel runtime's message box: prints the text on standard output.
    /// </summary>
    public sealed class ConsoleMessageBoxService : IMessageBoxServiceCF
    {
        public void Show(string text)
        {
            Console.WriteLine(text);
        }
    }

    /// <summary>
    /// A storable item of the host's: a numbered note with its time.
    /// </summary>
    public sealed class Note : IStorableItem
    {
        public const string Table = "Notes";

        public string TableName => Table;

        public object PrimaryKey => Id;

        [StoragePersist(PrimaryKey = true, AutoIncrement = true)]
        public long Id { get; set; }

        [StoragePersist]
        public string Text { get; set; }

        [StoragePersist]
        public DateTime Time { get; set; }
    }

    /// <summary>
    /// Stand-in for a data source of the project, with the status the runtime keeps for it.
    /// </summary>
    public sealed class DataSourceValue : IDataSourceValue
    {
        public DataSourceValue(string name, Type dataType, int status)
        {
            Name = name;
            DataType = dataType;
            Status = status;
        }

        public string Name { get; }

        public Type DataType { get; }

        public int Status { get; }
    }
}
