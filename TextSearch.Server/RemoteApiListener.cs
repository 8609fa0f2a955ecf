/*
 * Receives remote API notifications but acts only on search results. These go to the listener
 * registered last, and results that arrive before any registration are dropped.
 */
using System.Collections.Concurrent;
using Ascon.Pilot.DataClasses;
using Pilot.Connection.Remote;

namespace TextSearch.Server
{
    internal class RemoteApiListener : IRemoteApiListener
    {
        private ISearchResultListener? _searchResultListener;

        public void RegisterSearchListener(ISearchResultListener listener)
        {
            // Replaces any earlier listener, so only one is served.
            _searchResultListener = listener;
        }

        public void NotifyMetadataChanged(long version)
        {

        }

        public void NotifyChangeSet(DChangeset changeSet)
        {

        }

        public void NotifySearchResult(DSearchResult searchResult)
        {
            _searchResultListener?.OnResult(searchResult);
        }
    }
}
