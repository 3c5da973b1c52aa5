/*
 * Exercises the swap actions' paths that only show a message, and checks that each one leaves the
 * registry key and the project folder as they were. Each test instance registers itself as the
 * message box service so that shown texts are collected in order. The constructor writes a fresh
 * project key pointing at a unique temp folder, and Dispose removes both. Expected texts are read
 * from the actions' assembly resources, so assertions follow the shipped wording.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using Core.Api.DI.PlatformFactory;
using Core.Api.Service;
using Microsoft.Win32;
using Neo.ApplicationFramework.CustomerExtensions.IntegratorSwapActiveProjectCF;
using Neo.ApplicationFramework.Interfaces;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The swap actions that do not end the process, created as the runtime's platform factory
    /// creates them.
    /// </summary>
    public sealed class SwapActiveProjectTests : IDisposable, IMessageBoxServiceCF
    {
        /// <summary>
        /// The registry key that the service's ProjectKey constant names.
        /// </summary>
        private static readonly string ProjectKey = (string)typeof(IIntegratorSwapActiveProjectActions).Assembly
            .GetType("Neo.ApplicationFramework.CustomerExtensions.IntegratorSwapActiveProject.IntegratorSwapActiveProjectService")
            .GetField("ProjectKey", BindingFlags.NonPublic | BindingFlags.Static)
            .GetValue(null);
        /// <summary>
        /// Texts passed to Show, in call order; assertions compare the whole sequence, so any extra
        /// message fails a test.
        /// </summary>
        private readonly List<string> m_Messages = new List<string>();
        /// <summary>
        /// The GUID gives each test instance its own folder, so runs never share files.
        /// </summary>
        private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "swap-" + Guid.NewGuid().ToString("N"));
        private readonly string m_ActiveExe;

        public SwapActiveProjectTests()
        {
            // Must happen before any action runs so that its messages land here instead of a real
            // dialog.
            ServiceContainerCF.AddService<IMessageBoxServiceCF>(this);
            Directory.CreateDirectory(m_Folder);
            m_ActiveExe = Path.Combine(m_Folder, "Customer.exe");
            // Clears a key left by an aborted run; false suppresses the error when none exists.
            // Writing under LocalMachine needs administrative rights.
            Registry.LocalMachine.DeleteSubKeyTree(ProjectKey, false);
            using (var key = Registry.LocalMachine.CreateSubKey(ProjectKey))
            {
                key.SetValue("ActiveProject", m_ActiveExe);
                key.SetValue("DefaultProjectPath", m_Folder);
            }
        }

        void IMessageBoxServiceCF.Show(string text) => m_Messages.Add(text);

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(ProjectKey, false);
            Directory.Delete(m_Folder, true);
        }

        /// <summary>
        /// With simulation true the factory supplies a different implementation, as the simulation
        /// test checks by type name.
        /// </summary>
        private static IIntegratorSwapActiveProjectActions Create(bool simulation) =>
            PlatformFactory.Create<IIntegratorSwapActiveProjectActions>(typeof(IIntegratorSwapActiveProjectActions).Assembly, simulation);

        private static string Text(string name) =>
            new ResourceManager(typeof(IIntegratorSwapActiveProjectActions).Namespace + ".IntegratorSwapActiveProjectTexts",
                typeof(IIntegratorSwapActiveProjectActions).Assembly).GetString(name);

        /// <summary>
        /// Passes only if ActiveProject still names Customer.exe, no ExtensionProject value was
        /// written and no TemplateProject folder was created.
        /// </summary>
        private void AssertRegistryUnchanged()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(ProjectKey))
            {
                Assert.Equal(m_ActiveExe, key.GetValue("ActiveProject"));
                Assert.Null(key.GetValue("ExtensionProject"));
            }
            Assert.False(Directory.Exists(Path.Combine(m_Folder, "TemplateProject")));
        }

        [Fact]
        public void TemplateProjectWithoutArchiveShowsMessageAndChangesNothing()
        {
            Create(false).RunTemplateProject();

            Assert.Equal(new[] { Text("NoTemplateProjectToReplaceWith") }, m_Messages);
            AssertRegistryUnchanged();
        }

        [Fact]
        public void ExtensionProjectNeverStoredOrWithArchiveInActiveFolderShowsAlreadyRunning()
        {
            var actions = Create(false);
            actions.RunExtensionProject();
            // An empty archive suffices; the second call shows its presence in the active folder
            // still yields the same message.
            File.WriteAllText(Path.Combine(m_Folder, "tem_TemplateProject.zip"), string.Empty);

            actions.RunExtensionProject();

            Assert.Equal(new[] { Text("ExtensionProjectAlreadyRunning"), Text("ExtensionProjectAlreadyRunning") }, m_Messages);
            AssertRegistryUnchanged();
        }

        [Fact]
        public void SimulationShowsNotAvailableForBothActions()
        {
            // The archive is present, so simulation mode is the only reason left for refusing.
            File.WriteAllText(Path.Combine(m_Folder, "tem_TemplateProject.zip"), string.Empty);
            var actions = Create(true);

            actions.RunTemplateProject();
            actions.RunExtensionProject();

            Assert.Equal(new[] { Text("NotAvailableInSimulationMode"), Text("NotAvailableInSimulationMode") }, m_Messages);
            Assert.NotEqual("IntegratorSwapActiveProjectService", actions.GetType().Name);
            AssertRegistryUnchanged();
        }
    }
}
