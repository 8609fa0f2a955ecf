/*
 * Exposes the inherited Password as bytes protected with local-machine scope, converting on every
 * access.
 */
using System;
using System.Security.Cryptography;
using Ascon.Pilot.Common.Connection;
using Ascon.Pilot.Common.DataProtection;

namespace Pilot.Connection.Settings;

[Serializable]
public class ServerConnectionParams : ConnectionParams
{
    /// <summary>
    /// Nothing is cached: each get protects Password again, and each set replaces Password.
    /// </summary>
    public byte[] SafePassword
    {
        get => ProtectedDataEx.Protect(Password, DataProtectionScope.LocalMachine);
        set => Password = ProtectedDataEx.Unprotect(value, DataProtectionScope.LocalMachine);
    }
}
