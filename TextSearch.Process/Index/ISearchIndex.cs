/*
 * Contract for a disposable full-text index of Model records, opened on a directory, written per
 * model and searched with sorting and a hit limit.
 */
using Lucene.Net.Search;
using System;

namespace TextSearch.Process.Index
{
    public interface ISearchIndex : IDisposable
    {
        void Init(string indexDirectory, bool fixIndex = false);
        bool AddDocument(Model model);
        bool UpdateDocument(Model model);
        bool DeleteDocument(Model model);
        SearchResult Search(string queryString, Sort sort, int n);
        void Clear();
    }
}
