using System;
using System.IO;
using Bratavex.WebLocal.App.Interface;

namespace Bratavex.WebLocal.App.Example
{
    /// <summary>
    /// What the page calls: each method is a POST to the app's Uri + "/" + its name.
    /// </summary>
    [Event(typeof(IExampleEvents))]
    [AppLifetime(1)]
    [ServiceMode]
    public interface IExample
    {
        int Add(int A, int B);
        string Versions();
        string Caller(int AliveTimeout);
        string Ask(string Question);
        int RunAsCaller(string FileName, string CommandLine);
    }

    /// <summary>
    /// What the app calls on the page, which receives the calls by polling UriEvent + "/Peek".
    /// </summary>
    public interface IExampleEvents
    {
        void Notify(string Text);

        [return: EventResultTimeout(10)]
        string Answer(string Question);
    }

    public class ExampleApp : AppInterface, IExample
    {
        public int Add(int A, int B)
        {
            return A + B;
        }

        public string Versions()
        {
            IContext1 context;
            TryGet(out context);
            return context.ControllerVersion + " " + context.ServiceVersion;
        }

        public string Caller(int AliveTimeout)
        {
            IContextCaller1 caller;
            TryGet(out caller);
            return string.Format("{0} {1} {2}", caller.BrowserSessionId, caller.ClientInstanceKey, caller.IsClientInstanceAlive(AliveTimeout));
        }

        /// <summary>
        /// Tells the page the question, then waits for its answer.
        /// </summary>
        public string Ask(string Question)
        {
            IContextCaller1 caller;
            TryGet(out caller);
            IExampleEvents page = caller.GetEvent<IExampleEvents>();
            page.Notify(Question);
            try
            {
                return page.Answer(Question);
            }
            catch (JavascriptException e)
            {
                return string.Format("JavascriptException: {0} ({1}:{2})", e.Message, e.Url, e.Line);
            }
            catch (TimeoutException)
            {
                return "TimeoutException";
            }
        }

        /// <summary>
        /// In the service: writes the file as the browser's user, then starts the command line as
        /// that user and returns its process id.
        /// </summary>
        public int RunAsCaller(string FileName, string CommandLine)
        {
            IContextServiceCaller1 caller;
            if (!TryGet(out caller))
                throw new InvalidOperationException("Not in the service");
            using (caller.GetImpersonateObject())
                File.WriteAllText(FileName, "");
            return caller.LaunchProcess(CommandLine).Id;
        }
    }
}
