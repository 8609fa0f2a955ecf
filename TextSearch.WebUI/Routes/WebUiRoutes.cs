/*
 * Builds the fixed route table for the web UI. It holds the home page, the reindex and reconnect
 * commands, the connection data route, and one route per embedded stylesheet and script.
 * FillRoutes must run on a collection before it is used for lookups, and every dispatcher shares
 * the same interaction object.
 */
using TextSearch.WebUI.Dispatchers;

namespace TextSearch.WebUI.Routes
{
    internal class WebUiRoutes
    {
        private readonly IWebUiInteraction _webUiInteraction;
        /// <summary>
        /// Each name becomes both a "/js/" URL path and an embedded resource name under "js."; the
        /// .map entries are served with the same script content type.
        /// </summary>
        private readonly string[] _javaScripts = {
            "jquery.min.js",
            "jquery.min.js.map",
            "popper.min.js", 
            "popper.min.js.map",
            "bootstrap.min.js",
            "bootstrap.min.js.map",
            "site.js"
        };

        private readonly string[] _stylesheets = {
            "bootstrap.min.css",
            "bootstrap.min.css.map",
            "site.css",
        };

        public WebUiRoutes(IWebUiInteraction webUiInteraction)
        {
            _webUiInteraction = webUiInteraction;
        }

        public void FillRoutes(RouteCollection routeCollection)
        {
            routeCollection.AddRoute("/", new HomePage(_webUiInteraction));
            routeCollection.AddRoute("/reindex", new ReindexCommandDispatcher(_webUiInteraction));

            // "/connection" only reports the current settings, while "/connection/set" first
            // reconnects using form fields and then replies with the same JSON shape.
            routeCollection.AddRoute("/connection", new JsonConnectionDispatcher(_webUiInteraction));
            routeCollection.AddRoute("/connection/set", new ChangeConnectionCommandDispatcher(_webUiInteraction));

            AddStylesheets(routeCollection);
            AddScripts(routeCollection);
        }

        private void AddStylesheets(RouteCollection routeCollection)
        {
            foreach (var name in _stylesheets)
            {
                // For example "site.css" maps the path "/css/site.css" to the resource
                // "css.site.css".
                routeCollection.AddRoute("/css/" + name, new EmbeddedResourcesDispatcher("css." + name, "text/css"));
            }
        }

        private void AddScripts(RouteCollection routeCollection)
        {
            foreach (var name in _javaScripts)
            {
                routeCollection.AddRoute("/js/" + name, new EmbeddedResourcesDispatcher("js." + name, "text/javascript"));
            }
        }
    }
}
