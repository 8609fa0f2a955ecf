/*
 * Wires the web UI into an ASP.NET Core host. AddWebUi builds the route table once and registers
 * it along with the interaction object. That lets the middleware added by UseWebUi receive them
 * through their constructors, so AddWebUi must be called when services are configured.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TextSearch.WebUI.Middleware;
using TextSearch.WebUI.Routes;

namespace TextSearch.WebUI
{
    public static class WebUiExtensions
    {
        public static void AddWebUi(this IServiceCollection services, IWebUiInteraction webUiInteraction)
        {
            var routeCollection = new RouteCollection();
            var webUiRoutes = new WebUiRoutes(webUiInteraction);
            webUiRoutes.FillRoutes(routeCollection);
            
            // The transient factories return the same captured instances on every resolution.
            services.AddTransient<IRouteCollection>(s => routeCollection);
            services.AddTransient<IWebUiInteraction>(s => webUiInteraction);
        }

        public static IApplicationBuilder UseWebUi(this IApplicationBuilder builder)
        {
            // Order matters: the exception handler wraps everything, and authorization runs before
            // any dispatcher, so rejected requests never reach a route.
            builder.UseMiddleware<ExceptionHandlerMiddleware>();
            builder.UseMiddleware<WebUiAuthorizeMiddleware>();
            return builder.UseMiddleware<WebUiMiddleware>();
        }
    }
}
