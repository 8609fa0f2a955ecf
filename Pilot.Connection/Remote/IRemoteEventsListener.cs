/*
 * Receives changeset data together with a rule id.
 */
using Ascon.Pilot.DataClasses;
using System;

namespace Pilot.Connection.Remote
{
    public interface IRemoteEventsListener
    {
        void NotifyChange(Guid ruleId, DChangesetData data);
    }
}
