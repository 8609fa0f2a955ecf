/*
 * Dispatches each request by its path to a registered handler, or hands it on unchanged when no
 * route matches.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using TextSearch.WebUI.Routes;

namespace TextSearch.WebUI.Middleware
{
    public class WebUiMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly IRouteCollection _routeCollection;

        public WebUiMiddleware(RequestDelegate next, IRouteCollection routeCollection)
        {
            _next = next;
            _routeCollection = routeCollection;
        }
        
        public Task Invoke(HttpContext httpContext)
        {
            var path = httpContext.Request.Path.Value;
            var dispatcher = _routeCollection.FindDispatcher(path);
            
            // A matched dispatcher ends the pipeline here; for example "/css/site.css" is answered
            // directly, while an unregistered path such as "/api/x" goes to later middleware.
            return dispatcher == null ? _next(httpContext) : dispatcher.Dispatch(httpContext);
        }
    }
}
