/*
 * Holds the server connection parameters and the format version, both stored in the settings file
 * by XmlSerializer.
 */
using Ascon.Pilot.Common.Connection;
using System;

namespace Pilot.Connection.Settings
{
    [Serializable]
    public class ConnectionSettings
    {
        public ConnectionSettings()
        {
            ConnectionParams = new ServerConnectionParams();
        }
        public ServerConnectionParams ConnectionParams { get; set; }

        public int Version = 0;
    }
}
