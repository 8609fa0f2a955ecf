/*
 * Serves one embedded file under a fixed content type, with each instance bound to one resource
 * name such as "css.site.css" when routes are built. The content type is set first. A missing
 * resource then ends the request with an empty body rather than an error.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace TextSearch.WebUI.Dispatchers
{
    internal class EmbeddedResourcesDispatcher : IWebUiDispatcher
    {
        private readonly string _resourceName;
        private readonly string _resourceContentType;

        public EmbeddedResourcesDispatcher(string resourceName, string resourceContentType)
        {
            _resourceName = resourceName;
            _resourceContentType = resourceContentType;
        }

        public Task Dispatch(HttpContext context)
        {
            context.Response.ContentType = _resourceContentType;
            
            var content = EmbeddedResourcesReader.ReadResource(_resourceName);
            if (content == null)
                return Task.CompletedTask;
            
            return context.Response.WriteAsync(content);
        }
    }
}
