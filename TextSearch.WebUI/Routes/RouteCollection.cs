/*
 * Stores dispatchers keyed by route pattern. A request path is matched against each key as a
 * case-insensitive regular expression anchored at both ends, and the first match found is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TextSearch.WebUI.Routes
{
    internal class RouteCollection : IRouteCollection
    {
        private readonly Dictionary<string, IWebUiDispatcher> _routes;

        public RouteCollection()
        {
            _routes = new Dictionary<string, IWebUiDispatcher>();
        }

        public void AddRoute(string route, IWebUiDispatcher dispatcher)
        {
            // Indexer assignment makes a later registration of the same key replace the earlier
            // dispatcher instead of throwing.
            _routes[route] = dispatcher;
        }

        public IWebUiDispatcher FindDispatcher(string route)
        {
            // An empty path is treated as the root, and trailing slashes are dropped from longer
            // paths, so "/connection/" matches the "/connection" route while "/" stays as is.
            if (route.Length == 0)
                route = "/";
            else if (route.Length > 1)
                route = route.TrimEnd('/');

            foreach (var item in _routes)
            {
                var pattern = item.Key;
                
                // Anchoring makes a key match the whole path, so the root pattern "^/$" does not
                // also match "/reindex".
                if (!pattern.StartsWith("^", StringComparison.OrdinalIgnoreCase))
                    pattern = "^" + pattern;

                if (!pattern.EndsWith("$", StringComparison.OrdinalIgnoreCase))
                    pattern += "$";
                
                var match = Regex.Match(route, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

                if (match.Success)
                {
                    return item.Value;
                }
            }
            return null;
        }
    }
}
