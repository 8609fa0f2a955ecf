/*
 * Triggers a full reindex and answers 200 only after the awaited reindex completes. An exception
 * from the reindex skips setting the status and propagates to the surrounding middleware.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace TextSearch.WebUI.Dispatchers
{
    internal class ReindexCommandDispatcher : IWebUiDispatcher
    {
        private readonly IWebUiInteraction _interaction;

        public ReindexCommandDispatcher(IWebUiInteraction interaction)
        {
            _interaction = interaction;
        }

        public async Task Dispatch(HttpContext context)
        {
            await _interaction.ReindexDatabaseAsync();
            context.Response.StatusCode = 200;
        }
    }
}
