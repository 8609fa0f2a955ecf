using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace TextSearch.WebUI.Middleware
{
    /// <summary>
    /// Lets through only requests from the machine itself. Others get 403 with an empty body.
    /// </summary>
    internal class WebUiAuthorizeMiddleware
    {
        private readonly RequestDelegate _next;

        public WebUiAuthorizeMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public Task Invoke(HttpContext httpContext)
        {
            if (Authorize(httpContext)) 
                return _next(httpContext);

            httpContext.Response.StatusCode = 403;
            return Task.CompletedTask;
        }

        private bool Authorize(HttpContext context)
        {
            var remote = context.Connection.RemoteIpAddress?.ToString();
            var local = context.Connection.LocalIpAddress?.ToString();

            // A connection with no remote address is refused.
            if (string.IsNullOrEmpty(remote))
                return false;

            // IPv4 and IPv6 loopback, compared as text.
            if ((remote == "127.0.0.1") || (remote == "::1"))
                return true;

            // Also accepts a client that uses one of this host's own non-loopback addresses.
            if (remote == local)
                return true;

            return false;
        }
    }
}
