/*
 * Groups the server, events, file archive and remote commands APIs behind one object that also
 * accepts a notification listener.
 */
using Ascon.Pilot.Server.Api.Contracts;

namespace Pilot.Connection.Remote
{
    public interface IRemoteApi
    {
        IServerApi GetServerApi();
        IRemoteEventsApi GetEventsApi();
        IFileArchiveApi GetFileArchiveApi();
        IRemoteCommandsApi GetRemoteCommandsApi();


        void SetRemoteApiListener(IRemoteApiListener listener);
    }
}
