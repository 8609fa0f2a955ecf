/*
 * Maintains a Lucene index on disk built from Model records, and searches it. Init opens the
 * directory, the writer, a near-real-time searcher manager and a background reopen thread, and
 * must run before any other call. Each write goes through the tracking writer and stores its
 * generation in _reopenToken; Search waits for that generation so it sees the write. Commits are
 * not made per write: SearchIndexCommit batches them and afterwards deletes the source files of
 * processed models, except in Clear, which commits at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using J2N.Threading;
using log4net;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.Miscellaneous;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using TextSearch.Process.Analyzer;
using TextSearch.Process.Parsers;

namespace TextSearch.Process.Index
{
    public class SearchIndex: ISearchIndex
    {
        /// <summary>
        /// Serialises only the generation wait in Search; writes do not take it.
        /// </summary>
        private readonly object _locker = new object();
        private readonly ILog _logger = LogManager.GetLogger(typeof(SearchIndex));
        private Lucene.Net.Analysis.Analyzer _analyzer;
        private FSDirectory _index;
        private IndexWriter _writer;
        private TrackingIndexWriter _trackingIndexWriter;
        private SearcherManager _searcherManager;
        private ControlledRealTimeReopenThread<IndexSearcher> _reopenThread;
        private SearchIndexCommit _commit;
        /// <summary>
        /// Generation returned by the latest add, update, delete or DeleteAll; 0 right after Init.
        /// </summary>
        private long _reopenToken;
        private bool _isDisposed;

        /// <summary>
        /// ObjectId and Context use KeywordAnalyzer, so each value stays one exact term that Term
        /// lookups and context filters can match. Every other field, Content included, goes through
        /// EnRuAnalyzer, both at indexing and at query parsing.
        /// </summary>
        public static Lucene.Net.Analysis.Analyzer CreateAnalyzer()
        {
            return new PerFieldAnalyzerWrapper(
                new EnRuAnalyzer(),
                new Dictionary<string, Lucene.Net.Analysis.Analyzer>
                {
                    { FieldNames.ObjectId, new KeywordAnalyzer() },
                    { FieldNames.Context, new KeywordAnalyzer() }
                });
        }

        public void Init(string indexDirectory, bool fixIndex=false)
        {
            // Init runs again on each reconnection: the index opened before is closed first, so
            // what it holds is committed and one writer alone has the directory. Its last token
            // belongs to the writer it replaced.
            Dispose();
            // Cleared after Dispose so that a later Dispose closes the objects created below.
            _isDisposed = false;
            _reopenToken = 0;
            _analyzer = CreateAnalyzer();
            _index = FSDirectory.Open(new DirectoryInfo(indexDirectory), NoLockFactory.GetNoLockFactory());

            // CheckIndex.FixIndex drops the segments it reports as bad, so documents held in them
            // are lost from the index.
            if (fixIndex)
            {
                var checkIndex = new CheckIndex(_index);
                var status = checkIndex.DoCheckIndex();
                if (status.Clean)
                {
                    _logger.Info("Index is OK");
                }
                else
                {
                    _logger.Info($"Index is corrupted. Number of bad segments: {status.NumBadSegments}. Trying to fix index...");
                    checkIndex.FixIndex(status);
                    _logger.Info("FixIndex completed");
                }
            }

            // CREATE_OR_APPEND reuses an existing index or creates an empty one; added documents
            // are buffered in up to 32 MB of memory before a segment is flushed.
            var indexConfig = new IndexWriterConfig(LuceneVersion.LUCENE_48, _analyzer) { OpenMode = OpenMode.CREATE_OR_APPEND, RAMBufferSizeMB = 32.0 };
            _writer = new IndexWriter(_index, indexConfig);
            _commit = new SearchIndexCommit(new IndexWriterWrapper(_writer));
            _trackingIndexWriter = new TrackingIndexWriter(_writer);
            // Readers come straight from the writer with deletes applied, so uncommitted changes
            // become searchable after a reopen.
            _searcherManager = new SearcherManager(_writer, true, null);
            // When nobody waits, the thread reopens at most every 3 seconds; while a caller waits
            // for a generation, it reopens within about 0.01 seconds.
            _reopenThread = new ControlledRealTimeReopenThread<IndexSearcher>(_trackingIndexWriter, _searcherManager, targetMaxStaleSec: 3.0, targetMinStaleSec: 0.01);
            _reopenThread.Start();
        }

        public void Clear()
        {
            // Unlike the other writes, this commits immediately instead of leaving it to
            // SearchIndexCommit.
            _reopenToken = _trackingIndexWriter.DeleteAll();
            _writer.Commit();
        }

        public SearchResult Search(string queryString, Sort sort, int n)
        {
            lock (_locker)
            {
                // Blocks until a searcher reflecting the last recorded write is available, so a
                // document just added can be found.
                _reopenThread.WaitForGeneration(_reopenToken);
            }

            CheckIndexInitialized();
            
            // Query terms without a field prefix search Content.
            var query = new NumericAwareQueryParser(LuceneVersion.LUCENE_48, FieldNames.Content, _analyzer).Parse(queryString);

            var searcher = _searcherManager.Acquire();
            try
            {
                var docs = searcher.Search(query, null, n, sort);
                var hits = docs.ScoreDocs;
                // The set collapses hits that share an ObjectId, so its count can be below the
                // number of hits. TotalHits counts all matches, not only the first n: with n = 10
                // and 25 matches, at most 10 ids come back with TotalHits 25.
                var hashSet = new HashSet<Guid>();

                foreach (var hit in hits)
                {
                    var document = searcher.Doc(hit.Doc);
                    // ObjectId is the only stored field; its value must be in a form the Guid
                    // constructor accepts, or this throws.
                    hashSet.Add(new Guid(document.Get(FieldNames.ObjectId)));
                }

                return new SearchResult(hashSet, docs.TotalHits);
            }
            finally
            {
                // Releasing in finally keeps the searcher's reference count balanced even when
                // reading a document throws.
                _searcherManager.Release(searcher);
            }
        }

        public bool AddDocument(Model model)
        {
            CheckIndexInitialized();
            
            _logger.Info("Processing document " + model.ObjectId + " (add)");
            var document = GetDocument(model);
            
            if (document != null)
            {
                var fileName = Path.GetFileName(model.Filename);
                var extension = model.FileExt.TrimStart('.').ToUpper();

                // No lookup by ObjectId happens here, so adding the same model twice leaves two
                // documents; UpdateDocument replaces instead.
                _reopenToken = _trackingIndexWriter.AddDocument(document.Fields);
                // Passing the model restarts the commit idle timer and queues the model's file for
                // deletion after the next commit.
                _commit.OnWriteActivity(model);
                
                _logger.Info($"{extension} file added to search index (file name: {fileName} | document: {model.ObjectId}){Environment.NewLine}{Environment.NewLine}");
                
                return true;
            }

            _logger.Error("Failed to load document with id " + model.ObjectId);

            return false;
        }

        public bool UpdateDocument(Model model)
        {
            CheckIndexInitialized();

            _logger.Info("Processing document " + model.ObjectId + " (update)");
            var document = GetDocument(model);
            if (document != null)
            {
                var searchTerm = new Term(FieldNames.ObjectId, model.ObjectId);
                // Deletes every document whose ObjectId term equals the model's and adds the new
                // one, as a single step of the writer.
                _reopenToken = _trackingIndexWriter.UpdateDocument(searchTerm, document.Fields);
                _commit.OnWriteActivity(model);
                return true;
            }

            _logger.Error("Failed to load document with id " + model.ObjectId);
            return false;
        }

        public bool DeleteDocument(Model model)
        {
            CheckIndexInitialized();

            var searchTerm = new Term(FieldNames.ObjectId, model.ObjectId);
            _reopenToken = _trackingIndexWriter.DeleteDocuments(searchTerm);
            // No model is passed, so only the idle timer restarts and no file is queued for
            // deletion.
            _commit.OnWriteActivity();
            return true;
        }

        public void Dispose()
        {
            if (_isDisposed)
                return;

            // The reopen thread stops first so it no longer reopens from the writer. Disposing
            // _commit then commits pending changes and deletes queued files while the writer is
            // still open, and the directory closes last.
            _reopenThread?.Dispose();
            _commit?.Dispose();
            _analyzer?.Dispose();
            _searcherManager?.Dispose();
            _writer?.Dispose();
            _index?.Dispose();

            _isDisposed = true;
        }

        private void CheckIndexInitialized()
        {
            if (_index == null)
            {
                throw new Exception("SearchIndex not initialized. Call Init method first.");
            }
        }

        /// <summary>
        /// Returns null when extraction fails; AddDocument and UpdateDocument then report failure
        /// without touching the index.
        /// </summary>
        private Document GetDocument(Model model)
        {
            var fileName = Path.GetFileName(model.Filename);
            var extension = model.FileExt.TrimStart('.').ToUpper();
            
            _logger.Info("Parsing " + extension + " file " + fileName);

            var parser = new ContentExtractor();
            var extract = parser.Parse(model.Filename, model.FileExt);

            // не смогли текст - считаем ошибкой
            if (extract == null)
            {
                _logger.Error($"{Environment.NewLine}{Environment.NewLine}Failed to parse {extension} file {fileName} (document: {model.ObjectId}){Environment.NewLine}{Environment.NewLine}");

                return null;
            }

            _logger.Info(extension + " file successfully parsed (file name: " + fileName + ")");

            // ObjectId is indexed unanalyzed and stored: Search reads it back, and update and
            // delete match on it.
            var document = new Document
            {
                new StringField(FieldNames.ObjectId, model.ObjectId, Field.Store.YES),
            };

            // расширение файла
            if (!string.IsNullOrEmpty(model.FileExt))
            {
                document.Add(new StringField(FieldNames.Extention, model.FileExt, Field.Store.NO));
            }

            // тип документа (MimeType в нашем случае)
            if (!string.IsNullOrEmpty(extract.MediaType))
            {
                document.Add(new StringField(FieldNames.MediaType, extract.MediaType, Field.Store.NO));
            }

            // если контент удалось получить
            if (!string.IsNullOrEmpty(extract.Content))
            {
                document.Add(new TextField(FieldNames.Content, extract.Content, Field.Store.NO));
            }

            // id типа документа
            if (!string.IsNullOrEmpty(model.TypeId))
            {
                // int.Parse throws on a TypeId that is not a whole number, so the add or update
                // ends in an exception instead of returning false.
                document.Add(new Int32Field(FieldNames.TypeId, int.Parse(model.TypeId), Field.Store.NO));
            }

            // id файла вложения
            if (!string.IsNullOrEmpty(model.FileId))
            {
                document.Add(new StringField(FieldNames.FileId, model.FileId, Field.Store.NO));
            }

            // размер вложения
            document.Add(new Int64Field(FieldNames.Size, extract.Size, Field.Store.NO));

            // дата создания 
            document.Add(new StringField(FieldNames.CreationTime, DateTools.DateToString(extract.CreationTime, DateResolution.SECOND), Field.Store.NO));

            // дата изменения
            document.Add(new StringField(FieldNames.LastWriteTime, DateTools.DateToString(extract.LastWriteTime, DateResolution.SECOND), Field.Store.NO));

            // контекст поиска
            if (!string.IsNullOrEmpty(model.Context))
            {
                // Each ';'-separated value becomes its own exact term: "a;b" adds the terms "a"
                // and "b", so a filter on either one matches.
                var contexts = model.Context.Split(';');
                foreach (var context in contexts)
                {
                    document.Add(new StringField(FieldNames.Context, context, Field.Store.NO));
                }
            }

            return document;
        }
    }
}
