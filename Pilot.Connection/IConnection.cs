/*
 * Declares connection control: connect with license and identity settings, reconnect, disconnect,
 * force offline, plus a flag reporting whether connected.
 */
using System.Threading.Tasks;

namespace Pilot.Connection
{
    public interface IConnection
    {
        bool IsConnected { get; }
        Task Connect(int licenseCode, bool useConnectionLoop, string identityName);
        Task Reconnect();
        void Disconnect();
        void ForceOffline();
    }
}
