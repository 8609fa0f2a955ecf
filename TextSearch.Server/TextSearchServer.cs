/*
 * Links the text search service to a Pilot database and rebuilds its full-text index. OnConnected
 * must run first: it opens the database, points the directory provider at it, initializes the
 * index, and wires change events and the search command. It is also the only place that sets the
 * server API, file archive API and change processor used by IndexDatabase. A full reindex clears
 * the index, tracker and temp files, then collects indexable objects. It feeds them to the change
 * processor in batches capped by the tracker's in-process count, waits for jobs to drain and logs
 * a summary. A newer reindex cancels an older one through a shared run id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api.Contracts;
using log4net;
using Pilot.Connection;
using Pilot.Connection.Rules;
using Pilot.Connection.Settings;
using TextSearch.Process.Index;
using TextSearch.Server.Abstractions;
using TextSearch.Server.HangfireCustomization;

namespace TextSearch.Server;

public class TextSearchServer : IConnected, ITextSearchServer, IDisposable
{
    private readonly IConnectionLogger _connectionLogger;
    private readonly ITextSearchDirectoryProvider _directoryProvider;
    private readonly ISearchIndex _searchIndex;
    private readonly IJobsQueueTracker _jobsQueueTracker;
    /// <summary>
    /// This field and the next three stay null until OnConnected assigns them.
    /// </summary>
    private RemoteApiListener _remoteApiListener;
    private ChangeProcessor? _changeProcessor;
    private IServerApi _serverApi;
    private IFileArchiveApi _fileArchiveApi;
    /// <summary>
    /// Page size for reading the file archive's file list.
    /// </summary>
    private const int BATCH_SIZE = 1000;
    /// <summary>
    /// Most jobs the reindex loop allows in process at the same time.
    /// </summary>
    private const int SIMULTANEOUS_PROCESSING_BATCH_SIZE = 10;
    private readonly ILog _logger;
    /// <summary>
    /// Id of the current reindex run, empty when no run is active. Starting a run overwrites it,
    /// which is how an older run learns it was superseded.
    /// </summary>
    private string _lastIndexingId = string.Empty;
    private readonly object _lastIndexingIdLock = new object();

    public TextSearchServer(IConnectionLogger connectionLogger, ITextSearchDirectoryProvider directoryProvider, ISearchIndex searchIndex, IJobsQueueTracker jobsQueueTracker)
    {
        _searchIndex = searchIndex;
        _jobsQueueTracker = jobsQueueTracker;
        _connectionLogger = connectionLogger;
        _directoryProvider = directoryProvider;
        _logger = LogManager.GetLogger(typeof(TextSearchServer));
    }

    public void OnConnected(Pilot.Connection.Remote.IRemoteApi remoteApi)
    {
        _remoteApiListener = new RemoteApiListener();
        
        remoteApi.SetRemoteApiListener(_remoteApiListener);
        var eventsApi = remoteApi.GetEventsApi();
        
        var rulesManager = new TextSearchRulesManager();
        _serverApi = remoteApi.GetServerApi();
        var databaseInfo = _serverApi.OpenDatabase();
        
        // Set before the provider is passed to FileLoader and asked for the database directory.
        _directoryProvider.DatabaseName = databaseInfo.DatabaseId.ToString();

        _fileArchiveApi = remoteApi.GetFileArchiveApi();
        var fileLoader = new Pilot.Connection.Remote.FileLoader(_fileArchiveApi, _directoryProvider);

        var databaseDirectory = _directoryProvider.GetDatabaseDirectory();
        // The index is initialized before the command handler that is given it starts serving
        // searches.
        _searchIndex.Init(databaseDirectory, fixIndex: false);

        _changeProcessor = new ChangeProcessor(fileLoader, _directoryProvider, _jobsQueueTracker);
        
        var eventsHandler = new EventsChangesHandler(eventsApi, rulesManager, _connectionLogger, _changeProcessor, false);
        eventsHandler.StartListen();

        var commandsHandler = new CommandsHandler(remoteApi.GetRemoteCommandsApi(), _searchIndex);
        commandsHandler.RegisterCommand("PilotTextSearch.Search");
    }
    
    /// <summary>
    /// Blocks the calling thread until all queued jobs finish. Callers such as the pipe processor
    /// run it on a worker.
    /// </summary>
    public void IndexDatabase()
    {
        Thread.Sleep(SIMULTANEOUS_PROCESSING_BATCH_SIZE);
        // The UTC timestamp, to the millisecond, serves as this run's id.
        var indexingId = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
        // Every read and write of the id takes the same lock.
        lock (_lastIndexingIdLock)
        {
            _lastIndexingId = indexingId;
        }
        
        _logger.Info( $"{Environment.NewLine}{Environment.NewLine}Indexing started [id:{indexingId}]{Environment.NewLine}");

        if (_searchIndex == null)
        {
            throw new Exception("Text search server not initialized");
        }

        // The index is emptied and the tracker reset before anything is enqueued, so results and
        // states from earlier jobs do not mix into this run's counts. ResetQueue also waits for
        // running jobs before temp files are removed.
        ClearIndexFiles();
        ResetQueue();
        ClearTempDirectory();
        
        var indexingStart = DateTime.UtcNow;
        // Each file-list entry carries an object id, so an object with several files can appear
        // several times; Distinct keeps one copy.
        var allUniqueObjectIds = GetObjectIdsList().Distinct().ToArray();
        var indexableTypes = GetIndexableTypes();
        var objectsToIndex = _serverApi
            .GetObjects(allUniqueObjectIds)
            .Where(o => IsIndexableObject(o, indexableTypes)).ToArray();

        
        var objectsQueue = new Queue<DObject>(objectsToIndex);

        _logger.Info($"found {objectsToIndex.Length} documents for indexing");
        
        // Builds the same key that CreateJobTaskId hands the tracker: the body id of the first
        // file SupportedFiles accepts, or else the object id. These keys are later matched against
        // tracker entries to find lost jobs.
        var allObjectIdsQueued = objectsToIndex.Select(x =>
            x.ActualFileSnapshot.Files.FirstOrDefault(f => SupportedFiles.IsSupported(f.Name))?.Body.Id.ToString() ??
            x.Id.ToString()).ToArray();

        var checkInProcessInterval = TimeSpan.FromSeconds(1);
        while (objectsQueue.Any())
        {
            // Cancellation is checked only while enqueuing. A superseded run that already reached
            // the drain loop goes on logging but skips the final cleanup.
            lock (_lastIndexingIdLock)
            {
                if (!_lastIndexingId.Equals(indexingId))
                {
                    _logger.Info($"Indexing cancelled [id:{indexingId}] (new indexing requested)");
                    return;
                }
            }
            
            var inProcessCount = _jobsQueueTracker.GetJobsInProcessCount();
            // Free slots equal the limit minus jobs in process. For example, with 7 in process, 3
            // objects are taken; with 12 in process, Math.Max clamps the result to 0 and the loop
            // waits a second.
            int itemsToEnqueueCount = Math.Max(SIMULTANEOUS_PROCESSING_BATCH_SIZE - inProcessCount, 0);
            if (itemsToEnqueueCount == 0)
            {
                _logger.Debug("Waiting for free slots...");
                _logger.Info($"waiting for the current files to be processed");
                Thread.Sleep(checkInProcessInterval);
                continue;
            }

            // Example: 3 free slots and 2 objects left means 2 are dequeued.
            if (itemsToEnqueueCount > objectsQueue.Count)
            {
                itemsToEnqueueCount = objectsQueue.Count;
            }

            var itemsToEnqueue = new DObject[itemsToEnqueueCount];
            for (int i = 0; i < itemsToEnqueueCount; i++)
            {
                itemsToEnqueue[i] = objectsQueue.Dequeue();
            }
            
            _logger.Info($"{Environment.NewLine}{Environment.NewLine}Adding next {itemsToEnqueue.Length} documents to processing queue [id:{indexingId}] ({objectsQueue.Count} left){Environment.NewLine}{Environment.NewLine}");
            AddToProcessingQueue(itemsToEnqueue);

            // Leaving right after the last batch skips one extra second of sleep.
            if (!objectsQueue.Any())
            {
                break;
            }
            
            Thread.Sleep(checkInProcessInterval);
        }
        
        var jobsInProcessCount = _jobsQueueTracker.GetJobsInProcessCount();
        var finishCheckInterval = TimeSpan.FromSeconds(3);
        // Polls every 3 seconds until the tracker reports nothing in process. The log line shows
        // the count read on the previous pass.
        while (jobsInProcessCount > 0)
        {
            _logger.Info($"{Environment.NewLine}{Environment.NewLine}Finishing indexing [id:{indexingId}] ({jobsInProcessCount} documents left){Environment.NewLine}{Environment.NewLine}");
            jobsInProcessCount = _jobsQueueTracker.GetJobsInProcessCount();
            var currentState = _jobsQueueTracker.GetCurrentState();
            PrintQueueState(allObjectIdsQueued, currentState);
            Thread.Sleep(finishCheckInterval);
        }

        var state = _jobsQueueTracker.GetCurrentState();
        
        // "Lost" means queued keys that appear in none of the tracker's four lists.
        var idsNotTracked = FindUntrackedIds(allObjectIdsQueued, state);
        var elapsed = (DateTime.UtcNow - indexingStart).TotalMinutes;
        
        _logger.Info($"{Environment.NewLine}{Environment.NewLine}{Environment.NewLine}==========================================================");
        _logger.Info($"{Environment.NewLine}{Environment.NewLine}Indexing finished in {elapsed:F1} minutes [id:{indexingId}]{Environment.NewLine}" +
                         $"\ttotal documents processed: {objectsToIndex.Length}{Environment.NewLine}" +
                         $"\tsucceeded: {state.Done.Count}{Environment.NewLine}" +
                         $"\tfailed: {state.Failed.Count}{Environment.NewLine}" +
                         $"\tlost: {idsNotTracked.Length}{Environment.NewLine}{Environment.NewLine}");
        if (state.Failed.Any())
        {
            _logger.Warn($"{Environment.NewLine}Failed to index {state.Failed.Count} documents:");
            foreach (var failInfo in state.Failed)
            {
                _logger.Warn(_jobsQueueTracker.ExtractDocumentId(failInfo));
            }
        }
        
        if (idsNotTracked.Any())
        {
            _logger.Warn($"{Environment.NewLine}{idsNotTracked.Length} documents were lost / untracked:");
            foreach (var id in idsNotTracked)
            {
                _logger.Warn(_jobsQueueTracker.ExtractDocumentId(id));
            }
        }
        
        _logger.Info($"{Environment.NewLine}{Environment.NewLine}{Environment.NewLine}=========================================================={Environment.NewLine}{Environment.NewLine}{Environment.NewLine}");
        // Only a run whose id is still current resets it to empty and runs the final cleanup.
        lock (_lastIndexingIdLock)
        {
            if (indexingId.Equals(_lastIndexingId))
            {
                _lastIndexingId = string.Empty;
                OnIndexingFinished();
            }
        }
    }

    /// <summary>
    /// Waits for any remaining jobs before deleting temp files they may still use.
    /// </summary>
    private void OnIndexingFinished()
    {
        _jobsQueueTracker.WaitForCurrentJobsToComplete();
        ClearTempDirectory();
    }

    /// <summary>
    /// Writes to the debug log only. The Done list is logged as a count, while the other lists are
    /// logged item by item.
    /// </summary>
    private void PrintQueueState(string[] allIds, QueueState state)
    {
        _logger.Debug($"{Environment.NewLine}Indexing queue state:");
        _logger.Debug($"Pending [{state.Pending.Count}]:");
        foreach (var x in state.Pending)
        {
            _logger.Debug( x);
        }
        _logger.Debug(string.Empty);
        
        _logger.Debug($"InProcess [{state.InProcess.Count}]:");
        foreach (var x in state.InProcess)
        {
            _logger.Debug(x);
        }
        _logger.Debug(string.Empty);
        
        _logger.Debug($"Done [{state.Done.Count}]:");
        _logger.Debug(string.Empty);
        
        
        _logger.Debug($"Failed [{state.Failed.Count}]:");
        foreach (var x in state.Failed)
        {
            _logger.Debug(x);
        }
        _logger.Debug(string.Empty);
        
        var idsNotTracked = FindUntrackedIds(allIds, state);
        _logger.Debug($"Untracked/missing [{idsNotTracked.Length}]:");
        foreach (var x in idsNotTracked)
        {
            _logger.Debug(x);
        }
        _logger.Debug(string.Empty);
        _logger.Debug(string.Empty);
    }

    /// <summary>
    /// Collects every tracker entry, whatever its state, into one set of keys and returns the
    /// requested ids missing from it. Duplicates are removed from the result.
    /// </summary>
    private string[] FindUntrackedIds(string[] all, QueueState state)
    {
        var combinedTrackedJobList = new List<string>();
        combinedTrackedJobList.AddRange(state.Pending);
        combinedTrackedJobList.AddRange(state.InProcess);
        combinedTrackedJobList.AddRange(state.Done);
        combinedTrackedJobList.AddRange(state.Failed);

        // The second ':'-separated part of each entry is taken as its key, so it must match the id
        // passed to CreateJobTaskId. An entry with no ':' throws IndexOutOfRangeException.
        var trackedIds = combinedTrackedJobList.Select(x => x.Split(':')[1]).ToHashSet();
        return all.Where(x => !trackedIds.Contains(x)).Distinct().ToArray();
    }

    private void ClearIndexFiles()
    {
        _searchIndex.Clear();
    }

    private void ResetQueue()
    {
        _jobsQueueTracker.ResetTracker();
        _jobsQueueTracker.ClearPendingJobs();
        _jobsQueueTracker.WaitForCurrentJobsToComplete();
    }

    /// <summary>
    /// Returns at once if the directory does not exist. Files that fail to delete on the first pass
    /// are retried for up to two minutes, after which an IOException is thrown.
    /// </summary>
    private void ClearTempDirectory()
    {
        _logger.Info($"Clearing temp directory");
        string tempFilesDirectory = _directoryProvider.GetTempFilesDirectory();
        if (!System.IO.Directory.Exists(tempFilesDirectory))
        {
            return;
        }
        
        var filesToDelete = new Queue<string>(System.IO.Directory.GetFiles(tempFilesDirectory));
        var filesFailedToDelete = new List<string>();
        while (filesToDelete.Any())
        {
            var file = filesToDelete.Dequeue();
            // A file that has disappeared since the directory was listed is skipped.
            if (!System.IO.File.Exists(file))
            {
                continue;
            }
            
            try
            {
                System.IO.File.Delete(file);
            }
            catch (System.IO.IOException x)
            {
                _logger.Debug($"Can't delete file '{file}' ({x.Message})");
                filesFailedToDelete.Add(file);
                continue;
            }
        }

        if (!filesFailedToDelete.Any())
        {
            return;
        }
        
        TryDeleteUntilTimeout(filesFailedToDelete, TimeSpan.FromMinutes(2), "Can't clear temp directory");
    }

    /// <summary>
    /// Retries each remaining file once per second, dropping those deleted or already gone.
    /// </summary>
    private void TryDeleteUntilTimeout(IEnumerable<string> files, TimeSpan timeout, string errorMessage)
    {
        var deadline = DateTime.UtcNow.Add(timeout);
        var filesToDelete = new HashSet<string>(files);
        while (filesToDelete.Any())
        {
            // The deadline is checked only at the start of a pass, so a pass that has begun always
            // completes. Two minutes allows up to about 120 passes.
            if (DateTime.UtcNow > deadline)
            {
                throw new System.IO.IOException(errorMessage );
            }
            
            // Iterates over a copy because the set is changed inside the loop.
            foreach (var file in filesToDelete.ToArray())
            {
                if (!System.IO.File.Exists(file))
                {
                    filesToDelete.Remove(file);
                    continue;
                }

                try
                {
                    System.IO.File.Delete(file);
                    filesToDelete.Remove(file);
                }
                catch (System.IO.IOException)
                {
                }
            }

            Thread.Sleep(TimeSpan.FromSeconds(1));
        }
    }

    /// <summary>
    /// Keeps types that have files, but drops any whose name contains the fixed report marker or
    /// the text "File". The metadata version comes from a fresh OpenDatabase call.
    /// </summary>
    private int[] GetIndexableTypes()
    {
        return _serverApi
            .GetMetadata(_serverApi.OpenDatabase().MetadataVersion).Types
            .Where(t => t.HasFiles &&
                        !t.Name.Contains("Report_6088AF81-061E-456E-9225-CF65B7B25368") && !t.Name.Contains("File")
            ).Select(t => t.Id).ToArray();
    }

    private IEnumerable<Guid> GetObjectIdsList()
    {
        var (token, count) = _fileArchiveApi.PrepareFileList();
        var allUniqueObjects = new List<Guid>(count);
        // For a count of 2500, skip takes 0, 1000 and 2000, so the last partial page is still
        // read.
        for (var skip = 0; skip <= count; skip += BATCH_SIZE)
        {
            var filesListItems = _fileArchiveApi
                .EnumerateFileList(token, skip, BATCH_SIZE)
                .Select(x => x.Item2);
            allUniqueObjects.AddRange(filesListItems);
        }

        // The list token is released only after every page has been read.
        _fileArchiveApi.CloseFileList(token);
        return allUniqueObjects;
    }

    private void AddToProcessingQueue(IReadOnlyCollection<DObject> objectsToIndex)
    {
        string[] jobs = objectsToIndex.Select(CreateJobTaskId).ToArray();
        // The whole batch is marked enqueued before any Process call.
        _jobsQueueTracker.SetEnqueuedForProcessing(jobs);

        foreach (var dObject in objectsToIndex)
        {
            try
            {
                _changeProcessor.Process(ChangeType.Created, dObject);
            }
            catch (Exception x)
            {
                // If Process throws, the job is marked failed under the same key CreateJobTaskId
                // built, and the rest of the batch goes on.
                var file = dObject.ActualFileSnapshot.Files.FirstOrDefault(f => SupportedFiles.IsSupported(f.Name));
                var jobTaskId = _jobsQueueTracker.CreateJobTaskId(file?.Body.Id.ToString() ?? dObject.Id.ToString(), ChangeType.Created);
                _logger.Debug($"Failed to start processing of document with id '{dObject.Id}'{Environment.NewLine}{x}");
                _jobsQueueTracker.SetFailed(jobTaskId);
                continue;
            }
        }
    }
    
    /// <summary>
    /// Keys a job by the body id of the first supported file, or by the object id when none exists,
    /// always with ChangeType.Created.
    /// </summary>
    private string CreateJobTaskId(DObject x)
    {
        return _jobsQueueTracker.CreateJobTaskId(x.ActualFileSnapshot.Files.FirstOrDefault(f => SupportedFiles.IsSupported(f.Name))?.Body.Id.ToString() ?? x.Id.ToString(), ChangeType.Created);
    }

    /// <summary>
    /// An object qualifies when its type is indexable and its state is Alive or Frozen.
    /// </summary>
    private bool IsIndexableObject(DObject dObject, int[] indexableTypes)
    {
        return indexableTypes.Contains(dObject.TypeId) && (dObject.StateInfo.State == ObjectState.Alive || dObject.StateInfo.State == ObjectState.Frozen);
    }

    /// <summary>
    /// Releases only the search index. The null-conditional lets Dispose be called even if no index
    /// was supplied.
    /// </summary>
    public void Dispose()
    {
        _searchIndex?.Dispose();
    }
}
