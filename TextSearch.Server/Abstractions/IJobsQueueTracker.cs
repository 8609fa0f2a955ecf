/*
 * Declares tracking of indexing jobs by string id across enqueued, in-process, done and failed
 * states, with single-id and batch setters, state checks, counts, a snapshot of queue state, and
 * reset or clearing of pending work.
 */
using Ascon.Pilot.DataClasses;
using TextSearch.Server.HangfireCustomization;

namespace TextSearch.Server.Abstractions;

public interface IJobsQueueTracker
{
    void ResetTracker();
    void ClearPendingJobs();
    void WaitForCurrentJobsToComplete();
    int GetJobsInProcessCount();
    int GetFailedJobsCount();
    void SetEnqueuedForProcessing(string id);
    void SetEnqueuedForProcessing(string[] ids);
    void SetInProcess(string id);
    void SetInProcess(string[] ids);
    void SetDone(string id);
    void SetDone(string[] ids);
    void SetFailed(string id);
    void SetFailed(string[] ids);
    bool IsEnqueuedForProcessing(string id);
    bool IsInProcess(string id);
    bool IsAlreadyProcessed(string id);
    QueueState GetCurrentState();
    /// <summary>
    /// A job task id is built from a document id and a change type, and ExtractDocumentId maps such
    /// an id back to its document id.
    /// </summary>
    string CreateJobTaskId(string documentId, ChangeType changeType);
    string ExtractDocumentId(string jobTaskId);
}
