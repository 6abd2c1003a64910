namespace Bratavex.WebLocal.Service
{
    using System.ServiceProcess;

    /// <summary>
    /// The Windows service that Program.Main runs for /Service: its start launches the controller
    /// in service mode and its stop quits it.
    /// </summary>
    public class svcMain : ServiceBase
    {
        protected override void OnStart(string[] args)
        {
            EntryPoint.LaunchService();
        }

        protected override void OnStop()
        {
            EntryPoint.Quit();
        }
    }
}
