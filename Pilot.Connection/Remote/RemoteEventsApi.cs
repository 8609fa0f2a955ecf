/*
 * Forwards change subscription and acknowledgement calls to the events API of an HttpPilotClient.
 * As that API's callback, it passes change notifications on to a single listener.
 */
using System;
using System.Collections.Generic;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api;
using Ascon.Pilot.Server.Api.Contracts;

namespace Pilot.Connection.Remote
{
    internal class RemoteEventsApi : IRemoteEventsApi, IEventsApi, IEventsCallback
    {
        private readonly IEventsApi _eventsApi;
        private IRemoteEventsListener _remoteEventsListener;

        public RemoteEventsApi(HttpPilotClient client)
        {
            // Registering this object as the callback is what routes the server's change
            // notifications to NotifyChange.
            _eventsApi = client.GetEventsApi(this);
        }

        public void SubscribeChanges(IEnumerable<DRule> rules)
        {
            _eventsApi.SubscribeChanges(rules);
        }

        public List<Tuple<Guid, DChangesetData[]>> GetMissedChanges()
        {
            return _eventsApi.GetMissedChanges();
        }

        public List<Tuple<Guid, DChangesetData[]>> GetMissedChanges(int changesetsLimit)
        {
            return _eventsApi.GetMissedChanges(changesetsLimit);
        }

        public void AcceptChange(Guid changeId, Guid ruleId)
        {
            _eventsApi.AcceptChange(changeId, ruleId);
        }

        public void SetEventsListener(IRemoteEventsListener remoteEventsListener)
        {
            // A later call replaces the listener.
            _remoteEventsListener = remoteEventsListener;
        }

        public void NotifyChange(Guid ruleId, DChangesetData change)
        {
            // Notifications that arrive before SetEventsListener are dropped.
            _remoteEventsListener?.NotifyChange(ruleId, change);
        }
    }
}
