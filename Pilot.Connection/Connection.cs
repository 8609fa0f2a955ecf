/*
 * Logs one HttpPilotClient in to a database with stored credentials, and keeps retrying while the
 * failure is one that reconnecting could help. Connect loops until IsConnected, running
 * ConnectionProcess on each pass and waiting RECONNECT_TIMEOUT between retries. ForceOffline sets
 * a flag that ends the loop and makes ConnectionLost ignore later losses. The client calls
 * ConnectionLost, registered in the constructor, which restarts the same loop with the last
 * license code and identity. Results go to the IConnectionListener: Connected after login, Faulted
 * on errors, and Disconnected after a disconnect.
 */
using Ascon.Pilot.Common.Connection;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api;
using Ascon.Pilot.Server.Api.Contracts;
using Ascon.Pilot.Transport;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pilot.Connection
{
    public class Connection : IConnection, IConnectionLostListener
    {
        private const int RECONNECT_TIMEOUT = 5000;

        private readonly HttpPilotClient _client;
        private readonly ConnectionCredentials _credentials;
        private readonly IConnectionListener _connectionListener;
        /// <summary>
        /// Serializes Disconnect and ConnectionLost.
        /// </summary>
        private readonly object _locker = new object();
        /// <summary>
        /// Lets only one login run at a time when several Connect loops overlap.
        /// </summary>
        private readonly SemaphoreSlim _connectionSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Once set, ConnectionLost returns at once and the Connect loop stops; only a new Connect
        /// call clears it.
        /// </summary>
        private bool _isForceDisconnected;
        private int _licenseCode;
        private string _identityName;

        public Connection(HttpPilotClient client, ConnectionCredentials credentials, IConnectionListener connectionListener)
        {
            _client = client;
            _credentials = credentials;
            _connectionListener = connectionListener;
            client.SetConnectionLostListener(this);
            IsConnected = false;
        }


        public bool IsConnected { get; private set; }

        /// <summary>
        /// Returns when logged in, after a forced disconnect, or after a retryable failure with
        /// useConnectionLoop false. Example with the loop on: a retryable error on the first try
        /// reports Faulted, waits 5000 ms, then tries again.
        /// </summary>
        public async Task Connect(int licenseCode, bool useConnectionLoop, string identityName)
        {
            _isForceDisconnected = false;
            _licenseCode = licenseCode;
            _identityName = identityName;
            while (!IsConnected)
            {
                try
                {
                    if (_isForceDisconnected)
                    {
                        Disconnect();
                        break;
                    }
                    await ConnectionProcess(licenseCode, identityName);
                }
                catch (Exception ex)
                {
                    if (!_isForceDisconnected)
                    {
                        _connectionListener.Faulted(ex);
                    }
                    if (ex.ReconnectCouldHelp())
                    {
                        if (!useConnectionLoop)
                        {
                            _connectionListener.Faulted(ex);
                            break;
                        }
                        // Waits 5000 ms between attempts without holding the calling thread, so
                        // a caller such as ConnectionLost gets its thread and lock back.
                        await Task.Delay(RECONNECT_TIMEOUT);
                        // Forced offline while waiting: its owner has replaced or stopped it and
                        // already disconnected it, so it must not report a disconnect again.
                        if (_isForceDisconnected)
                            break;
                        continue;
                    }
                    // Any other error ends the loop; the flag also stops ConnectionLost from
                    // restarting it before the exception reaches the caller.
                    ForceOffline();
                    throw;
                }
            }
        }

        public Task Reconnect()
        {
            // Reuses the values stored by the last Connect; before any Connect they are 0 and
            // null.
            return Connect(_licenseCode, true, _identityName);
        }

        public void Disconnect()
        {
            lock (_locker)
            {
                try
                {
                    _client.Disconnect();
                    IsConnected = false;
                    _connectionListener.Disconnected(null);
                }
                catch (Exception e)
                {
                    _connectionListener.Disconnected(e);
                }
            }
        }

        public void ForceOffline()
        {
            _isForceDisconnected = true;
            IsConnected = false;
        }

        public void ConnectionLost(Exception ex = null)
        {
            lock (_locker)
            {
                if (_isForceDisconnected)
                    return;
                IsConnected = false;
                // The task is not awaited here, so a failure that ends this loop is rethrown only
                // into that task.
                Connect(_licenseCode, true, _identityName);
            }
        }

        private async Task ConnectionProcess(int licenseCode, string identityName)
        {
            // Checked both before and after taking the semaphore: a loop that waited while another
            // one logged in finds IsConnected true and skips a second login.
            if (!IsConnected)
            {
                await _connectionSemaphore.WaitAsync();
                try
                {
                    if (!IsConnected)
                    {
                        _client.Connect(false);

                        var authenticationApi = _client.GetAuthenticationAsyncApi();
                        var identity = new SelfIdentity { Id = identityName };
                        await authenticationApi.LoginWithIdentityAsync(_credentials.DatabaseName, _credentials.Username,
                            _credentials.ProtectedPassword, licenseCode, identity);

                        // Set only after login succeeds and before Connected is called, so the
                        // listener already sees the connection online.
                        IsConnected = true;
                        _connectionListener.Connected();
                    }
                }
                finally
                {
                    _connectionSemaphore.Release();
                }
            }
        }
    }
}
