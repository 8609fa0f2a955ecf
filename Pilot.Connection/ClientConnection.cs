/*
 * Owns one HttpPilotClient and one Connection at a time, and is the listener that Connection
 * reports to. Start replaces both with fresh instances unless already online. The Connection then
 * calls back Connected, Disconnected or Faulted, and this class turns those into
 * ConnectionStateMessage text. On Connected it builds a RemoteApi over the same client and hands
 * it to the IConnected the caller supplied.
 */
using Ascon.Pilot.Common.Connection;
using Ascon.Pilot.Server.Api;
using Pilot.Connection.Remote;
using System;
using System.Security;
using System.Threading.Tasks;

namespace Pilot.Connection
{
    internal class ClientConnection : IClientConnection, IDisposable, IConnectionListener
    {
        private readonly IConnected _connected;
        private readonly string _serverName;
        private ConnectionCredentials _credentials;
        private HttpPilotClient _client;
        private Connection _connection;

        public event EventHandler<string> ConnectionStateMessage;

        public ClientConnection(IConnected connected, string serverName)
        {
            _connected = connected;
            _serverName = serverName;
        }

        /// <summary>
        /// Offline both before the first Start and after Dispose has cleared the connection.
        /// </summary>
        public ConnectionState GetConnectionState()
        {
            if (_connection == null)
            {
                return ConnectionState.Offline;
            }
            return _connection.IsConnected
                ? ConnectionState.Online
                : ConnectionState.Offline;
        }

        public Task Start(ConnectionCredentials credentials, int licenseCode, bool useConnectionLoop, string identityName)
        {
            if (GetConnectionState() == ConnectionState.Online)
            {
                return Task.CompletedTask;
            }

            // Tears down any earlier client and connection first; the ForceOffline inside Dispose
            // keeps an old retry loop from reconnecting alongside the new pair.
            Dispose();

            _credentials = credentials;
            _client = new HttpPilotClient(_credentials.GetConnectionString(), _credentials.GetConnectionProxy(), false);
            _connection = new Connection(_client, credentials, this);
            return _connection.Connect(licenseCode, useConnectionLoop, identityName);
        }

        public void Stop()
        {
            // When not online, nothing is torn down here.
            if (GetConnectionState() != ConnectionState.Online)
                return;
            Dispose();
        }

        public void Connected()
        {
            try
            {
                var remoteApi = new RemoteApi(_client, this._serverName);
                _connected.OnConnected(remoteApi);
                var handler = ConnectionStateMessage;
                handler?.Invoke(this, "Success connection to database: " + _credentials.GetConnectionString() + "/" + _credentials.DatabaseName);
            }
            catch (Exception ex)
            {
                var handler = ConnectionStateMessage;
                handler?.Invoke(this, ex.Message);
                // Login has already set IsConnected, so this flips it back; the Connect loop then
                // sees the flag on its next pass and calls Disconnect, which ends in Disconnected
                // and Dispose here.
                _connection.ForceOffline();
            }
        }

        public void Disconnected(Exception exception)
        {
            // Reached from Connection.Disconnect, so the pair is dropped whenever the connection
            // reports a disconnect; a null exception is a normal disconnect and raises no message.
            Dispose();
            if (exception != null)
            {
                ConnectionStateMessage?.Invoke(this, exception.Message);
            }
        }

        public void Faulted(Exception ex)
        {
            ConnectionStateMessage?.Invoke(this, ex.Message);
        }

        /// <summary>
        /// ForceOffline comes first so the connection's loop stops before its client is disposed;
        /// both fields are cleared, so a second call finds them null and does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_connection != null)
            {
                _connection.ForceOffline();
                _connection = null;
            }

            if (_client != null)
            {
                _client?.Disconnect();
                _client?.Dispose();
                _client = null;
            }

        }
    }
}
