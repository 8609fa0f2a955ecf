/*
 * Keeps an in-memory record of search-index task ids in four sets: pending, in process, done and
 * failed. The record is one static QueueState, so every instance shares it, and every access locks
 * on that object. In-process removes an id from pending, while done and failed each remove it from
 * the other three sets. Ids are built from a document id and a change type so that they equal the
 * ids the execution filter builds from runner method names. Queue draining and waiting are handed
 * to HangfireHelper.
 */
using Ascon.Pilot.DataClasses;
using System;
using System.Collections.Generic;
using TextSearch.Server.Abstractions;

namespace TextSearch.Server.HangfireCustomization
{
    public class HangfireTextSearchJobsQueueTracker : IJobsQueueTracker
    {
        /// <summary>
        /// Static and shared by all instances. Locking on it also covers
        /// QueueState.GetCurrentState, which takes no lock of its own.
        /// </summary>
        private static readonly QueueState State = new QueueState();

        /// <summary>
        /// The Hangfire queue that ClearPendingJobs drains.
        /// </summary>
        private const string HANGFIRE_SEARCH_INDEX_JOBS_QUEUE = "default";

        /// <summary>
        /// Maps each change type to the runner method name, so ids match those the filter builds
        /// from job.Method.Name. Any other change type makes CreateJobTaskId throw.
        /// </summary>
        private Dictionary<ChangeType, string> _operations = new Dictionary<ChangeType, string> {
            { ChangeType.Created, nameof(ISearchIndexJobRunner.AddSearchIndexDocument) },
            { ChangeType.Updated, nameof(ISearchIndexJobRunner.UpdateSearchIndexDocument) },
            { ChangeType.Deleted, nameof(ISearchIndexJobRunner.DeleteSearchIndexDocument) }
        };

        public void ResetTracker() {
            lock (State) {
               State.Reset();
            }
        }

        /// <summary>
        /// Drains the queue first, then empties the cancellation set the filter checks.
        /// </summary>
        public void ClearPendingJobs() {
            HangfireHelper.ClearPendingHangfireJobs(HANGFIRE_SEARCH_INDEX_JOBS_QUEUE);
            HangfireHelper.ClearCancellationList();
        }

        public void WaitForCurrentJobsToComplete() {
            HangfireHelper.WaitForInProcessHangfireJobsToComplete();
        }

        public int GetJobsInProcessCount() {
            lock (State) {
                return State.InProcess.Count + State.Pending.Count;
            }
        }

        public int GetFailedJobsCount() {
            lock (State) {
                return State.Failed.Count;
            }
        }

        public void SetPending(string id) {
            SetPending(new[] { id });
        }

        /// <summary>
        /// Only adds. An id that is already done or failed stays in that set too until another
        /// setter moves it.
        /// </summary>
        public void SetPending(string[] ids) {
            lock (State) {
                foreach (var id in ids) {
                    State.Pending.Add(id);
                }
            }
        }

        public void SetInProcess(string id) {
            SetInProcess(new[] { id });
        }

        /// <summary>
        /// Moves each id from pending to in process.
        /// </summary>
        public void SetInProcess(string[] ids) {
            lock (State) {
                foreach (var id in ids) {
                    State.InProcess.Add(id);
                    State.Pending.Remove(id);
                }
            }
        }

        public void SetDone(string id) {
            SetDone(new[] { id });
        }

        /// <summary>
        /// Done clears any earlier failure for the same id, and SetFailed below likewise clears
        /// done.
        /// </summary>
        public void SetDone(string[] ids) {
            lock (State) {
                foreach (var id in ids) {
                    State.Done.Add(id);
                    State.Pending.Remove(id);
                    State.InProcess.Remove(id);
                    State.Failed.Remove(id);
                }
            }
        }

        public void SetFailed(string id) {
            SetFailed(new[] { id });
        }

        public void SetFailed(string[] ids) {
            lock (State) {
                foreach (var id in ids) {
                    State.Failed.Add(id);
                    State.Pending.Remove(id);
                    State.InProcess.Remove(id);
                    State.Done.Remove(id);
                }
            }
        }

        public bool IsEnqueuedForProcessing(string id) {
            lock (State) {
                return State.Pending.Contains(id);
            }
        }

        public void SetEnqueuedForProcessing(string id) {
            SetEnqueuedForProcessing(new[] { id });
        }

        /// <summary>
        /// Same effect as SetPending: it adds to pending without touching the other sets.
        /// </summary>
        public void SetEnqueuedForProcessing(string[] ids) {
            lock (State) {
                foreach (var id in ids) {
                    State.Pending.Add(id);
                }
            }
        }

        public bool IsInProcess(string id) {
            lock (State) {
               return State.InProcess.Contains(id);
            }
        }

        /// <summary>
        /// Done and failed both count. This is what makes the filter cancel a repeat run, and what
        /// makes it keep a runner-reported failure.
        /// </summary>
        public bool IsAlreadyProcessed(string id) {
            lock (State) {
                return State.Done.Contains(id) || State.Failed.Contains(id);
            }
        }

        /// <summary>
        /// Returns a copy, so callers can read it after the lock is released.
        /// </summary>
        public QueueState GetCurrentState() {
            lock (State) {
                return State.GetCurrentState();
            }
        }

        public string CreateJobTaskId(string documentId, ChangeType changeType) {
            // An empty or null document id throws. For example, ("15", Updated) gives
            // "UpdateSearchIndexDocument:15".
            if (string.IsNullOrEmpty(documentId)) {
                throw new ArgumentNullException(nameof(documentId));
            }

            if (!_operations.TryGetValue(changeType, out string operation)) {
                throw new ArgumentOutOfRangeException($"Unexpected {nameof(changeType)} ('{changeType.ToString()}')");
            }

            return HangfireHelper.CreateJobTaskId(operation, documentId);
        }

        public string ExtractDocumentId(string jobTaskId) {
            if (string.IsNullOrEmpty(jobTaskId)) {
                throw new ArgumentNullException(nameof(jobTaskId));
            }
            
            // An id without a colon is taken to be a bare document id and returned as is.
            if (!jobTaskId.Contains(":")) {
                return jobTaskId;
            }

            // For example, "AddSearchIndexDocument:15" gives "15". If the id has more colons, only
            // the part between the first two is returned.
            return jobTaskId.Split(":")[1];
        }
    }
}
