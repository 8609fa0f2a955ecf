/*
 * Declares a callback that receives the IRemoteApi through one method.
 */
using Pilot.Connection.Remote;

namespace Pilot.Connection
{
    public interface IConnected
    {
        void OnConnected(IRemoteApi remoteApi);
    }
}
