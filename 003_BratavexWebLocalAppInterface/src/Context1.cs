/*
 * Declares the version info exposed to an app and the per-call caller context, with a service-side
 * extension that adds impersonation and process launching.
 */
using System;
using System.Diagnostics;

namespace Bratavex.WebLocal.App.Interface
{
    public interface IContext1
    {
        Version ControllerVersion { get; }
        Version ServiceVersion { get; }
    }

    public interface IContextCaller1
    {
        int BrowserSessionId { get; }
        string ClientInstanceKey { get; }
        bool IsClientInstanceAlive(int Timeout);
        T GetEvent<T>();
    }

    public interface IContextServiceCaller1 : IContextCaller1
    {
        IDisposable GetImpersonateObject();
        Process LaunchProcess(string CommandLine);
    }
}
