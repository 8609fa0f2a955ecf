/*
 * Declares a remote events listener that can also be told to start listening.
 */
using Pilot.Connection.Remote;

namespace Pilot.Connection.Rules
{
    public interface IEventsChangesHandler : IRemoteEventsListener
    {
        void StartListen();
    }
}
