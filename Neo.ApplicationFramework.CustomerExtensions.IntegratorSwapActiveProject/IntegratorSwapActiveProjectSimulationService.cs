/*
 * Simulation-mode implementation of the swap actions: both methods only show a message that the
 * feature is unavailable in simulation, and they leave the registry and running processes
 * untouched.
 */
using Core.Api.DI.PlatformFactory;
using Core.Api.Service;
using Core.Api.Utilities;
using Neo.ApplicationFramework.CustomerExtensions.IntegratorSwapActiveProjectCF;
using Neo.ApplicationFramework.Interfaces;

namespace Neo.ApplicationFramework.CustomerExtensions.IntegratorSwapActiveProject
{
    /// <summary>
    /// PlatformFactorySimulationUsage marks this class for simulation use in place of the
    /// platform-bound service.
    /// </summary>
    [PlatformFactory(typeof(IIntegratorSwapActiveProjectActions))] // not available on target, thus no platform filter
    [PlatformFactorySimulationUsage]
    public sealed class IntegratorSwapActiveProjectSimulationService : IIntegratorSwapActiveProjectActions
    {
        public IntegratorSwapActiveProjectSimulationService()
            : this(ServiceContainerCF.GetServiceLazy<IMessageBoxServiceCF>())
        { }

        /// <summary>
        /// Private, so only the parameterless constructor can create the service and supply the
        /// message box service from the container.
        /// </summary>
        private IntegratorSwapActiveProjectSimulationService(LazyCF<IMessageBoxServiceCF> messageBoxService)
        {
            m_MessageBoxService = messageBoxService;
        }

        public void RunTemplateProject()
        {
            m_MessageBoxService.Value.Show(IntegratorSwapActiveProjectTexts.NotAvailableInSimulationMode);
        }

        public void RunExtensionProject()
        {
            m_MessageBoxService.Value.Show(IntegratorSwapActiveProjectTexts.NotAvailableInSimulationMode);
        }

        private readonly LazyCF<IMessageBoxServiceCF> m_MessageBoxService;
    }
}
