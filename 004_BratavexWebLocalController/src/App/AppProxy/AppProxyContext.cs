/*
 * Supplies the context objects an app can ask for: version information, the identity of the
 * calling client and, for service callers, impersonation or process launch as the browser
 * session's user. ContextCaller copies the session id and client instance key from the current
 * request. It then uses the shared ClientInstance.Manager to check whether that client is alive or
 * to get its event proxy. FormApplicationContext runs a Windows Forms message loop on a thread of
 * its own so that work can be marshalled onto that thread through Invoke.
 */
using Bratavex.WebLocal.App.Interface;
using Bratavex.WebLocal.Tools;
using Bratavex.WebLocal.Tools.CallerContext;
using Bratavex.WebLocal.Tools.WCF;
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;

namespace Bratavex.WebLocal.Controller.App.AppProxy
{
    public class Context : IContext1
    {
        Version IContext1.ControllerVersion
        {
            get {
                // Reads the version of the assembly that holds this code, by reflection, on every
                // access.
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            }
        }
        Version IContext1.ServiceVersion
        {
            get {
                return CurrentProcess.Singleton.Version;
            }
        }
    }

    public class ContextCaller : IContextCaller1
    {
        public int BrowserSessionId { get; private set; }
        public string ClientInstanceKey { get; private set; }
        ClientInstance.Manager clientInstanceManager;

        /// <summary>
        /// Returns false and leaves caller null when there is no request context, for example when
        /// called outside a request. Otherwise the session id and client key come from the current
        /// request.
        /// </summary>
        public static bool TryGet<T>(ClientInstance.Manager clientInstanceManager, out T caller)
            where T : ContextCaller, new()
        {
            caller = default(T);
            BaseServiceHost.RequestContextHelper rc = BaseServiceHost.RequestContext;
            if (rc == null)
            {
                return false;
            }
            caller = new T
            {
                BrowserSessionId = rc.BrowserSessionId,
                ClientInstanceKey = rc.ClientInstanceKey,
                clientInstanceManager = clientInstanceManager
            };
            return true;
        }

        public bool IsClientInstanceAlive(int Timeout)
        {
            return clientInstanceManager.IsClientInstanceAlive(ClientInstanceKey, Timeout);
        }

        /// <summary>
        /// Returns default(T), which is null for reference types, when no proxy exists for this
        /// client key or when the proxy does not implement T.
        /// </summary>
        public T GetEvent<T>()
        {
            object o = clientInstanceManager.GetProxy(ClientInstanceKey);
            if ((o is T) == false)
            {
                return default(T);
            }
            return (T)o;
        }
    }

    public class ContextCallerService : ContextCaller, IContextServiceCaller1, IContextCaller1
    {
        /// <summary>
        /// Impersonates the user of the given session while it lives. If no token is obtained,
        /// nothing is impersonated and Dispose only releases the token. Dispose undoes the
        /// impersonation before it frees the identity and the token.
        /// </summary>
        private class ImpersonateObject : IDisposable
        {
            UserToken ut;
            WindowsIdentity wi;
            WindowsImpersonationContext wic;

            public ImpersonateObject(int SessionId)
            {
                ut = new UserToken(SessionId);
                if (ut.Token != IntPtr.Zero)
                {
                    wi = new WindowsIdentity(ut.Token);
                    wic = wi.Impersonate();
                }
            }

            void IDisposable.Dispose()
            {
                if (wic != null)
                {
                    wic.Undo();
                }
                if (wi != null)
                {
                    wi.Dispose();
                }
                if (ut != null)
                {
                    ut.Dispose();
                }
            }
        }

        public IDisposable GetImpersonateObject()
        {
            return new ImpersonateObject(BrowserSessionId);
        }

        /// <summary>
        /// Returns null when the browser session has no user token. The using block disposes the
        /// token after the launch as well.
        /// </summary>
        public Process LaunchProcess(string CommandLine)
        {
            using (UserToken ut = new UserToken(BrowserSessionId))
            {
                if (ut.Token == IntPtr.Zero)
                {
                    return null;
                }
                return CreateProcess.Launch(ut.Token, CommandLine);
            }
        }
    }

    public class FormApplicationContext : IDisposable
    {
        ApplicationContext applicationContext;
        Control control;

        public FormApplicationContext()
        {
            applicationContext = new ApplicationContext();
            // Windows Forms needs its own thread with a message loop. The control created on that
            // thread gives Invoke a target that runs on it. The constructor returns once the loop
            // runs, so Invoke has its control and Dispose ends the context that runs.
            var started = new System.Threading.ManualResetEvent(false);
            new System.Threading.Thread(() =>
                {
                    // Persist UI threads after an unhandled exception occurs
                    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException, true);
                    // Log exceptions raised on the UI thread
                    Application.ThreadException += Application_ThreadException;

                    control = new Control();
                    control.CreateControl();
                    control.BeginInvoke(new Action(() => started.Set()));
                    Application.Run(applicationContext = new ApplicationContext());
                    // This runs only after ExitThread has ended the loop, so the control is
                    // released on the thread that created it.
                    control.Dispose();
                }).Start();
            started.WaitOne();
            started.Close();
        }

        /// <summary>
        /// This handler is raised on the UI thread, so Invoke shows the modal box directly there,
        /// and the error is logged only after the box is closed.
        /// </summary>
        void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            Invoke(() => {
                // Warn user of the exception
                MessageBox.Show(e.Exception.Message, "Erreur dans l'application",MessageBoxButtons.OK, MessageBoxIcon.Error);
            });
            LogHelper.WriteError("FormApplication", e.Exception);
        }

        /// <summary>
        /// Runs the action on the UI thread and blocks the caller until it finishes. An exception
        /// thrown by the action comes back to the caller.
        /// </summary>
        public void Invoke(Action a)
        {
            control.Invoke(a);
        }

        /// <summary>
        /// Ends the message loop, after which the thread disposes its control and Invoke can no
        /// longer be used.
        /// </summary>
        public void Dispose()
        {
            applicationContext.ExitThread();
        }
    }
}
