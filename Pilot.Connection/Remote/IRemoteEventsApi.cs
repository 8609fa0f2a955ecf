/*
 * Combines the server events API and its callback contract with a settable changes listener.
 */
using Ascon.Pilot.Server.Api.Contracts;

namespace Pilot.Connection.Remote
{
    public interface IRemoteEventsApi : IEventsApi, IEventsCallback
    {
        void SetEventsListener(IRemoteEventsListener remoteEventsListener);
    }
}
