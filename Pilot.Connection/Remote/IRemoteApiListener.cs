/*
 * Receives notifications of a new metadata version, a changeset and a search result.
 */
using Ascon.Pilot.DataClasses;

namespace Pilot.Connection.Remote
{
    public interface IRemoteApiListener
    {
        void NotifyMetadataChanged(long version);
        void NotifyChangeSet(DChangeset changeSet);
        void NotifySearchResult(DSearchResult searchResult);
    }
}
