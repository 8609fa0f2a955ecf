/*
 * Receives each search result through the OnResult callback.
 */
using Ascon.Pilot.DataClasses;

namespace TextSearch.Server {
    interface ISearchResultListener {
        void OnResult(DSearchResult result);
    }
}
