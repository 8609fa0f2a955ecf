/*
 * Runs the three search-index operations that Hangfire jobs invoke, each passing the document to
 * the search index. A false result or an exception is logged, and the matching task id is marked
 * failed in the tracker. The exception is not rethrown, so Hangfire sees the job finish normally.
 * The execution filter then finds the id already failed and leaves it failed instead of marking it
 * done.
 */
using Ascon.Pilot.DataClasses;
using log4net;
using System;
using TextSearch.Process;
using TextSearch.Process.Index;
using TextSearch.Server.Abstractions;

namespace TextSearch.Server.HangfireCustomization
{
    public class SearchIndexJobRunner : ISearchIndexJobRunner
    {
        private readonly ISearchIndex _searchIndex;
        private readonly IJobsQueueTracker _jobsQueueTracker;
        private readonly ILog _logger;

        public SearchIndexJobRunner(ISearchIndex searchIndex, IJobsQueueTracker jobsQueueTracker) {
            _searchIndex = searchIndex;
            _jobsQueueTracker = jobsQueueTracker;
            _logger = LogManager.GetLogger(typeof(SearchIndexJobRunner));
        }

        public void AddSearchIndexDocument(Model document) {
            try {
                bool ok = _searchIndex.AddDocument(document);

                if (!ok) {
                    HandleError(document.FileId, ChangeType.Created);
                }
            }
            catch (Exception ex) {
                HandleError(document.FileId, ChangeType.Created, ex);
            }
        }

        public void UpdateSearchIndexDocument(Model document) {
            try {
                bool ok = _searchIndex.UpdateDocument(document);

                if (!ok) {
                    HandleError(document.FileId, ChangeType.Updated);
                }
            }
            catch (Exception ex) {
                HandleError(document.FileId, ChangeType.Updated, ex);
            }
        }

        public void DeleteSearchIndexDocument(Model document) {
            try {
                bool ok = _searchIndex.DeleteDocument(document);

                if (!ok) {
                    HandleError(document.FileId, ChangeType.Deleted);
                }
            }
            catch (Exception ex) {
                HandleError(document.FileId, ChangeType.Deleted, ex);
            }
        }

        /// <summary>
        /// The change type maps back to this runner's method name, so the id matches the filter's.
        /// For example, Created with FileId "9" gives "AddSearchIndexDocument:9". When given, the
        /// exception is logged separately after the message.
        /// </summary>
        private void HandleError(string documentId, ChangeType changeType, Exception ex = null) {
            _logger.Error($"Failed to {changeType} search index document {documentId}");

            if (ex != null) {
                _logger.Error(ex);
            }

            string jobTaskId = _jobsQueueTracker.CreateJobTaskId(documentId, changeType);
            _jobsQueueTracker.SetFailed(jobTaskId);
        }
    }
}
