/*
 * Starts a host process that loads the highest-versioned controller into its own application
 * domain and runs it in one of three launch modes on a background thread. Program.Main reads
 * command-line switches to install or uninstall a Windows service through ProjectInstaller, run as
 * that service, or launch in user-service or standalone mode. EntryPoint starts a thread into
 * EntryPointThread, whose _Launch loop reloads the controller each time the launch call returns
 * true. The loop ends when the call returns false or when Quit sets the shared State to Closing.
 * ProjectInstaller names the service and rewrites its command line so the installed service starts
 * with /service.
 */
namespace Bratavex.WebLocal
{
    using System;
    using System.Threading;
    using Net40Utils.ApplicationDomain;
    using Microsoft.Win32;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Bratavex.WebLocal.Controller.Interface;
    using Net40Utils.Communication;
    using Bratavex.WebLocal.Service;
    using System.Configuration.Install;
    using System.ServiceProcess;

    static public class EntryPoint
    {
        /// <summary>
        /// Holds the latest launch thread; each Launch method overwrites it.
        /// </summary>
        private static Thread t;
        public static void LaunchService() {
            t = new Thread(EntryPointThread.LaunchService);
            t.Start();
        }
        public static void LaunchServiceUserMode()
        {
            // Ending the user session calls Quit, which makes the launch loop stop instead of
            // reloading the controller.
            SystemEvents.SessionEnding +=
                delegate(object sender, SessionEndingEventArgs e)
                {
                    Quit();
                };
            t = new Thread(EntryPointThread.LaunchServiceUserMode);
            t.Start();
        }
        public static void LaunchAlone()
        {
            SystemEvents.SessionEnding +=
                delegate(object sender, SessionEndingEventArgs e)
                {
                    Quit();
                };
            t = new Thread(EntryPointThread.LaunchAlone);
            t.Start();
        }
        public static void Quit()
        {
            EntryPointThread.Quit();
        }
    }

    static internal class EntryPointThread
    {
        enum EntryPointState
        {
            Open,
            Closing,
            Closed
        }
        /// <summary>
        /// Shared between the launch thread and whichever thread calls Quit; Closing makes _Launch
        /// exit after the current action returns.
        /// </summary>
        static EntryPointState State = EntryPointState.Closed;
        static DomainInitializer<ControllerInterface> di;

        static void GetValidController(out Version version, out string DllPath)
        {
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Controller");
            var versions = Directory.GetDirectories(path).ToList().ConvertAll(delegate(string x)
            {
                Version tmp;
                if (!Version.TryParse(Path.GetFileName(x), out tmp))
                    return null;
                return tmp;
            }).Where(x => x != null).OrderByDescending(x => x).ToList();
            version = versions[0];
            DllPath = Path.Combine(path, versions[0].ToString());
        }
        static void GetValidControllerDebug(out Version version, out string DllPath)
        {
            version = new Version("1.0.0.0");
            DllPath = Path.Combine(new string[] { Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "..", "..", "Bratavex.WebLocal.Controller", "bin"});
        }
        static public void LaunchService()
        {
            _Launch(delegate(ControllerInterface controller)
            {
                return controller.LaunchService();
            });
        }
        static public void LaunchServiceUserMode()
        {
            _Launch(delegate(ControllerInterface controller)
            {
                return controller.LaunchServiceUserMode();
            });
        }
        static public void LaunchAlone()
        {
            _Launch(delegate(ControllerInterface controller)
            {
                return controller.LaunchAlone();
            });
        }
        static void _Launch(Func<ControllerInterface, bool> action)
        {
            // Each pass resolves the newest controller again, so a version folder added while
            // running is used on the next restart.
            while (State != EntryPointState.Closing)
            {
                State = EntryPointState.Open;
                Version version;
                string DllPath;
                GetValidController(out version, out DllPath);
                using (di = new DomainInitializer<ControllerInterface>(string.Format("ControllerV{0}", version.ToString()), Directory.GetFiles(DllPath, "*.dll").ToList(), null))
                {
                    // The action returns true to ask for a reload and false to stop for good.
                    if (!action(di.Instance))
                        State = EntryPointState.Closing;
                }
            }
            State = EntryPointState.Closed;
        }
        static public void Quit()
        {
            // State must be Closing before the controller is told to quit, so that when its launch
            // call returns the loop does not start it again.
            State = EntryPointState.Closing;
            di.Instance.Quit();
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            Arguments argv = new Arguments(args);
            // Switches are checked in this order and the first non-empty one wins; with none set,
            // the standalone mode runs.
            if (!string.IsNullOrEmpty(argv["Install"]))
            {
                // The empty /LogFile= value is replaced by a temp-folder path in
                // ProjectInstaller.Install.
                ManagedInstallerClass.InstallHelper(new[] { "/LogFile=", String.Format("/ServiceName={0}", argv["ServiceName"]), Assembly.GetExecutingAssembly().Location });
            }
            else if (!string.IsNullOrEmpty(argv["UnInstall"]))
            {
                ManagedInstallerClass.InstallHelper(new[] { "/u", "/LogFile=", String.Format("/ServiceName={0}", argv["ServiceName"]), Assembly.GetExecutingAssembly().Location });
            }
            else if (!string.IsNullOrEmpty(argv["Service"]))
            {
                ServiceBase.Run(new ServiceBase[] { new svcMain() });
            }
            else if (!string.IsNullOrEmpty(argv["ServiceUserMode"]))
            {
                EntryPoint.LaunchServiceUserMode();
            }
            else
            {
                EntryPoint.LaunchAlone();
            }
        }
    }
}
namespace Bratavex.WebLocal.Service
{
    using System;
    using System.ServiceProcess;
    using System.Configuration.Install;
    using System.Collections;
    using System.ComponentModel;
    using System.IO;

    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceInstaller _serviceInstaller;
        private ServiceProcessInstaller _serviceProcessInstaller;
        public ProjectInstaller()
        {
            // Installs the service to start automatically under the LocalSystem account.
            Installers.Add(_serviceInstaller = new ServiceInstaller { StartType = ServiceStartMode.Automatic });
            Installers.Add(_serviceProcessInstaller = new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
        }

        public override void Install(IDictionary stateSaver)
        {
            // With no servicename parameter, the default name is used for both service and display
            // name.
            _serviceInstaller.ServiceName = _serviceInstaller.DisplayName = string.IsNullOrEmpty(Context.Parameters["servicename"]) ? "Bratavex.WebLocal.Service" : Context.Parameters["servicename"];
            // Appends /service so an installed start takes the Service branch of Main, plus the
            // chosen /servicename.
            Context.Parameters["assemblypath"] = string.Format("\"{0}\" /service /servicename={1}", Context.Parameters["assemblypath"], _serviceInstaller.ServiceName);
            Context.Parameters["logfile"] = Path.Combine(Path.GetTempPath(), Path.GetFileName(Context.Parameters["logfile"]));
            base.Install(stateSaver);
        }

        public override void Uninstall(IDictionary savedState)
        {
            // Resolves the name the same way as Install so uninstall targets the same service.
            _serviceInstaller.ServiceName = _serviceInstaller.DisplayName = string.IsNullOrEmpty(Context.Parameters["servicename"]) ? "Bratavex.WebLocal.Service" : Context.Parameters["servicename"];
            base.Uninstall(savedState);
        }
    }
}
