/*
 * Renders the main page by loading the embedded index.html template and replacing its {{...}}
 * placeholders with values from the interaction object. Text values are HTML-encoded before
 * insertion, and the connection status becomes a colored badge. The filled page is written as
 * text/html in one response.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace TextSearch.WebUI.Dispatchers
{
    internal class HomePage : IWebUiDispatcher
    {
        private readonly IWebUiInteraction _webUiInteraction;

        public HomePage(IWebUiInteraction webUiInteraction)
        {
            _webUiInteraction = webUiInteraction;
        }

        public Task Dispatch(HttpContext context)
        {
            context.Response.ContentType = "text/html";
            
            var content = EmbeddedResourcesReader.ReadResource("index.html");

            // Encoding keeps characters such as < or & in names, URLs or logins from being read as
            // markup; for example "a&b" is inserted as "a&amp;b".
            content = content
                .Replace("{{application_name}}", WebUtility.HtmlEncode(_webUiInteraction.GetApplicationName()))
                .Replace("{{server_url}}", WebUtility.HtmlEncode(_webUiInteraction.GetServerUrl()))
                .Replace("{{login}}", WebUtility.HtmlEncode(_webUiInteraction.GetLogin()));

            var connectionStatus = _webUiInteraction.GetConnectionStatus();
            // Only Online (green badge) and Offline (red badge) produce markup; Connecting and
            // Error leave status empty, so the {{status}} placeholder is replaced by an empty
            // string.
            var status = string.Empty;
            if (connectionStatus == WebUI.ConnectionStatus.Online)
                status = $"<span class=\"badge badge-success\" id=\"lblStatus\">{connectionStatus}</span>";
            if (connectionStatus == WebUI.ConnectionStatus.Offline)
                status = $"<span class=\"badge badge-danger\" id=\"lblStatus\">{connectionStatus}</span>";
            content = content.Replace("{{status}}", status);

            content = content
                .Replace("{{index_storage_directory}}", WebUtility.HtmlEncode(_webUiInteraction.GetIndexStorageDirectory()))
                .Replace("{{log_filename}}", WebUtility.HtmlEncode(_webUiInteraction.GetLogFilename()))
                .Replace("{{application_version}}", WebUtility.HtmlEncode(_webUiInteraction.GetApplicationVersion()))
                .Replace("{{year}}", DateTime.Today.Year.ToString())
                .Replace("{{vendor}}", WebUtility.HtmlEncode(_webUiInteraction.GetVendorName()));
            
            return context.Response.WriteAsync(content);
        }
    }
}
