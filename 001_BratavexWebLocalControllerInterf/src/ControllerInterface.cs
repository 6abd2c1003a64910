/*
 * Abstract remoting contract for launching a controller as a service, in user mode, or standalone,
 * and for stopping it.
 */
using System;

namespace Bratavex.WebLocal.Controller.Interface
{
    [Serializable()]
    public abstract class ControllerInterface : System.MarshalByRefObject
    {
        public abstract bool LaunchService();

        public abstract bool LaunchServiceUserMode();

        public abstract bool LaunchAlone();

        public abstract void Quit();

        public override Object InitializeLifetimeService()
        {
            // A null lease keeps the remote object alive indefinitely instead of expiring under
            // default remoting lifetime rules.
            return null;
        }
    }
}
