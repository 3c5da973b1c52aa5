/*
 * Startup entry point and static access points for the project's runtime objects. Main names the
 * thread, points the working folder at the assembly's directory and sends startup progress
 * messages. It then waits while a debugger-attach flag is set, creates the Globals instance,
 * checks whether the application may run and, if so, hands control to Go. Constructing Globals
 * first builds a tool manager for the base class, then writes fixed project and system settings
 * into the inherited settings fields. The static properties resolve the project's components
 * through GetObject<T> on each read, and the printer through the device manager service.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using Neo.ApplicationFramework.Interfaces;
using Neo.ApplicationFramework.Tools.MultiLanguage;
using Core.Api.Service;

namespace Neo.ApplicationFramework.Generated
{
    public class Globals : Common.Runtime.GlobalsBase
    {
        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(Globals));

        /// <summary>
        /// Runs once, before Globals is first used, and registers the provider for typeof(object).
        /// TypeDescriptor applies a provider to the given type and its derived types, so this
        /// covers type descriptor lookups for every type in the process.
        /// </summary>
        static Globals()
        {
            System.ComponentModel.TypeDescriptor.AddProvider(new Neo.ApplicationFramework.Common.TypeConverters.WPFToCFTypeDescriptionProvider(typeof(object)), typeof(object));
        }

        /// <summary>
        /// CreateToolManager runs as the base constructor argument, so the tool manager exists
        /// before any setting below is written. The body only assigns values and keeps no state of
        /// its own.
        /// </summary>
        public Globals() : base(CreateToolManager())
        {
            m_ProjectSettings.MainScreenTitle = "Project15";
            m_ProjectSettings.Topmost = false;
            m_ProjectSettings.StartupLocation = new System.Drawing.Point(0, 0);
            m_ProjectSettings.MaximizeOnStartup = false;
            m_ProjectSettings.MainScreenSize = new System.Drawing.Size(800, 600);
            m_ProjectSettings.BorderStyle = Neo.ApplicationFramework.Interfaces.ScreenBorderStyle.BorderLess;
            m_ProjectSettings.InputDelay = 2000;
            m_ProjectSettings.IsOnScreenKeyboardEnabled = true;
            m_ProjectSettings.KeyboardLayoutName = "US";
            m_ProjectSettings.TerminalGroup = 0;
            // Name/value pairs for the storage provider, passed with the provider name on the next
            // statement.
            var storageSettings1 = new System.Collections.Generic.List<Neo.ApplicationFramework.Storage.Settings.IStorageProviderSetting>
            {
                new Neo.ApplicationFramework.Tools.Storage.ProjectStorageProviderSetting( "BackupAtStartup",false),
                new Neo.ApplicationFramework.Tools.Storage.ProjectStorageProviderSetting( "MaxSize",0),
            };

            m_ProjectSettings.StorageProviderSettings = new Neo.ApplicationFramework.Tools.Storage.LocallyHostedProjectStorageProviderSettings("SQLite Database", storageSettings1, "");
            m_SystemSettings.AutomaticallyTurnOfBacklight = false;
            m_SystemSettings.BacklightTimeout = 900;
            m_SystemSettings.KeepBacklightOnIfNotifierWindowIsVisible = false;
            // An empty dictionary gives no COM port an explicit mode entry.
            var dictionary1 = new System.Collections.Generic.Dictionary<Neo.ApplicationFramework.Interfaces.ComPort, Neo.ApplicationFramework.Interfaces.PortMode>();
            m_SystemSettings.ComPortModes = dictionary1;
            m_SystemSettings.KeyBeep = true;
            m_SystemSettings.TimeZoneDisplayName = @"";
            m_SystemSettings.TimeZoneId = -1;
            m_SystemSettings.RegionLCID = 0;
            m_SystemSettings.AdjustForDaylightSaving = true;
            m_SystemSettings.FtpServerEnabled = false;
            m_SystemSettings.FtpServerAllowAnonymous = false;
            m_SystemSettings.FtpServerSdCardAccess = false;
            m_SystemSettings.FtpServerUsbAccess = false;
            m_SystemSettings.FtpServerDefaultDir = @"";
            m_SystemSettings.NTLMUser = @"";
            m_SystemSettings.NTLMPassword = @"";
            m_SystemSettings.VncServerEnabled = false;
            m_SystemSettings.VncTcpPort = 5900;
            m_SystemSettings.VncHttpTcpPort = 5800;
            m_SystemSettings.VncViewOnlyPassword = @"";
            m_SystemSettings.VncFullAccessPassword = @"";
            m_SystemSettings.IsKeyPanel = false;
            m_SystemSettings.AlarmButtonShowScreenTarget = @"";
            m_SystemSettings.ScreenRotationAngle = 0;
            m_SystemSettings.BeShellMenuPassword = @"";
            m_SystemSettings.ProjectGuid = new Guid("ea056b4e-8d32-46bd-a4c8-36f1eb33aef0");
        }

        /// <summary>
        /// Static because it runs inside the base constructor call, before the instance exists. The
        /// module file path is built from the application's startup path, so a StartupPath of
        /// "\App" gives "\App\Modules.cfgtool".
        /// </summary>
        private static Core.Api.Tools.IToolManager CreateToolManager()
        {
            Common.Runtime.CoreApplication coreApplication = new Common.Runtime.CoreApplication(false);
            var toolManager =
                new Core.Engine.Application.ApplicationEngineCe().CreateToolManager(true, coreApplication, System.IO.Path.Combine(coreApplication.StartupPath, "Modules.cfgtool"));
            return toolManager;
        }

        /// <summary>
        /// Looks up the device manager service on every read and asks it for its IPrinterDevice
        /// output device; nothing is cached here.
        /// </summary>
        public static Neo.ApplicationFramework.Interfaces.IPrinterDevice Printer1
        {
            get
            {
                var deviceManagerServiceCF = ServiceContainerCF.GetService<IDeviceManagerServiceCF>();

                return deviceManagerServiceCF.GetOutputDevice<IPrinterDevice>();
            }
        }

        /// <summary>
        /// Like the accessors that follow, this calls GetObject&lt;T&gt; on every read and leaves
        /// the lookup to the base class.
        /// </summary>
        public static Recipe1 Recipe1
        {
            get
            {
                return GetObject<Recipe1>();
            }
        }
        public static SntpClientRootComponent SntpClientRootComponent
        {
            get
            {
                return GetObject<SntpClientRootComponent>();
            }
        }
        public static Security Security
        {
            get
            {
                return GetObject<Security>();
            }
        }
        public static ProjectConfiguration ProjectConfiguration
        {
            get
            {
                return GetObject<ProjectConfiguration>();
            }
        }
        public static Tags Tags
        {
            get
            {
                return GetObject<Tags>();
            }
        }
        public static LicenseRootComponent LicenseRootComponent
        {
            get
            {
                return GetObject<LicenseRootComponent>();
            }
        }
        public static Expressions Expressions
        {
            get
            {
                return GetObject<Expressions>();
            }
        }
        public static MultipleLanguages MultipleLanguages
        {
            get
            {
                return GetObject<MultipleLanguages>();
            }
        }
        public static AlarmServer AlarmServer
        {
            get
            {
                return GetObject<AlarmServer>();
            }
        }
        /// <summary>
        /// Returns the screen's Adapter rather than the window itself; the lambda passed to Go in
        /// Main uses this property.
        /// </summary>
        public static Neo.ApplicationFramework.Interfaces.IScreenAdapter Screen1
        {
            get
            {
                return GetObject<Screen1>().Adapter;
            }
        }
        /// <summary>
        /// Makes relative file paths resolve against the application's folder instead of wherever
        /// the process was launched from; Main calls this before any files are loaded.
        /// </summary>
        private static void SetWorkingFolder()
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            }

        [STAThread]
        private static void Main(string[] args)
        {
            System.Threading.Thread.CurrentThread.Name = "NeoMainThread";

            InitializeBeHwApiLog();
            SetWorkingFolder();
            Common.Utilities.UserStartupMessage.SendUserStartupMessageToBeijerShell("Loading Files");

            if (!Measurement.StopWatchCF.Silent)
                Measurement.StopWatchCF.Send("Starting Project");

            Measurement.StopWatchCF.SetTimestamp("***** Project Startup Time *****");
            // Polls once a second and blocks startup for as long as the flag is set, so a debugger
            // can attach before Globals is constructed.
            while (Common.Utilities.ProcessExplorer.WaitForAttachDebugger)
            {
                System.Threading.Thread.Sleep(1000);
            }
            // Set before the instance is created, so the constructor and everything after it see
            // the final value.
            Common.Runtime.GlobalsBase.IsCompiledForCE = false;
            // Instance has to be assigned first, because the check on the next line reads it back
            // through GlobalsBase.Instance.
            Instance = new Globals();

            // If the check fails, Main returns without calling Go, and the project never starts.
            if (!Common.Runtime.GlobalsBase.Instance.CheckIfApplicationCanRun())
            {
                return;
            }
            // Go receives the assembly name, the module path, the command-line arguments, the
            // names of the root components, an empty string array and a factory for the startup
            // screen adapter.
            Instance.Go(Assembly.GetExecutingAssembly().FullName, typeof (Globals).Module.FullyQualifiedName, args, new string[] {
            "Tags", 
            "AlarmServer", 
            "MultipleLanguages", 
            "Expressions", 
            "LicenseRootComponent", 
            "ProjectConfiguration", 
            "Security", 
            "SntpClientRootComponent", 
            "Recipe1", 
            "ProjectImages"}, new String[] { }, () => Screen1);
        }
    }
}
