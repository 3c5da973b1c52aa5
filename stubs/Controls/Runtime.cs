// Stand-in for the panel runtime's application root and start-up helpers
// (Neo.ApplicationFramework.Common.Runtime, .Common.Utilities, .Common.TypeConverters, .Measurement,
// Core.Engine.Application): it keeps the settings a generated project sets, creates its components
// and opens its startup screen.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using Core.Api.Tools;
using Neo.ApplicationFramework.Interfaces;
using Neo.ApplicationFramework.Tools.Storage;

namespace Neo.ApplicationFramework.Common.Runtime
{
    public class ProjectSettings
    {
        public string MainScreenTitle { get; set; }
        public bool Topmost { get; set; }
        public System.Drawing.Point StartupLocation { get; set; }
        public bool MaximizeOnStartup { get; set; }
        public System.Drawing.Size MainScreenSize { get; set; }
        public ScreenBorderStyle BorderStyle { get; set; }
        public int InputDelay { get; set; }
        public bool IsOnScreenKeyboardEnabled { get; set; }
        public string KeyboardLayoutName { get; set; }
        public int TerminalGroup { get; set; }
        public LocallyHostedProjectStorageProviderSettings StorageProviderSettings { get; set; }
    }

    public class SystemSettings
    {
        public bool AutomaticallyTurnOfBacklight { get; set; }
        public int BacklightTimeout { get; set; }
        public bool KeepBacklightOnIfNotifierWindowIsVisible { get; set; }
        public Dictionary<ComPort, PortMode> ComPortModes { get; set; }
        public bool KeyBeep { get; set; }
        public string TimeZoneDisplayName { get; set; }
        public int TimeZoneId { get; set; }
        public int RegionLCID { get; set; }
        public bool AdjustForDaylightSaving { get; set; }
        public bool FtpServerEnabled { get; set; }
        public bool FtpServerAllowAnonymous { get; set; }
        public bool FtpServerSdCardAccess { get; set; }
        public bool FtpServerUsbAccess { get; set; }
        public string FtpServerDefaultDir { get; set; }
        public string NTLMUser { get; set; }
        public string NTLMPassword { get; set; }
        public bool VncServerEnabled { get; set; }
        public int VncTcpPort { get; set; }
        public int VncHttpTcpPort { get; set; }
        public string VncViewOnlyPassword { get; set; }
        public string VncFullAccessPassword { get; set; }
        public bool IsKeyPanel { get; set; }
        public string AlarmButtonShowScreenTarget { get; set; }
        public int ScreenRotationAngle { get; set; }
        public string BeShellMenuPassword { get; set; }
        public Guid ProjectGuid { get; set; }
    }

    /// <summary>
    /// Writes the actions a user takes to the trace.
    /// </summary>
    public class AuditTrailService
    {
        public void LogAction(string objectName, string eventName, string actionName, string target, string value)
        {
            Trace.WriteLine(string.Join(" ", objectName, eventName, actionName, target, value));
        }
    }

    public class CoreApplication
    {
        public CoreApplication(bool isCompiledForCE)
        {
            StartupPath = AppDomain.CurrentDomain.BaseDirectory;
        }

        public string StartupPath { get; private set; }
    }

    /// <summary>
    /// The application root of a panel project: its settings, its components (each created once)
    /// and its start.
    /// </summary>
    public abstract class GlobalsBase
    {
        private static readonly Dictionary<Type, object> s_Objects = new Dictionary<Type, object>();

        protected readonly ProjectSettings m_ProjectSettings = new ProjectSettings();
        protected readonly SystemSettings m_SystemSettings = new SystemSettings();

        protected GlobalsBase(IToolManager toolManager)
        {
            ToolManager = toolManager;
        }

        public static GlobalsBase Instance { get; protected set; }

        public static bool IsCompiledForCE { get; set; }

        public static AuditTrailService AuditTrailService { get; } = new AuditTrailService();

        public IToolManager ToolManager { get; private set; }

        public ProjectSettings ProjectSettings => m_ProjectSettings;

        public SystemSettings SystemSettings => m_SystemSettings;

        protected static void InitializeBeHwApiLog()
        {
        }

        /// <summary>
        /// The project's component of the type, created on the first call.
        /// </summary>
        public static T GetObject<T>()
        {
            return (T)GetObject(typeof(T));
        }

        private static object GetObject(Type type)
        {
            lock (s_Objects)
            {
                object value;
                if (!s_Objects.TryGetValue(type, out value))
                {
                    value = Activator.CreateInstance(type);
                    s_Objects.Add(type, value);
                }

                return value;
            }
        }

        public bool CheckIfApplicationCanRun()
        {
            return true;
        }

        /// <summary>
        /// Creates the named components that the project's assembly holds, then runs the WPF
        /// application with the startup screen as its main window.
        /// </summary>
        public void Go(string assemblyName, string moduleName, string[] args, string[] componentNames, string[] additionalNames, Func<IScreenAdapter> startupScreen)
        {
            var assembly = Assembly.Load(assemblyName);
            foreach (var name in componentNames)
            {
                var type = assembly.GetType(GetType().Namespace + "." + name);
                if (type != null)
                {
                    GetObject(type);
                }
            }

            var application = new Application();
            startupScreen().Show();
            application.Run();
        }
    }
}

namespace Neo.ApplicationFramework.Common.Utilities
{
    public static class UserStartupMessage
    {
        public static void SendUserStartupMessageToBeijerShell(string message)
        {
            Trace.WriteLine(message);
        }
    }

    public static class ProcessExplorer
    {
        public static bool WaitForAttachDebugger => false;
    }
}

namespace Neo.ApplicationFramework.Common.TypeConverters
{
    /// <summary>
    /// Describes types as the provider already registered for them does.
    /// </summary>
    public class WPFToCFTypeDescriptionProvider : TypeDescriptionProvider
    {
        public WPFToCFTypeDescriptionProvider(Type type)
            : base(TypeDescriptor.GetProvider(type))
        {
        }
    }
}

namespace Neo.ApplicationFramework.Measurement
{
    public static class StopWatchCF
    {
        public static bool Silent => true;

        public static void Send(string message)
        {
            Trace.WriteLine(message);
        }

        public static void SetTimestamp(string message)
        {
            Trace.WriteLine(DateTime.Now.ToString("O") + " " + message);
        }
    }
}

namespace Core.Engine.Application
{
    using Neo.ApplicationFramework.Common.Runtime;

    public class ApplicationEngineCe
    {
        public IToolManager CreateToolManager(bool isRuntime, CoreApplication coreApplication, string configurationFile)
        {
            return new ToolManager(configurationFile);
        }
    }

    /// <summary>
    /// Holds the tool configuration file a project names; it loads no tools.
    /// </summary>
    public class ToolManager : IToolManager
    {
        public ToolManager(string configurationFile)
        {
            ConfigurationFile = configurationFile;
        }

        public string ConfigurationFile { get; private set; }
    }
}
