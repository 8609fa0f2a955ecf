/*
 * Contract for handlers that write the whole response for a matched route.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace TextSearch.WebUI
{
    public interface IWebUiDispatcher
    {
        Task Dispatch([NotNull] HttpContext context);
    }
}
