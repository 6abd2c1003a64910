namespace Bratavex.WebLocal.Controller.App.AppProxy
{
    public static partial class ClientInstance
    {
        public partial class Manager
        {
            /// <summary>
            /// The event contract of an app that declares none: it has no method to call.
            /// </summary>
            public interface EmptyInterface
            {
            }
        }
    }
}
