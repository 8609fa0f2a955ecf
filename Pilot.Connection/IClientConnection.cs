/*
 * Declares a disposable client connection that reports its state, is started with credentials,
 * license code, loop flag and identity name, and is stopped.
 */
using Ascon.Pilot.Server.Api;
using System;
using System.Threading.Tasks;

namespace Pilot.Connection
{
    interface IClientConnection : IDisposable
    {
        Ascon.Pilot.Common.Connection.ConnectionState GetConnectionState();
        Task Start(ConnectionCredentials credentials, int licenseCode, bool useConnectionLoop, string identityName);
        void Stop();
    }
}
