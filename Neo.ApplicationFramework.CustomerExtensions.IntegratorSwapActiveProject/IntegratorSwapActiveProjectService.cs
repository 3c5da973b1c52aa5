/*
 * Switches which project the machine starts by rewriting values under the project key in the local
 * machine registry, starting the chosen project's exe and then ending the current process.
 * RunTemplateProject needs the tem_TemplateProject.zip archive in the active project's folder: it
 * extracts newer entries into the TemplateProject folder under DefaultProjectPath, saves the
 * current ActiveProject as ExtensionProject, points ActiveProject at the template exe and starts
 * it. RunExtensionProject needs that archive to be absent and ExtensionProject to be stored, and
 * points ActiveProject back at the stored path. Both bodies run through the base class's
 * RunAsyncBlockUI with a progress text. If a precondition fails, a message box is shown and the
 * process keeps running. Paths read from the registry are cached in fields for the life of the
 * instance.
 */
using Core.Api.Platform;
using Core.Api.DI.PlatformFactory;
using Core.Api.ProjectOutput;
using Core.Api.Service;
using Core.Api.Utilities;
using Ionic.Zip;
using log4net;
using Neo.ApplicationFramework.CustomerExtensions.IntegratorSwapActiveProjectCF;
using Neo.ApplicationFramework.Interfaces;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Neo.ApplicationFramework.CustomerExtensions.IntegratorSwapActiveProject
{
    [CopyToOutput("Ionic.Zip.dll")]
    [PlatformFactory(typeof(IIntegratorSwapActiveProjectActions))]
    [PlatformFactoryUsage(TargetPlatform.GenericArchitecture)]
    internal sealed class IntegratorSwapActiveProjectService : IntegratorSwapActiveProjectServiceBase, IIntegratorSwapActiveProjectActions
    {
        /// <summary>
        /// Resolves the message box service lazily from the service container, so it is only
        /// created when a message is first shown.
        /// </summary>
        public IntegratorSwapActiveProjectService()
            : this(ServiceContainerCF.GetServiceLazy<IMessageBoxServiceCF>())
        { }

        private const string ProjectKey = @"SOFTWARE\Beijers\Project";
        private const string ActiveProjectRegistryKeyName = "ActiveProject";
        private const string ExtensionProjectRegistryKeyName = "ExtensionProject";
        private const string DefaultProjectPathRegistryKeyName = "DefaultProjectPath";
        private const string TemplateProjectFolderName = "TemplateProject";
        private const string ExtensionProjectFolderName = "ExtensionProject";

        private static readonly ILog Log = LogManager.GetLogger(typeof(IntegratorSwapActiveProjectService));

        public IntegratorSwapActiveProjectService(LazyCF<IMessageBoxServiceCF> messageBoxService)
        {
            m_MessageBoxService = messageBoxService;
        }

        public void RunTemplateProject()
        {
            RunAsyncBlockUI(() =>
            {
                if (PreconditionsSetForRunTemplateProject())
                {
                    // Must run before the registry update, because
                    // UpdateActiveProjectToTemplateProject reads project.ini from the template
                    // folder that this extraction fills.
                    UnzipProject(ActiveProjectPath, TemplateProjectPath);
                    UpdateActiveProjectToTemplateProject();

                    // Reached only after the template exe was started without an exception, so the
                    // running project ends and the new one takes over.
                    Environment.Exit(0);
                }
            }, IntegratorSwapActiveProjectTexts.ReplacingWithTemplateProject);
        }

        public void RunExtensionProject()
        {
            RunAsyncBlockUI(() =>
            {
                if (PreconditionsSetForRunExtensionProject())
                {
                    UpdateActiveProjectToExtensionProject();

                    Environment.Exit(0);
                }
            }, IntegratorSwapActiveProjectTexts.ReplacingWithExtensionProject);
        }

        private bool PreconditionsSetForRunTemplateProject()
        {
            // For an ActiveProject of C:\P\App.exe this checks C:\P\tem_TemplateProject.zip. With
            // an empty ActiveProjectPath the name stays relative to the current directory.
            if (File.Exists(Path.Combine(ActiveProjectPath, $"tem_{TemplateProjectFolderName}.zip")))
            {
                return true;
            }
            m_MessageBoxService.Value.Show(IntegratorSwapActiveProjectTexts.NoTemplateProjectToReplaceWith);
            return false;
        }

        private bool PreconditionsSetForRunExtensionProject()
        {
            // The inverse check: if the archive is in the active folder, the extension project is
            // the one running. So is it when no ExtensionProject was stored, because then the
            // template was never started in its place.
            if (!File.Exists(Path.Combine(ActiveProjectPath, $"tem_{TemplateProjectFolderName}.zip")) && ExtensionProjectRegistryKeyValue != null)
            {
                return true;
            }
            m_MessageBoxService.Value.Show(IntegratorSwapActiveProjectTexts.ExtensionProjectAlreadyRunning);
            return false;
        }

        private void UpdateActiveProjectToTemplateProject()
        {
            // Read before the key below is opened: a second handle on the same key, closed while
            // the first is open, leaves the first unusable on some registry implementations.
            var activeProjectRegistryKeyValue = ActiveProjectRegistryKeyValue;
            using (var lmKey = Microsoft.Win32.Registry.LocalMachine)
            using (var projectKey = lmKey.CreateSubKey(ProjectKey))
            {
                // Keeps the full exe path of the project being replaced, which RunExtensionProject
                // later writes back as ActiveProject.
                projectKey.SetValue(ExtensionProjectRegistryKeyName, activeProjectRegistryKeyValue);

                // For a DefaultProjectPath of D:\Projects and an exe name of App.exe this gives
                // D:\Projects\TemplateProject\App.exe.
                var templateProjectExePath = Path.Combine(TemplateProjectPath, TemplateProjectExeFileName);
                projectKey.SetValue(ActiveProjectRegistryKeyName, templateProjectExePath);

                // Starts the template while this process is still alive; the caller then exits.
                Process.Start(templateProjectExePath);
            }
        }

        private void UpdateActiveProjectToExtensionProject()
        {
            using (var lmKey = Microsoft.Win32.Registry.LocalMachine)
            using (var projectKey = lmKey.CreateSubKey(ProjectKey))
            {
                // Set: PreconditionsSetForRunExtensionProject lets no unset ExtensionProject through.
                var extensionProjectExePath = projectKey.GetValue(ExtensionProjectRegistryKeyName) as string;

                // ExtensionProject is left in the registry, so the stored path stays until the
                // template is started again and overwrites it.
                projectKey.SetValue(ActiveProjectRegistryKeyName, extensionProjectExePath);

                Process.Start(extensionProjectExePath);
            }
        }
        
        /// <summary>
        /// Extraction is incremental: an entry is written only if its file is missing or the
        /// entry's LastModified is later than the file's last write time. Files that are the same
        /// age or newer on disk are kept. The finally block hides the notification even when
        /// reading or extracting throws.
        /// </summary>
        private void UnzipProject (string activeProjectPath, string outputPath)
        {
            var notification = ShowNotification(IntegratorSwapActiveProjectTexts.UnzipTemplateProjects);
            try
            {
                using (var zip = ZipFile.Read(Path.Combine(activeProjectPath, $"tem_{TemplateProjectFolderName}.zip")))
                {
                    foreach (var zipEntry in zip)
                    {
                        var fileName = Path.Combine(outputPath, zipEntry.FileName);
                        if (!File.Exists(fileName) || zipEntry.LastModified > File.GetLastWriteTime(fileName))
                        {
                            zipEntry.Extract(outputPath, ExtractExistingFileAction.OverwriteSilently);
                        }
                    }
                }
            }
            finally
            {
                HideNotification(notification);
            }
            
        }

        /// <summary>
        /// Reads the whole of project.ini as UTF-16 text and treats it as a path, keeping only the
        /// part after the last separator. For example, C:\X\App.exe becomes App.exe. A non-empty
        /// result is cached, while an empty one is read again on the next call.
        /// </summary>
        private string TemplateProjectExeFileName
        {
            get
            {
                if (!string.IsNullOrEmpty(m_TemplateProjectExeFileName))
                {
                    return m_TemplateProjectExeFileName;
                }
                var projectIniFilePath = Path.Combine(TemplateProjectPath, "project.ini");
                m_TemplateProjectExeFileName = Path.GetFileName(File.ReadAllText(projectIniFilePath, Encoding.Unicode));
                return m_TemplateProjectExeFileName;
            }
        }

        private string ActiveProjectRegistryKeyValue
        {
            get
            {
                // CreateSubKey opens the key for writing and creates it if it is absent, so even
                // these reads need write access to the local machine hive.
                using (var lmKey = Microsoft.Win32.Registry.LocalMachine)
                using (var projectKey = lmKey.CreateSubKey(ProjectKey))
                {
                    // A missing value becomes an empty string, not null.
                    return projectKey.GetValue(ActiveProjectRegistryKeyName, string.Empty).ToString();
                }
            }
        }

        private string ExtensionProjectRegistryKeyValue
        {
            get
            {
                using (var lmKey = Microsoft.Win32.Registry.LocalMachine)
                using (var projectKey = lmKey.CreateSubKey(ProjectKey))
                {
                    // Null if ExtensionProject was never written.
                    return projectKey.GetValue(ExtensionProjectRegistryKeyName) as string;
                }
            }
        }

        private string ActiveProjectPath
        {
            get
            {
                if (!string.IsNullOrEmpty(m_ActiveProjectPath))
                {
                    return m_ActiveProjectPath;
                }
                using (var lmKey = Microsoft.Win32.Registry.LocalMachine)
                using (var projectKey = lmKey.CreateSubKey(ProjectKey))
                {
                    var activeProject = projectKey.GetValue(ActiveProjectRegistryKeyName, string.Empty).ToString();
                    // Keeps only the folder of the stored exe path, so C:\P\App.exe becomes C:\P.
                    // An unset value gives an empty string, which is not cached and is read again
                    // on the next call.
                    m_ActiveProjectPath = string.IsNullOrEmpty(activeProject) ? string.Empty : Path.GetDirectoryName(activeProject);
                }
                return m_ActiveProjectPath;
            }
        }

        private string DefaultProjectPath
        {
            get
            {
                if (!string.IsNullOrEmpty(m_DefaultProjectPath))
                {
                    return m_DefaultProjectPath;
                }
                using (var lmKey = Registry.LocalMachine)
                using (var projectKey = lmKey.CreateSubKey(ProjectKey))
                {
                    // A missing value gives an empty string, which is not cached.
                    // TemplateProjectPath then becomes just TemplateProject, relative to the
                    // current directory.
                    m_DefaultProjectPath = projectKey.GetValue(DefaultProjectPathRegistryKeyName, string.Empty).ToString();
                }
                return m_DefaultProjectPath;
            }
        }

        private string TemplateProjectPath
        {
            get
            {
                return Path.Combine(DefaultProjectPath, TemplateProjectFolderName);
            }
        }

        private readonly LazyCF<IMessageBoxServiceCF> m_MessageBoxService;
        private string m_ActiveProjectPath;
        private string m_DefaultProjectPath;
        private string m_TemplateProjectExeFileName;
    }
}
