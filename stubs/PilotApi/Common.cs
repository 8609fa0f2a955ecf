// Replacement for the document server's client library (not served here): connection settings
// and the protection of stored passwords.
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace Ascon.Pilot.Common.Connection
{
    public enum ConnectionState { Offline, Online }

    [Serializable]
    public class ConnectionParams
    {
        public string Server { get; set; }
        public string UserName { get; set; }
        [XmlIgnore]
        public SecureString Password { get; set; }
    }
}

namespace Ascon.Pilot.Common.DataProtection
{
    /// <summary>
    /// Protects data with an AES key derived from this machine's identity (there is no DPAPI here),
    /// so a protected value reads back only on the machine that wrote it.
    /// </summary>
    public static class ProtectedDataEx
    {
        private static byte[] MachineKey(DataProtectionScope scope)
        {
            var machineId = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : string.Empty;
            var owner = scope == DataProtectionScope.CurrentUser ? Environment.UserName : string.Empty;
            return SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + machineId + "|" + owner));
        }

        public static byte[] Protect(SecureString value, DataProtectionScope scope)
        {
            if (value == null)
                return null;
            using var aes = Aes.Create();
            aes.Key = MachineKey(scope);
            var plain = Encoding.UTF8.GetBytes(value.ConvertToString());
            return aes.IV.Concat(aes.EncryptCbc(plain, aes.IV)).ToArray();
        }

        public static SecureString Unprotect(byte[] data, DataProtectionScope scope)
        {
            if (data == null)
                return null;
            using var aes = Aes.Create();
            aes.Key = MachineKey(scope);
            var plain = aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
            return Encoding.UTF8.GetString(plain).ConvertToSecureString();
        }

        /// <summary>
        /// Re-protects a stored base64 value with a fresh protector, so the same password reads
        /// back from a new ciphertext.
        /// </summary>
        public static string ConvertToNewDataProtector(string protectedBase64)
        {
            var value = Unprotect(Convert.FromBase64String(protectedBase64), DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(Protect(value, DataProtectionScope.LocalMachine));
        }

        public static SecureString ConvertToSecureString(this string value)
        {
            var secure = new SecureString();
            foreach (var c in value ?? string.Empty)
                secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }

        public static string ConvertToString(this SecureString value)
        {
            return value == null ? null : new System.Net.NetworkCredential(string.Empty, value).Password;
        }
    }
}
