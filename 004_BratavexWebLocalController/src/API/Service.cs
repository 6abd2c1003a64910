/*
 * Implements the controller's API contract by resolving each app request to the app object keyed
 * by the calling browser session and the app name, then returning that app's current info. Every
 * app operation goes through one AppManager built over the Apps folder beside the running process.
 * Disposing the service stops all apps through that manager. Controller-level calls report
 * versions and start time, or forward reload and quit to the hosting controller.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Security.Cryptography;


using Bratavex.WebLocal.Tools;
using Bratavex.WebLocal.Controller.API.Contract;
using Bratavex.WebLocal.Controller.App;

namespace Bratavex.WebLocal.Controller.API
{
    public class Service : Contract.IService, IDisposable
    {
        readonly AppManager appManager;
        readonly IControllerInteract controller;
        /// <summary>
        /// Captured when the service is built and reported unchanged by ControllerGetInfos.
        /// </summary>
        readonly DateTime DateStart;

        public Service(IControllerInteract controller)
        {
            appManager = new AppManager(Path.Combine(CurrentProcess.Singleton.Path, "Apps"), controller);
            this.controller = controller;
            DateStart = DateTime.Now;
        }

        /// <summary>
        /// Read from the current request context, so it only has meaning inside a call that is
        /// being served.
        /// </summary>
        private static int BrowserSessionId { get { return Tools.WCF.BaseServiceHost.RequestContext.BrowserSessionId; } }

        public AppInfos AppGetInfos(string Name)                      { return appManager[BrowserSessionId, Name].GetInfos(); }
        public AppInfos AppStart(string Name)                         { var app = appManager[BrowserSessionId, Name]; app.Start(Tools.WCF.BaseServiceHost.RequestContext); return app.GetInfos(); }
        public AppInfos AppStop(string Name)                          { var app = appManager[BrowserSessionId, Name]; app.Stop(); return app.GetInfos(); }
        /// <summary>
        /// Install does nothing when the app folder already exists, so repeating it returns the
        /// existing app's info.
        /// </summary>
        public AppInfos AppInstall(string Name, string Base64Data)    { appManager.Install(Name, Base64Data); return appManager[BrowserSessionId, Name].GetInfos(); }
        /// <summary>
        /// Uninstall drops the app's session entries, so the indexer here creates a fresh entry for
        /// the caller and reports it as not installed.
        /// </summary>
        public AppInfos AppUninstall(string Name)                     { appManager.UnInstall(Name, BrowserSessionId); return appManager[BrowserSessionId, Name].GetInfos(); }
        public ControllerInfos ControllerGetInfos()                   { return new ControllerInfos() { ControllerVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(), ServiceVersion = CurrentProcess.Singleton.Version.ToString(), DateStart = DateStart}; }
        public void ControllerReload()                                { controller.Reload(); }
        /// <summary>
        /// With the Controller class as host, quit throws unless that controller was launched in a
        /// mode that allows quitting.
        /// </summary>
        public void ControllerQuit()                                  { controller.Quit(); }
        void IDisposable.Dispose()                                    { appManager.Dispose(); }
    }
}
