/*
 * Maps request paths to dispatchers; a lookup returns null when nothing matches.
 */
namespace TextSearch.WebUI.Routes
{
    public interface IRouteCollection
    {
        void AddRoute(string route, IWebUiDispatcher dispatcher);
        IWebUiDispatcher FindDispatcher(string route);
    }
}
