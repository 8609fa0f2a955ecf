/*
 * Wraps server calls made through IRemoteApi so that each one first checks the connection and,
 * when the error is one that reconnecting could help, is retried once. The retry goes through the
 * same Call path, so it asks for a reconnect again if the connection is still down.
 */
using System;
using System.Collections.Generic;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api;
using Pilot.Connection.Remote;

namespace Pilot.Connection
{
    class RemoteSource : IRemoteSource
    {
        private readonly IRemoteApi _remoteApi;
        private readonly  IConnection _connection;

        public RemoteSource(IRemoteApi remoteApi, IConnection connection)
        {
            _remoteApi = remoteApi;
            _connection = connection;
        }

        public Guid GetDatabaseId()
        {
            return Call(() => _remoteApi.GetServerApi().GetDatabaseInfo().DatabaseId);
        }

        public INMetadata GetMetadata(long version)
        {
            // The explicit type argument lets the DMetadata result be returned as INMetadata.
            return Call<DMetadata>(() => _remoteApi.GetServerApi().GetMetadata(version));
        }

        public IEnumerable<INObject> GetObjects(Guid[] ids)
        {
            return Call(() => _remoteApi.GetServerApi().GetObjects(ids));
        }

        public DDatabaseInfo OpenDatabase()
        {
            return Call(() => _remoteApi.GetServerApi().OpenDatabase());
        }

        public DChangeset Change(DChangesetData changes)
        {
            return Call(() => _remoteApi.GetServerApi().Change(changes));
        }

        /// <summary>
        /// Makes at most two attempts: the second runs with tryReconnect false and rethrows
        /// whatever it fails with. Errors for which ReconnectCouldHelp is false are rethrown at
        /// once.
        /// </summary>
        private T Call<T>(Func<T> func, bool tryReconnect = true)
        {
            try
            {
                CheckConnected();
                return func();
            }
            catch (Exception ex)
            {
                if (ex.ReconnectCouldHelp())
                {
                    if (tryReconnect)
                        return Call(func, false);
                }
                throw;
            }
        }

        private void CheckConnected()
        {
            if (_connection.IsConnected) return;
            // Starts a reconnect with the last license code and identity; the returned task is not
            // awaited.
            _connection.Reconnect();
        }
    }
}
