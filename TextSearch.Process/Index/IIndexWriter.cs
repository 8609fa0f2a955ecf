/*
 * Minimal commit contract: report pending changes and commit them.
 */
using Lucene.Net.Index;

namespace TextSearch.Process.Index
{
    internal interface IIndexWriter
    {
        bool HasUncommittedChanges();
        void Commit();
    }
}
