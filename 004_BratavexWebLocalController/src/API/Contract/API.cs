/*
 * Declares the operations served for managing named apps and the controller itself: apps can be
 * queried, started, stopped, installed from Base64 data or uninstalled, and the controller can be
 * queried, reloaded or quit.
 */
using System;
using System.ServiceModel;
using Microsoft.Win32;
using Bratavex.WebLocal.App.Interface;
using Bratavex.WebLocal.Tools;
using Bratavex.WebLocal.Controller.App;

namespace Bratavex.WebLocal.Controller.API.Contract
{
    /// <summary>
    /// The values combine as bit flags, so an app that is both Installed and Running has the value
    /// 3, and Nothing is 0.
    /// </summary>
    [Flags]
    public enum AppStatus
    {
        Nothing = 0,
        Installed = 1,
        Running = 2,
    }

    /// <summary>
    /// Contract definition
    /// </summary>
    public interface IService
    {
        AppInfos AppGetInfos(string Name);
        AppInfos AppStart(string Name);
        AppInfos AppStop(string Name);
        AppInfos AppInstall(string Name, string Base64Data);
        AppInfos AppUninstall(string Name);

        ControllerInfos ControllerGetInfos();
        void ControllerReload();
        void ControllerQuit();
    }

}
