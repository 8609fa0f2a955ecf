/*
 * Fronts one named connection to Pilot-Server. The constructor upgrades the settings file on disk
 * and wires up a ClientConnection. Connect reads the saved settings into credentials and starts
 * that connection, and Disconnect stops it. Outcomes, including errors this class catches, are
 * reported as text through ConnectionStateMessage instead of being thrown, and messages raised
 * inside ClientConnection are relayed through the same event. The settings file is the only link
 * between the two Connect overloads: the one taking a URL and login first writes a new file, then
 * follows the same path as the one taking only a license code.
 */
using System;
using System.Threading.Tasks;
using Ascon.Pilot.Common.Connection;
using Ascon.Pilot.Server.Api;
using Ascon.Pilot.Server.Api.Contracts;
using log4net;
using Pilot.Connection.Settings;
using Pilot.Connection.Settings.UpdateScripts;
using System.Security;
using Pilot.Connection.Remote;

namespace Pilot.Connection
{
    public class Client : IDisposable
    {
        /// <summary>
        /// Used as the text of state messages, and passed on as the identity name the connection
        /// logs in with.
        /// </summary>
        private readonly string _serverName;
        /// <summary>
        /// Null until ConnectCore finds a settings file; replaced on each such read.
        /// </summary>
        private ConnectionCredentials _credentials;
        private readonly IDirectoryProvider _directoryProvider;
        private readonly ClientConnection _clientConnection;
        private readonly ConnectionSettingsReader _settingsReader;

        public event EventHandler<string> ConnectionStateMessage;


        public Client(IConnected connected, string serverName, IDirectoryProvider directoryProvider)
        {
            _serverName = serverName;
            _directoryProvider = directoryProvider;
            // Runs before the reader is created, so every later Read sees a file already upgraded
            // to the latest version; an update failure is rethrown and stops construction.
            ConfigurationUpdater.Update(directoryProvider.GetSettingsPath());
            _clientConnection = new ClientConnection(connected, serverName);
            _settingsReader = new ConnectionSettingsReader(directoryProvider);
            // Messages from the connection are re-raised with the connection as sender.
            _clientConnection.ConnectionStateMessage += OnConnectionStateMessage;
        }

        public Task Connect(int licenseCode)
        {
            if (_clientConnection.GetConnectionState() == ConnectionState.Online)
            {
                OnConnectionStateMessage(this, string.Format("{0} is already connected to Pilot-Server", _serverName));
                return Task.CompletedTask;
            }
            return ConnectCore(licenseCode, true);
        }

        public Task Connect(string url, string login, SecureString pass, int licenseCode)
        {
            // Without this stop, an online connection would make the check below and Start return
            // at once, keeping the old server and login.
            DisconnectCore();
            // A failed save is only reported as a message; the connect below still runs on
            // whatever file is on disk.
            ChangeConnectionParams(url, login, pass);
            if (_clientConnection.GetConnectionState() == ConnectionState.Online)
            {
                OnConnectionStateMessage(this, string.Format("{0} is already connected to Pilot-Server", _serverName));
                return Task.CompletedTask;
            }
            return ConnectCore(licenseCode, true);
        }

        public ConnectionCredentials GetConnectionCredentials { get { return _credentials; } }

        public void Disconnect()
        {
            if (_clientConnection.GetConnectionState() == ConnectionState.Offline)
            {
                OnConnectionStateMessage(this, string.Format("{0} is already offline", _serverName));
                return;
            }
            DisconnectCore();
            OnConnectionStateMessage(this, string.Format("{0} is offline", _serverName));
        }

        public string GetStatus()
        {
            return _clientConnection.GetConnectionState().ToString();
        }

        /// <summary>
        /// Reads the settings file on every call, so edits made between connects are picked up.
        /// With the file present, the task completes as ClientConnection.Start's does; without it,
        /// a message is raised and the task completes normally.
        /// </summary>
        private async Task ConnectCore(int licenseCode, bool useConnectionLoop)
        {
            var connectionSettings = _settingsReader.Read();
            if (connectionSettings != null)
            {
                this._credentials = ConnectionCredentials.GetConnectionCredentials(connectionSettings.ConnectionParams);
                await _clientConnection.Start(this._credentials, licenseCode, useConnectionLoop, this._serverName);
            }
            else
            {
                var message = "File \"" + _directoryProvider.GetConnectionSettingsName() + "\" not found";
                OnConnectionStateMessage(this, message);
            }
        }

        private void DisconnectCore()
        {
            _clientConnection.Stop();
        }

        private void ChangeConnectionParams(string url, string login, SecureString pass)
        {
            try
            {
                var cs = new ConnectionSettings
                {
                    Version = ConfigurationUpdater.GetLatestVersion()
                };
                cs.ConnectionParams.Server = url;
                cs.ConnectionParams.UserName = login;
                cs.ConnectionParams.Password = pass;
                _settingsReader.Save(cs);
            }
            catch (Exception ex)
            {
                OnConnectionStateMessage(this, ex.ToString());
            }
        }

        private void OnConnectionStateMessage(object sender, string message)
        {
            // The local copy keeps a handler removed on another thread from becoming a null call
            // between the check and the invoke.
            var handler = ConnectionStateMessage;
            handler?.Invoke(sender, message);
        }
        public void Dispose()
        {
            _clientConnection?.Dispose();
        }
    }
}
