/*
 * Bridge between the web pages and the hosting application. The getters supply values shown on the
 * page, and the two async methods carry out the reindex and reconnect commands sent from the UI.
 */
using System.Threading.Tasks;

namespace TextSearch.WebUI
{
    public interface IWebUiInteraction
    {
        string GetApplicationName();
        string GetApplicationVersion();
        string GetServerUrl();
        string GetLogin();
        ConnectionStatus GetConnectionStatus();
        string GetLogFilename();
        string GetIndexStorageDirectory();
        string GetVendorName();
        Task ReindexDatabaseAsync();
        Task ReconnectAsync(string serverUrl, string login, string password);
    }

    public enum ConnectionStatus
    {
        Online,
        Offline,
        Connecting,
        Error,
    }
}
