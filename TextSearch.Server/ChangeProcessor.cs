/*
 * Turns a Pilot change notification into a Hangfire background job that adds, updates or removes a
 * search index entry. The asynchronous Process runs the synchronous overload on the thread pool
 * with the changed object's new state. That overload builds a Model from the first attached file
 * whose name SupportedFiles accepts, and it downloads the file body for creates and updates but
 * not for deletes. When no model can be built, nothing is enqueued; instead the job tracker marks
 * the matching task as failed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ascon.Pilot.DataClasses;
using Pilot.Connection;
using Pilot.Connection.Remote;
using log4net;
using Hangfire;
using System.Linq.Expressions;
using TextSearch.Process;
using TextSearch.Server.HangfireCustomization;
using TextSearch.Server.Abstractions;

namespace TextSearch.Server
{
    internal class ChangeProcessor : IChangeProcessor
    {
        private readonly IFileLoader _fileLoader;
        /// <summary>
        /// Filled from the provider's database directory once in the constructor and copied into
        /// every Model's Database.
        /// </summary>
        private readonly string _databaseName;
        private readonly ILog _logger;
        private readonly IJobsQueueTracker _jobsQueueTracker;

        public ChangeProcessor(IFileLoader fileLoader, ITextSearchDirectoryProvider directoryProvider, IJobsQueueTracker jobsQueueTracker)
        {
            _fileLoader = fileLoader;
            _jobsQueueTracker = jobsQueueTracker;
            _databaseName = directoryProvider.GetDatabaseDirectory();
            _logger = LogManager.GetLogger(typeof(ChangeProcessor));
        }

        public Task Process(ChangeType changeType, DChange change)
        {
            // Only change.New is passed on, so deletions are also modelled from the object's new
            // state.
            return Task.Run(() => Process(changeType, change.New));
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for any change type other than Created, Updated or
        /// Deleted.
        /// </summary>
        public void Process(ChangeType changeType, DObject document)
        {
            switch (changeType)
            {
                case ChangeType.Created:
                    var modelAdd = CreateModel(document);
                    if (modelAdd == null)
                    {
                        ChangeJobStatusToFailed(document, changeType);
                        return;
                    }
                    BackgroundJob.Enqueue<ISearchIndexJobRunner>(x => x.AddSearchIndexDocument(modelAdd));
                    break;
                case ChangeType.Updated:
                    var modelEdit = CreateModel(document);
                    if (modelEdit == null)
                    {
                        ChangeJobStatusToFailed(document, changeType);
                        return;
                    }
                    BackgroundJob.Enqueue<ISearchIndexJobRunner>(x => x.UpdateSearchIndexDocument(modelEdit));
                    break;
                case ChangeType.Deleted:
                    // Deletion passes downloadFile false, so no file body is fetched and the
                    // model's Filename is left unset.
                    var modelDelete = CreateModel(document, false);
                    if (modelDelete == null)
                    {
                        ChangeJobStatusToFailed(document, changeType);
                        return;
                    }
                    BackgroundJob.Enqueue<ISearchIndexJobRunner>(x => x.DeleteSearchIndexDocument(modelDelete));
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(changeType), changeType, null);
            }
        }

        private Model? CreateModel(DObject document, bool downloadFile = true)
        {
            // The first supported file wins, so an object with several supported files yields a
            // model for that one file only.
            var file = document.ActualFileSnapshot.Files.FirstOrDefault(f => SupportedFiles.IsSupported(f.Name));
            if (file == null) return null;

            var fileExt = Path.GetExtension(file.Name);
            // A name without an extension gives null here, which makes Process mark the task
            // failed.
            if (string.IsNullOrEmpty(fileExt)) return null;

            var model = new Model
            {
                Database = _databaseName,
                ObjectId = document.Id.ToString(),
                FileExt = fileExt,
                TypeId = document.TypeId.ToString(),
                FileId = file.Body.Id.ToString(),
                Context = string.Join(";", document.Context)
            };

            if (downloadFile == true)
            {
                _logger.Debug("Downloading file from Pilot server: " + file.Name);
                // Runs synchronously on the caller's thread, so Process enqueues the job only
                // after the download returns.
                model.Filename = _fileLoader.Download(file);
            }

            return model;
        }

        /// <summary>
        /// Repeats CreateModel's file lookup only to build a task id, since the failed model
        /// carries no identifiers.
        /// </summary>
        private void ChangeJobStatusToFailed(DObject document, ChangeType changeType)
        {
            var file = document.ActualFileSnapshot.Files.FirstOrDefault(f => SupportedFiles.IsSupported(f.Name));
            var fileId = file?.Body.Id.ToString();
            // The key is the supported file's body id when one exists, otherwise the object id,
            // and the change type is combined with it.
            var taskId = _jobsQueueTracker.CreateJobTaskId(fileId ?? document.Id.ToString(), changeType);
            _jobsQueueTracker.SetFailed(taskId);
        }
    }
}
