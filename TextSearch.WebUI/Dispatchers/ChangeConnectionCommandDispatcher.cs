/*
 * Applies new connection settings posted by the UI and answers with the resulting connection data.
 * It reads the "login", "serverUrl" and "password" form fields and awaits the reconnect. Only then
 * does it reuse the base JSON response, so the reply shows the settings after reconnecting.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace TextSearch.WebUI.Dispatchers
{
    internal class ChangeConnectionCommandDispatcher : JsonConnectionDispatcher
    {
        public ChangeConnectionCommandDispatcher(IWebUiInteraction interaction) : base(interaction)
        {
        }

        public override async Task Dispatch(HttpContext context)
        {
            var request = context.Request;
            var form = request.Form;

            form.TryGetValue("login", out var login);
            form.TryGetValue("serverUrl", out var serverUrl);
            form.TryGetValue("password", out var password);

            await _interaction.ReconnectAsync(serverUrl, login, password);

            await base.Dispatch(context);
        }
    }
}
