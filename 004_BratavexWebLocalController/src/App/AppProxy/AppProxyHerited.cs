/*
 * Empty subclass of Proxy whose assembly location is loaded into each app domain.
 */
namespace Bratavex.WebLocal.Controller.App.AppProxy
{
    public class AppProxyHerited : Proxy
    {
    }
}
