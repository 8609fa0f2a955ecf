/*
 * Adapts a Lucene IndexWriter to IIndexWriter, passing the uncommitted-changes check and the
 * commit straight through to the wrapped writer.
 */
using Lucene.Net.Index;

namespace TextSearch.Process.Index;

class IndexWriterWrapper : IIndexWriter
{
    private readonly IndexWriter _writer;

    public IndexWriterWrapper(IndexWriter writer)
    {
        _writer = writer;
    }

    public bool HasUncommittedChanges()
    {
        return _writer.HasUncommittedChanges();
    }

    public void Commit()
    {
        _writer.Commit();
    }
}
