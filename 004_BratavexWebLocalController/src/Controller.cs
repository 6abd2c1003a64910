/*
 * Hosts the controller API and blocks until it is told to quit or reload. Each launch mode chooses
 * a JSON or SOAP host and a URL path. The service and standalone modes serve the shared controller
 * path, while user mode serves a path built from its own process id, which is where
 * UserModeController connects. Port and scheme come from the named service's Parameters key in the
 * machine registry, falling back to defaults. Launch returns true to request a reload and false to
 * quit, as set by whichever quit method released the wait.
 */
using System;
using System.ServiceModel;
using System.Threading;

using Microsoft.Win32;

using Net40Utils.Communication;

using Bratavex.WebLocal.Controller.API;
using Bratavex.WebLocal.Controller.API.Contract;
using Bratavex.WebLocal.Controller.Interface;
using Bratavex.WebLocal.Tools;
using Bratavex.WebLocal.Tools.WCF;


namespace Bratavex.WebLocal.Controller
{
    public class Controller : ControllerInterface, IControllerInteract
    {
        public enum ServiceHostType
        {
            JSON,
            SOAP
        }

        public const string PathBase = "Bratavex.WebLocal";
        public const string PathController = PathBase + "/Controller";
        /// <summary>
        /// Formatted with a process id, giving each user-mode controller its own path on the shared
        /// port.
        /// </summary>
        public const string PathControllerUserModeFormat = PathBase + "/ControllerUserMode/ProcessId{0}";
        /// <summary>
        /// Formatted with a new GUID on each app start.
        /// </summary>
        public const string PathApp = PathBase + "/Apps/{0}";

        private Arguments _commandLineArgs = null;
        private Arguments CommandLineArgs { get { return _commandLineArgs ?? (_commandLineArgs = new Arguments(Environment.GetCommandLineArgs())); } }
        /// <summary>
        /// Read from the command line; user-mode processes receive it as /ServiceName=.
        /// </summary>
        public string ServiceName { get { return CommandLineArgs["servicename"]; } }

        private int _port;
        private static string DefaultScheme = "http";
        private static int DefaultPort = 4719;

        /// <summary>
        /// Cached after the first read, with 0 meaning not yet read, so a stored value of 0 is
        /// looked up again on every access.
        /// </summary>
        public int Port { get { return _port != 0 ? _port : _port = GetParameterValue("ClientPort", DefaultPort); } }
        private string _scheme;
        public string Scheme { get { return _scheme != null ? _scheme : _scheme = GetParameterValue("ClientScheme", DefaultScheme); } }

        private T GetParameterValue<T>(string valueName, T defaultValue)
        {
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(string.Format(@"System\CurrentControlSet\Services\{0}\Parameters", ServiceName)))
            {
                object value = null;
                if (regKey != null)
                    value = regKey.GetValue(valueName);

                // A missing key or value gives the default; a stored value whose type isn't T
                // throws InvalidCastException.
                return value != null ? (T)value : defaultValue;
            }
        }
        /// <summary>
        /// True only in user mode and standalone mode; the installed service can reload but cannot
        /// quit through the API.
        /// </summary>
        public bool CanQuit { get; private set; }

        public override bool LaunchService()                                                                  { return Launch(ServiceHostType.JSON, PathController); }
        public override bool LaunchServiceUserMode()                                                          { CanQuit = true; return Launch(ServiceHostType.SOAP, string.Format(PathControllerUserModeFormat, CurrentProcess.Singleton.PID)); }
        public override bool LaunchAlone()                                                                    { CanQuit = true; return Launch(ServiceHostType.JSON, PathController); }
        /// <summary>
        /// Base-class quit ends Launch with a reload request, the same as Reload.
        /// </summary>
        public override void Quit()                                                                           { quitReload = true; mreQuit.Set(); }
        /// <summary>
        /// Throws unless quitting is allowed; otherwise Launch returns false.
        /// </summary>
        void IControllerInteract.Quit()                                                                       { if ( ! CanQuit) throw new Exception("Invalid operation"); quitReload = false; mreQuit.Set(); }
        void IControllerInteract.Reload()                                                                     { quitReload = true; mreQuit.Set(); }

        private ManualResetEvent mreQuit;
        private bool quitReload;

        private bool Launch(ServiceHostType serviceHostType, string Path)
        {
            // Logs unhandled exceptions from any thread; a thrown object that isn't an Exception
            // is logged as a placeholder exception.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => LogHelper.WriteError(typeof(Controller).Name, e.ExceptionObject as Exception ?? new Exception("Not an exception"));

            // Disposing the service after the wait stops every app the manager still runs.
            using (API.Service ApiService = new Service(this))
            {
                BaseServiceHost BaseServiceHost = null;
                var ctx = new BaseServiceHost.Context(typeof(API.Contract.IService), ApiService, Scheme, Port, Path);
                switch (serviceHostType)
                {
                    case ServiceHostType.JSON: BaseServiceHost = new JSONServiceHost(ctx); break;
                    case ServiceHostType.SOAP: BaseServiceHost = new SOAPServiceHost(ctx); break;
                }

                // The field is set before the host opens, so a Quit or Reload arriving through the
                // API can signal it.
                using (ManualResetEvent mreQuit = this.mreQuit = new ManualResetEvent(false))
                {
                    BaseServiceHost.Open();
                    LogHelper.WriteActivity("Controller started (SessionId : {0})", CurrentProcess.Singleton.SessionId);

                    try
                    {
                        mreQuit.WaitOne();
                    }
                    finally
                    {
                        // The host closes even if waiting fails, before the service and its apps
                        // are disposed.
                        BaseServiceHost.Close();
                        LogHelper.WriteActivity("Controller closed (SessionId : {0})", CurrentProcess.Singleton.SessionId);
                    }
                }
            }

            return quitReload;
        }
    }
}
