/*
 * Carries the Guids of found documents together with the total hit count of the search.
 */
using System;
using System.Collections.Generic;

namespace TextSearch.Process
{
    public class SearchResult
    {
        public SearchResult(HashSet<Guid> list, int totalHits)
        {
            Found = list;
            TotalHits = totalHits;
        } 
        public HashSet<Guid> Found { get; }

        public int TotalHits { get; }

        public static SearchResult Empty()
        {
            return new SearchResult(new HashSet<Guid>(), 0);
        }

        /// <summary>
        /// A count of -1 marks a failed search, distinct from Empty's 0 hits.
        /// </summary>
        public static SearchResult Error()
        {
            return new SearchResult(new HashSet<Guid>(), -1);
        }
    }
}
