// The example program that does the hosts' part for each of the project's parts: it registers
// the services a host would, creates the part's classes the way the host does, and calls them.
using System;
using Core.Api.DI.PlatformFactory;
using Core.Api.Service;
using Neo.ApplicationFramework.CustomerExtensions.IntegratorSwapActiveProjectCF;
using Neo.ApplicationFramework.Interfaces;

namespace Host
{
    public static class Program
    {
        private const string Usage =
            "usage: Host swap template|extension [--simulation]";

        public static int Main(string[] args)
        {
            log4net.Config.BasicConfigurator.Configure();
            switch (args.Length > 0 ? args[0] : string.Empty)
            {
                case "swap" when args.Length >= 2:
                    return Swap(args[1], Array.IndexOf(args, "--simulation") > 0);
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
}
