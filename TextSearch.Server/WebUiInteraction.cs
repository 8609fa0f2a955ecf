/*
 * Answers the web page from the live server objects. Connection details and status come from the
 * document server client, the index directory from the directory provider, the version and vendor
 * from this assembly, and the log file from log4net. Reindexing and reconnecting are handed to the
 * pipe's commands processor.
 */
using System.Reflection;
using Ascon.Pilot.Common.DataProtection;
using log4net;
using log4net.Appender;
using Pilot.Connection;
using TextSearch.Server.Pipe;
using TextSearch.WebUI;

namespace TextSearch.Server
{
    /// <summary>
    /// What the web page shows and does; its commands go through the pipe's PipeCommandsProcessor.
    /// </summary>
    internal class WebUiInteraction : IWebUiInteraction
    {
        private readonly Client _client;
        private readonly IPipeCommandsProcessor _commandsProcessor;
        private readonly ITextSearchDirectoryProvider _directoryProvider;

        public WebUiInteraction(Client client, IPipeCommandsProcessor commandsProcessor, ITextSearchDirectoryProvider directoryProvider)
        {
            _client = client;
            _commandsProcessor = commandsProcessor;
            _directoryProvider = directoryProvider;
        }

        public string GetApplicationName() => ServerFriendlyName.SERVER_FRIENDLY_NAME;

        public string GetApplicationVersion() => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// The credentials are null until a connection has been set up, and then the URL and the
        /// login are null too.
        /// </summary>
        public string GetServerUrl() => _client.GetConnectionCredentials?.ServerUrl;

        public string GetLogin() => _client.GetConnectionCredentials?.Username;

        /// <summary>
        /// The client's status string is matched by name to the web UI's ConnectionStatus;
        /// Enum.Parse throws if the name is not one of its members.
        /// </summary>
        public ConnectionStatus GetConnectionStatus() => Enum.Parse<ConnectionStatus>(_client.GetStatus());

        /// <summary>
        /// Uses the first file appender in this assembly's log4net repository, or null if there is
        /// none.
        /// </summary>
        public string GetLogFilename() => LogManager.GetRepository(Assembly.GetExecutingAssembly()).GetAppenders().OfType<FileAppender>().FirstOrDefault()?.File;

        public string GetIndexStorageDirectory() => _directoryProvider.GetDatabaseDirectory();

        public string GetVendorName() => Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;

        public Task ReindexDatabaseAsync()
        {
            // Nothing from Index is awaited, so the returned task is already complete when this
            // method returns.
            _commandsProcessor.Index();
            return Task.CompletedTask;
        }

        public Task ReconnectAsync(string serverUrl, string login, string password)
        {
            return _commandsProcessor.ConnectAsync(serverUrl, login, password.ConvertToSecureString());
        }
    }
}
