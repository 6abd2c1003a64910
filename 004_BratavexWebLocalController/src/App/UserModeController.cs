/*
 * Starts and tracks one user-mode controller process per browser session and forwards app calls to
 * it over a SOAP channel. A process is found by matching its session id to the caller's session.
 * When none exists, AppStart launches this same executable under the session user's token and
 * waits until its endpoint answers. Every lookup first prunes processes that have exited or
 * stopped responding, killing them, and disposing asks each live process to quit and kills any
 * that can't be reached.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;

using Bratavex.WebLocal.Tools;
using CallerContext = Bratavex.WebLocal.Tools.CallerContext;

namespace Bratavex.WebLocal.Controller.App
{
    public class UserModeController : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Live user-mode processes, at most one per session as added by GetUserModeProcessId;
        /// guarded by locking the list.
        /// </summary>
        readonly List<Process> lUserProcess;
        readonly IControllerInteract controller;

        public UserModeController(IControllerInteract controller)
        {
            this.controller = controller;
            lUserProcess = new List<Process>();
        }
        public override object InitializeLifetimeService()
        {
            // A null lease means this remoted object never expires.
            return null;
        }
        public void Dispose()
        {
            // Quit requests run in parallel so one unresponsive process doesn't delay the others;
            // a failed request falls back to killing the process.
            Parallel.ForEach(GetListActiveProcess(), p =>
            {
                try
                {
                    GetControllerChannel(p.Id).ControllerQuit();
                }
                catch
                {
                    try
                    {
                        p.Kill();
                    }
                    catch { }
                }
            });
        }

        public API.Contract.AppInfos AppGetInfos(string AppName, int SessionId)
        {
            int ProcessId;
            // Returns null when the session has no user-mode process; App.GetInfos then reports
            // local status only.
            if ( ! TryGetExistingUserModeProcessId(SessionId, out ProcessId)) return null;
            return GetControllerChannel(ProcessId).AppGetInfos(AppName);
        }
        public API.Contract.AppInfos AppStart(string AppName, Tools.WCF.BaseServiceHost.RequestContextHelper rch)
        {
            // Unlike the info and stop calls, starting launches the session's process if it
            // doesn't exist yet.
            return GetControllerChannel(GetUserModeProcessId(rch)).AppStart(AppName);
        }
        public void AppStop(string AppName, int SessionId)
        {
            int ProcessId;
            if ( ! TryGetExistingUserModeProcessId(SessionId, out ProcessId)) return;
            GetControllerChannel(ProcessId).AppStop(AppName);
        }

        List<Process> GetListActiveProcess()
        {
            lock (lUserProcess)
            {
                // Same pruning as Clean, but it returns a copy so callers can iterate without the
                // lock.
                lUserProcess.RemoveAll(p =>
                {
                    if (IsValidProcess(p)) return false;

                    try { p.Kill(); } catch { }
                    return true;
                });
                return new List<Process>(lUserProcess);
            }
        }
        bool TryGetExistingUserModeProcessId(int SessionId, out int ProcessId)
        {
            lock (lUserProcess)
            {
                Clean();

                var process = lUserProcess.Find(x => Tools.CurrentProcess.GetSessionId(x.Id) == SessionId);
                ProcessId = process != null ? process.Id : 0;
                // A missing process yields id 0, which also serves as the not-found result.
                return ProcessId > 0;
            }
        }
        int GetUserModeProcessId(Tools.WCF.BaseServiceHost.RequestContextHelper rch)
        {
            lock (lUserProcess)
            {
                Clean();

                Process process = lUserProcess.Find(x => Tools.CurrentProcess.GetSessionId(x.Id) == rch.BrowserSessionId);
                if (process != null)
                    return process.Id;

                // The new process runs as the user of the browser session; a zero token means no
                // token could be obtained.
                using (CallerContext.UserToken userToken = new CallerContext.UserToken(rch.BrowserSessionId))
                {
                    if (userToken.Token == IntPtr.Zero)
                        throw new Exception("Can't acquire user token");

                    using (var CurrentProcess = System.Diagnostics.Process.GetCurrentProcess())
                        try
                        {
                            // The same executable is relaunched in user mode and given the service
                            // name, so it reads the same registry parameters.
                            process = CallerContext.CreateProcess.Launch(userToken.Token,
                                                string.Format("\"{0}\" /ServiceUserMode /ServiceName={1}", CurrentProcess.MainModule.FileName, controller.ServiceName));
                        }
                        catch (Exception e)
                        {
                            throw new Exception("Can't create usermode process", e);
                        }

                    // A process that never answers within the polling window is killed and not
                    // tracked.
                    if ( ! IsValidProcess(process))
                    {
                        try { process.Kill(); } catch { }
                        throw new Exception("Created usermode process not responding");
                    }

                    lUserProcess.Add(process);
                }
                return process.Id;
            }
        }
        void Clean()
        {
            // Called only with lUserProcess locked; each check can block for several seconds per
            // process.
            lUserProcess.RemoveAll(p =>
            {
                if (IsValidProcess(p)) return false;

                try { p.Kill(); } catch { }
                return true;
            });
        }
        bool IsValidProcess(Process userModeProcess)
        {
            API.Contract.IService service = GetControllerChannel(userModeProcess.Id);

            // Polls up to 20 times, 200 ms apart, about 4 seconds in all;
            // EndpointNotFoundException means the host isn't open yet, while any other error or an
            // exited process returns false at once.
            int i = 0; while (i++ < 20)
            {
                if (userModeProcess.HasExited) return false;
                Thread.Sleep(200);

                try { service.ControllerGetInfos(); return true; }
                catch (EndpointNotFoundException) { continue; }
                catch { break; }
            }
            return false;
        }
        API.Contract.IService GetControllerChannel(int PID)
        {
            string AbsUri = string.Format(Controller.PathControllerUserModeFormat, PID) + "/";
            Uri uri = new UriBuilder(controller.Scheme, "localhost", controller.Port, AbsUri).Uri;
            return Tools.WCF.SOAPChannelFactory.CreateChannel<API.Contract.IService>(uri);
        }
    }
}
