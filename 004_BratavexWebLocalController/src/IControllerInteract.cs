/*
 * Exposes a controller's scheme, port and service name, and its quit and reload operations.
 */
namespace Bratavex.WebLocal.Controller
{
    public interface IControllerInteract
    {
        string Scheme { get; }
        int Port { get; }
        string ServiceName { get; }
        bool CanQuit { get; }
        void Quit();
        void Reload();
    }
}
