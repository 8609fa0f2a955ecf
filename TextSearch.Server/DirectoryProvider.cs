namespace TextSearch.Server
{
    /// <summary>
    /// Everything the server keeps lies under one server directory: the settings file, the index
    /// of each database, the TMP folder for downloads and the log.
    /// </summary>
    internal class DirectoryProvider : ITextSearchDirectoryProvider
    {
        private readonly string _serverDirectory;

        public DirectoryProvider(string serverDirectory)
        {
            _serverDirectory = Path.GetFullPath(serverDirectory);
            Directory.CreateDirectory(_serverDirectory);
        }

        public string DatabaseName { get; set; }

        public string GetServerDirectory() => _serverDirectory;

        public string GetConnectionSettingsName() => "ConnectionSettings.xml";

        public string GetSettingsPath() => Path.Combine(_serverDirectory, GetConnectionSettingsName());

        public string GetDatabaseDirectory() => Path.Combine(_serverDirectory, "Index", DatabaseName ?? string.Empty);

        public string GetTempFilesDirectory() => Path.Combine(_serverDirectory, "TMP");
    }
}
