/*
 * Loads and stores ConnectionSettings as XML at the settings path the directory provider gives.
 */
using Ascon.Pilot.DataClasses;
using log4net;
using System.IO;
using System.Xml.Serialization;

namespace Pilot.Connection.Settings
{
    class ConnectionSettingsReader : IConnectionSettingsReader
    {
        private readonly IDirectoryProvider _provider;

        public ConnectionSettingsReader(IDirectoryProvider provider)
        {
            _provider = provider;
        }

        private string GetSettingsPath()
        {
            return _provider.GetSettingsPath();
        }

        /// <summary>
        /// Returns null when the file does not exist; a malformed file makes Deserialize throw, and
        /// the file is closed all the same.
        /// </summary>
        public ConnectionSettings Read()
        {
            var serializer = new XmlSerializer(typeof(ConnectionSettings));

            var docPath = GetSettingsPath();
            if (File.Exists(docPath))
            {
                using var reader = new StreamReader(docPath);
                var settings = (ConnectionSettings)serializer.Deserialize(reader);
                reader.Close();
                return settings;
            }

            return null;
        }

        public void Save(ConnectionSettings connectionSettings)
        {
            var serializer = new XmlSerializer(typeof(ConnectionSettings));

            // File.Create truncates an existing file, so Save replaces the whole settings file
            // instead of merging with its earlier content.
            using (var stream = File.Create(GetSettingsPath()))
            {
                serializer.Serialize(stream, connectionSettings);
                stream.Close();
            }
        }


    }
}
