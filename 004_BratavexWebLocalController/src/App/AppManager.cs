/*
 * Manages installed apps on disk and their running instances, with one App object per pair of
 * lowercased app name and browser session. Installing unpacks a base64 zip into a folder under
 * AppDir, and an app counts as installed exactly when that folder exists. Starting an app either
 * loads it into its own application domain listening on a free loopback port or, when the loaded
 * app demands it, hands it to a per-session user-mode process through UserModeController. A
 * 30-second timer stops apps whose last ping is older than their lifetime. In a quittable
 * controller running in a nonzero session, the same timer also quits the controller after
 * consecutive ticks with no app running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;

using ICSharpCode.SharpZipLib.Zip;

using Bratavex.WebLocal.Tools;
using Bratavex.WebLocal.Controller.App.AppProxy;
using Bratavex.WebLocal.Controller.API.Contract;

namespace Bratavex.WebLocal.Controller.App
{
    public class AppManager : IDisposable
    {
        readonly IControllerInteract controller;

        /// <summary>
        /// Dictionary key for App entries; names are compared in lowercase, so "Foo" and "foo" in
        /// one session share an entry.
        /// </summary>
        public class AppKey
        {
            public string AppName { get; private set; }
            public int SessionId { get; private set; }

            public AppKey(string AppName, int SessionId)
            {
                // Empty names and names with characters that are invalid in paths throw
                // ArgumentException before any lookup or file access.
                if (string.IsNullOrEmpty(AppName))
                    throw new ArgumentException("Empty AppName");
                if (AppName.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                    throw new ArgumentException("Invalid AppName");

                this.AppName = AppName.ToLowerInvariant();
                this.SessionId = SessionId;
            }

            public bool SameAppName(string value) { return value != null && AppName == value.ToLowerInvariant(); }
            /// <summary>
            /// Equal keys have equal lowercased names and session ids, so their XOR-combined hashes
            /// match, as Equals requires.
            /// </summary>
            public override int GetHashCode()     { return AppName.GetHashCode() ^ SessionId.GetHashCode(); }
            public override bool Equals(object obj) 
            {
                AppKey key = obj as AppKey;
                if ( ! AppName.Equals(key.AppName)) return false;
                if ( ! SessionId.Equals(key.SessionId)) return false;
                return true; 
            }
        }

        /// <summary>
        /// One app as seen from one browser session: it either owns an application domain (diProxy)
        /// or, once UserMode is set, forwards its calls to that session's user-mode process.
        /// </summary>
        public class App
        {
            AppKey Key;
            AppManager Manager;

            Uri Uri;
            Uri UriEvent;
            API.Contract.AppInfos.Method[] ListMethod;
            /// <summary>
            /// Minutes without a ping before CheckTimeLimit stops the app.
            /// </summary>
            int AppLifetime;

            Net40Utils.ApplicationDomain.DomainInitializer<AppProxy.Proxy> diProxy;
            const int DefaultAppLifetime = 20;

            private App() { UserMode = false; }
            public static App Create(AppKey Key, AppManager Manager)
            {
                return new App() { Key = Key, Manager = Manager };
            }

            /// <summary>
            /// Only the in-domain path sets diProxy, so an app in user mode never reports Running
            /// from here; its status comes from the user-mode process.
            /// </summary>
            bool IsRunning { get { return diProxy != null; } }
            /// <summary>
            /// Set only when the loaded app asks for user mode and never cleared, so later calls on
            /// this App keep going to the user-mode process.
            /// </summary>
            bool UserMode { get; set; }

            public API.Contract.AppInfos GetInfos()
            {
                Func<AppStatus> getAppStatus = () =>
                {
                    AppStatus appStatus = AppStatus.Nothing;
                    if (Manager.IsInstalled(Key.AppName))
                        appStatus |= AppStatus.Installed;

                    if (IsRunning)
                        appStatus |= AppStatus.Running;
                    return appStatus;
                };

                if (UserMode)
                {
                    // Null when the session has no user-mode process; in that case only the local
                    // installed flag is reported.
                    API.Contract.AppInfos infos = Manager.userModeController.AppGetInfos(Key.AppName, Key.SessionId);
                    return infos ?? new API.Contract.AppInfos() { Status = getAppStatus() };
                }

                API.Contract.AppInfos ret = new API.Contract.AppInfos() { Status = getAppStatus() };
                // A stopped app reports status only, and its address, methods and lifetime from
                // the last run are left out.
                if ( ! IsRunning)
                    return ret;

                ret.Uri = Uri;
                ret.UriEvent = UriEvent;
                ret.ListMethod = ListMethod;
                ret.AppLifetime = AppLifetime;

                return ret;
            }

            void StartUserMode(Tools.WCF.BaseServiceHost.RequestContextHelper rch)
            {
                var infos = Manager.userModeController.AppStart(Key.AppName, rch);
                Uri = infos.Uri;
                ListMethod = infos.ListMethod;
                UriEvent = infos.UriEvent;
                // A missing lifetime becomes 0 here; unlike the in-domain path, no default is
                // substituted.
                AppLifetime = infos.AppLifetime != null ? infos.AppLifetime.Value : 0;
            }

            public void Start(Tools.WCF.BaseServiceHost.RequestContextHelper rch)
            {
                // Starting an app that isn't installed does nothing, and the caller sees this in
                // the returned status.
                if ( ! Manager.IsInstalled(Key.AppName))
                    return;

                // A running app keeps its domain: a second one would be left running unstopped.
                if (IsRunning)
                    return;

                if (UserMode)
                {
                    StartUserMode(rch);
                    return;
                }

                // Each start gets a domain named after the app, loaded with the assembly that
                // holds the proxy type.
                diProxy = new Net40Utils.ApplicationDomain.DomainInitializer<AppProxy.Proxy>(string.Format("App_{0}", Key.AppName),
                                                                                             new List<string>() { typeof(Bratavex.WebLocal.Controller.App.AppProxy.AppProxyHerited).Assembly.Location },
                                                                                             null);

                Proxy.AppMethod[] appMethodArray;
                int appLifeTime;

                // A new GUID per start gives each run its own URL path, such as
                // Bratavex.WebLocal/Apps/<guid>.
                string AbsPath = string.Format(Controller.PathApp, Guid.NewGuid().ToString());
                // A domain whose app fails to load is unloaded, so the app is not reported as running.
                try
                {
                    // The interface assembly is loaded from this controller's folder before Init,
                    // which reads the app from its install folder and returns its methods and
                    // requested lifetime.
                    diProxy.Instance.LoadInterfaceAssembly(Path.GetFileName(typeof(Bratavex.WebLocal.App.Interface.AppInterface).Assembly.Location), 
                                                           Path.GetDirectoryName(typeof(AppManager).Assembly.Location), 
                                                           Manager.GetAppPath(Key.AppName));
                    diProxy.Instance.Init(Key.AppName, Manager.GetAppPath(Key.AppName), out appMethodArray, out appLifeTime);
                }
                catch
                {
                    diProxy.Dispose();
                    diProxy = null;
                    throw;
                }
                // The app asked to run in the user's own session, so the domain is discarded and
                // the start is redone through a user-mode process.
                if (diProxy.Instance.ForceUserMode)
                {
                    diProxy.Dispose();
                    diProxy = null;
                    UserMode = true;
                    StartUserMode(rch);
                    return;
                }

                // Each app's domain listens on a free local port of its own: a port is held by one domain.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // The probe listener is released before the domain starts, so the port is free for
                // the domain to bind.
                listener.Stop();
                diProxy.Instance.Start(Key.AppName, Manager.controller.Scheme, Port, AbsPath);
                Uri = new UriBuilder(Manager.controller.Scheme, "localhost", Port, AbsPath).Uri;
                ListMethod = appMethodArray.Select(x => new API.Contract.AppInfos.Method() { Name = x.Name, InputParameters = x.InputParameters }).ToArray();
                UriEvent = new UriBuilder(Manager.controller.Scheme, "localhost", Port, AbsPath + "/e-v-e-n-t").Uri;
                // An app that reports a lifetime of 0 gets the default of 20 minutes.
                AppLifetime = appLifeTime == 0 ? DefaultAppLifetime : appLifeTime;
            }
            public void Stop()
            {
                // A user-mode stop is forwarded even though no local domain exists; it does
                // nothing if the session has no user-mode process.
                if (UserMode)
                {
                    Manager.userModeController.AppStop(Key.AppName, Key.SessionId);
                    return;
                }

                if ( ! IsRunning)
                    return;

                try
                {
                    diProxy.Instance.Stop();
                    diProxy.Dispose();
                }
                finally
                {
                    // Cleared even if stopping throws, so the app is no longer reported as
                    // running.
                    diProxy = null;
                }
            }
            public void CheckTimeLimit()
            {
                if (UserMode)
                    return;

                if ( ! IsRunning)
                    return;

                // DatePing is read from the app's domain; with a lifetime of 20, an app whose last
                // ping is 21 minutes old is stopped on the next tick.
                if (DateTime.Now - diProxy.Instance.DatePing > new TimeSpan(0, AppLifetime, 0))
                {
                    LogHelper.WriteActivity("AppLifetime limit reached (SessionId : {0} ; AppName : {1})", CurrentProcess.Singleton.SessionId, Key.AppName);
                    Stop();
                }
            }
        }




        /// <summary>
        /// Shared between request threads and the timer callback; every read and write locks it.
        /// </summary>
        readonly Dictionary<AppKey, App> dApp;
        public readonly string AppDir;

        /// <summary>
        /// Timer period in milliseconds, giving one tick every 30 seconds.
        /// </summary>
        const int CheckTimeLimitDelay = 30 * 1000;
        /// <summary>
        /// Idle ticks allowed before quitting; the counter must exceed this value, so two
        /// consecutive idle ticks trigger the quit.
        /// </summary>
        const int NbCyclesBeforeShutdown = 1;
        int NbCyclesWithoutRunningApp;

        readonly Timer timer;
        readonly UserModeController userModeController;

        public AppManager(string AppDir, IControllerInteract controller)
        {
            this.controller = controller;

            dApp = new Dictionary<AppKey, App>();
            userModeController = new UserModeController(controller);
            // The first tick fires 30 seconds after construction and then every 30 seconds, with
            // callbacks running on thread-pool threads.
            timer = new Timer(obj => CheckTimeLimit(), null, CheckTimeLimitDelay, CheckTimeLimitDelay);

            this.AppDir = AppDir;
            if ( ! Directory.Exists(AppDir))
                Directory.CreateDirectory(AppDir);
        }

        /// <summary>
        /// Gets or creates the entry for the pair; entries are created even for names never
        /// installed and remain until UnInstall removes them.
        /// </summary>
        public App this[int BrowserSessionId, string AppName]
        {
            get
            {
                App app;
                AppKey appKey = new AppKey(AppName, BrowserSessionId);
                lock (dApp)
                    if ( ! dApp.TryGetValue(appKey, out app))
                        dApp.Add(appKey, app = App.Create(appKey, this));

                return app;
            }
        }

        string GetAppPath(string AppName)
        {
            string AppPath = Path.Combine(AppDir, AppName.ToLowerInvariant());
            // Rejects names that resolve outside AppDir: with AppDir C:\svc\Apps, "..\other" gives
            // C:\svc\other and "." gives C:\svc\Apps itself, and both throw.
            if ( ! IsInsideDirectory(AppDir, AppPath))
                throw new ArgumentException("Invalid AppName");
            return AppPath;
        }

        private static bool IsInsideDirectory(string baseDir, string path)
        {
            // The trailing separator keeps a sibling such as C:\svc\AppsOld from matching the
            // prefix C:\svc\Apps.
            string fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        bool IsInstalled(string AppName)
        {
            return Directory.Exists(GetAppPath(AppName));
        }
        public void Install(string AppName, string base64Data)
        {
            // An existing install is kept as it is, so reinstalling requires UnInstall first.
            if (IsInstalled(AppName))
                return;

            // Extraction goes to a temporary GUID folder that is moved into place only after all
            // entries are written, so IsInstalled never sees a half-extracted app.
            string TempDir = Path.Combine(AppDir, Guid.NewGuid().ToString());
            Directory.CreateDirectory(TempDir);

            using (MemoryStream ms = new MemoryStream())
            {
                // Base64 text is decoded as it is written, leaving the raw zip bytes in ms;
                // Position is then reset so the reader starts at the beginning.
                StreamWriter sw = new StreamWriter(new CryptoStream(ms, new FromBase64Transform(), CryptoStreamMode.Write));
                sw.Write(base64Data);
                sw.Flush();
                ms.Position = 0;

                // A static SharpZipLib setting that controls how entry names are decoded, shared
                // by every zip reader in the process.
                ZipConstants.DefaultCodePage = 1252;
                try
                {
                    using (ZipInputStream zipStream = new ZipInputStream(ms))
                    {
                        ZipEntry theEntry;
                        while ((theEntry = zipStream.GetNextEntry()) != null)
                        {
                            // Directory entries are skipped, and folders are created from each
                            // file's path instead.
                            if (theEntry.IsFile)
                            {
                                string AbsFile = Path.Combine(TempDir, theEntry.Name);
                                // An entry such as ..\x.dll resolves outside TempDir and aborts
                                // the whole install.
                                if ( ! IsInsideDirectory(TempDir, AbsFile))
                                    throw new InvalidDataException("Invalid entry name in archive: " + theEntry.Name);
                                string dirName = Path.GetDirectoryName(AbsFile);
                                if (!Directory.Exists(dirName))
                                    Directory.CreateDirectory(dirName);

                                using (FileStream streamWriter = new FileStream(AbsFile, FileMode.Create))
                                {
                                    byte[] data = new byte[4096];
                                    int size;
                                    while ((size = zipStream.Read(data, 0, data.Length)) > 0)
                                        streamWriter.Write(data, 0, size);
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Any failure deletes the partial extraction and rethrows, so no app folder is
                    // left behind.
                    Directory.Delete(TempDir, true);
                    throw;
                }
            }

            // GetAppPath checks the name again here, after extraction has finished.
            Directory.Move(TempDir, GetAppPath(AppName));
        }
        public void UnInstall(string AppName, int CallerSessionId)
        {
            List<AppKey> lKeyToRemove = new List<AppKey>();
            List<KeyValuePair<AppKey, App>> lApp;
            lock (dApp)
                lApp = dApp.ToList();
            // Every session's entry for the name is visited; taking a snapshot first lets Stop and
            // GetInfos run without holding the lock.
            lApp.FindAll(kvp => kvp.Key.SameAppName(AppName)).ForEach(kvp =>
            {
                // If the app is running in another session, the uninstall is blocked: entries
                // already visited stay stopped but keep their keys, and the folder is not deleted.
                if (kvp.Key.SessionId != CallerSessionId && kvp.Value.GetInfos().Status.HasFlag(AppStatus.Running))
                    throw new Exception("App in use in session " + kvp.Key.SessionId);

                kvp.Value.Stop();
                lKeyToRemove.Add(kvp.Key);
            });

            string AppPath = GetAppPath(AppName);
            if (Directory.Exists(AppPath))
                Directory.Delete(AppPath, true);

            // Removed keys get fresh entries on their next lookup.
            lock (dApp)
                lKeyToRemove.ForEach(key => dApp.Remove(key));
        }

        /// <summary>
        /// Timer callback: it stops expired apps from a snapshot, so Stop runs outside the lock.
        /// </summary>
        void CheckTimeLimit()
        {
            List<App> lApp;
            lock (dApp)
                lApp = dApp.Values.ToList();
            lApp.ForEach(app => app.CheckTimeLimit());

            // Hack user mode controler
            if (controller.CanQuit && CurrentProcess.Singleton.SessionId > 0)
            {
                // Counting applies only to a controller launched with quitting allowed and running
                // in a nonzero session; a running app in any session resets the count.
                lock (dApp)
                    lApp = dApp.Values.ToList();
                if (lApp.Exists(x => x.GetInfos().Status.HasFlag(AppStatus.Running)))
                    NbCyclesWithoutRunningApp = 0;
                else
                    NbCyclesWithoutRunningApp++;

                // With the limit of 1, idle ticks at 30 and 60 seconds raise the count to 2 and
                // quit the controller.
                if (NbCyclesWithoutRunningApp > NbCyclesBeforeShutdown)
                {
                    LogHelper.WriteActivity("Controller time limit without application reached (SessionId : {0})", CurrentProcess.Singleton.SessionId);
                    controller.Quit();
                }
            }
        }

        /// <summary>
        /// Disposing the timer first stops further ticks; then every app is stopped, and user-mode
        /// processes are asked to quit or are killed.
        /// </summary>
        public void Dispose()
        {
            timer.Dispose();
            lock (dApp)
                dApp.Values.ToList().ForEach(app => app.Stop());
            userModeController.Dispose();
        }
    }
}
