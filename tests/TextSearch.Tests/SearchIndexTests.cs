/*
 * Checks the SearchIndex rules directly, on a fresh index in its own temp folder. The rules
 * covered are stemming and yo folding, split compound words, the analyzer's token stream, and
 * numeric and wildcard queries. They also cover update and delete by object id, and when writes
 * are committed and source files removed. Add writes a .txt named after a new object id and
 * indexes it. Find returns the set of matching object ids.
 */
using System.Collections.Generic;
using Lucene.Net.Analysis.TokenAttributes;
using Lucene.Net.Index;
using Lucene.Net.Search;
using TextSearch.Process;
using TextSearch.Process.Index;
using Xunit;

namespace TextSearch.Tests;

/// <summary>The rules that searching rests on, through the index the server keeps.</summary>
public class SearchIndexTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "index-" + Guid.NewGuid());
    private readonly SearchIndex _index = new SearchIndex();

    public SearchIndexTests()
    {
        // xUnit makes a new instance per test, so each test opens its own index. Dispose closes
        // the index before deleting the folder.
        _index.Init(Path.Combine(_folder, "index"));
    }

    public void Dispose()
    {
        _index.Dispose();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void Words_are_found_in_any_English_or_Russian_form_and_either_spelling_of_yo()
    {
        var english = Add("The reports were running late");
        var russian = Add("Новые документы на ёлке");

        Assert.Contains(english, Find("report"));
        Assert.Contains(english, Find("run"));
        Assert.Contains(russian, Find("документ"));
        // "елке" and the upper-case "ЁЛКЕ" both find "ёлке", so ё and е match and case does not
        // matter.
        Assert.Contains(russian, Find("елке"));
        Assert.Contains(russian, Find("ЁЛКЕ"));
    }

    [Fact]
    public void Joined_words_are_found_whole_and_by_their_parts()
    {
        var id = Add("Send it by e-mail to invoice-2024");

        Assert.Contains(id, Find("mail"));
        Assert.Contains(id, Find("2024"));
        Assert.Contains(id, Find("\"e-mail\""));
    }

    [Fact]
    public void A_token_stacked_twice_at_one_position_is_kept_once_and_a_later_repeat_stays()
    {
        using var analyzer = SearchIndex.CreateAnalyzer();
        using var stream = analyzer.GetTokenStream("content", "word, word");
        var term = stream.AddAttribute<ICharTermAttribute>();
        var tokens = new List<string>();
        stream.Reset();
        while (stream.IncrementToken())
            tokens.Add(term.ToString());
        stream.End();

        // The input first comes out whole, then word by word. The two "word" tokens sit at
        // different positions, so both are kept.
        Assert.Equal(new[] { "word, word", "word", "word" }, tokens);
    }

    [Fact]
    public void Prefixed_numbers_match_numeric_fields_terms_must_all_match_and_may_start_with_a_wildcard()
    {
        var alpha = Add("alpha invoice", typeId: 1);
        var beta = Add("beta invoice", typeId: 2);

        // TypeId values are queried with &#32; written before the number, both in a single term
        // and at each end of a range. "invoice beta" returns only beta, so every term must match.
        Assert.Equal(new[] { alpha }, Find("DObject.TypeId:&#32;1"));
        Assert.Equal(2, Find("DObject.TypeId:[&#32;1 TO &#32;2]").Count);
        Assert.Equal(new[] { beta }, Find("invoice beta"));
        Assert.Equal(new[] { alpha }, Find("*pha"));
    }

    [Fact]
    public void Update_replaces_and_delete_removes_the_document_by_object_id()
    {
        var id = Add("old words");
        var path = Documents.Write(_folder, "new.txt", "fresh words");

        // UpdateDocument matches on ObjectId, so the same id now points at new.txt and the old
        // words are no longer found.
        Assert.True(_index.UpdateDocument(new Model { ObjectId = id.ToString(), Filename = path, FileExt = ".txt", TypeId = "1" }));
        Assert.Empty(Find("old"));
        Assert.Equal(new[] { id }, Find("fresh"));

        Assert.True(_index.DeleteDocument(new Model { ObjectId = id.ToString() }));
        Assert.Empty(Find("fresh"));
    }

    [Fact]
    public void Written_documents_are_committed_and_their_downloaded_files_removed()
    {
        // The eleventh write removes the files at once, and commits what they gave first.
        var first = Enumerable.Range(0, 11).Select(_ => Add("early words")).ToArray()[0];
        // Add names each file after its object id, so this path is the first document's file.
        Assert.False(File.Exists(Path.Combine(_folder, first + ".txt")));
        using (var reader = DirectoryReader.Open(Lucene.Net.Store.FSDirectory.Open(Path.Combine(_folder, "index"))))
            Assert.Equal(11, reader.NumDocs);

        var id = Add("committed words");
        var path = Path.Combine(_folder, id + ".txt");

        // The twelfth file comes one write after the last removal, so it is removed later. Up to
        // 20 seconds are allowed for that.
        Eventually.True(() => !File.Exists(path), 20);
        // A second SearchIndex over the same folder finding the document shows that the write was
        // committed to disk.
        using var reopened = new SearchIndex();
        reopened.Init(Path.Combine(_folder, "index"));
        Assert.Equal(new[] { id }, reopened.Search("committed", Sort.RELEVANCE, 10).Found);
    }

    private Guid Add(string text, int typeId = 1)
    {
        var id = Guid.NewGuid();
        var path = Documents.Write(_folder, id + ".txt", text);
        Assert.True(_index.AddDocument(new Model { ObjectId = id.ToString(), Filename = path, FileExt = ".txt", TypeId = typeId.ToString() }));
        return id;
    }

    /// <summary>
    /// Found is a set, so a document matching more than once appears once and order does not count.
    /// </summary>
    private HashSet<Guid> Find(string query) => _index.Search(query, Sort.RELEVANCE, 100).Found;
}
