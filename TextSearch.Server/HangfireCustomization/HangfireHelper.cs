/*
 * Static helpers over Hangfire storage, used to drain the search-index queue and to wait for
 * running jobs. To drain a queue, it lists the enqueued ids of the named queue that are not also
 * processing and puts them in a shared cancellation set. It then deletes them one by one, taking
 * each out of the set. Meanwhile the execution filter checks the same set and cancels any listed
 * job that starts. The wait routine polls every two seconds until storage reports no processing
 * jobs. It also builds and recognizes "operation:documentId" task ids.
 */
using Hangfire;
using Hangfire.Storage;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TextSearch.Server.HangfireCustomization
{
    public static class HangfireHelper
    {
        /// <summary>
        /// Shared by the drain loop, TryCancelHangfireJob and the execution filter. Every access
        /// locks on the set itself.
        /// </summary>
        private static readonly HashSet<string> _hangfireJobsToCancel = new HashSet<string>();

        public static bool IsInCancellationList(string hangfireJobId) {
            // A null or empty id is never treated as listed.
            if (string.IsNullOrEmpty(hangfireJobId)) {
                return false;
            }

            lock (_hangfireJobsToCancel) {
                return _hangfireJobsToCancel.Contains(hangfireJobId);
            }
        }

        public static void ClearCancellationList() {
            lock (_hangfireJobsToCancel) {
                _hangfireJobsToCancel.Clear();
            }
        }

        public static void ClearPendingHangfireJobs(string queueName) {
            var logger = GetLogger();

            if (string.IsNullOrEmpty(queueName)) {
                throw new ArgumentNullException(nameof(queueName));
            }

            var monitoringApi = JobStorage.Current.GetMonitoringApi();
            var queues = monitoringApi.Queues().ToArray();

            // Storage with no queues at all means nothing to drain, and nothing is logged.
            if (!queues.Any()) {
                return;
            }

            logger.Info($"Cancelling pending Hangfire jobs{Environment.NewLine}");

            // The queue name is matched case-insensitively, and an unknown name throws.
            var textSearchQueue = queues.FirstOrDefault(x => x.Name.Equals(queueName, StringComparison.OrdinalIgnoreCase));

            if (textSearchQueue == null) {
                throw new ArgumentOutOfRangeException($"Hangfire queue with name '{queueName}' not found.");
            }
            
            // Processing jobs are paged using the target queue's length as the total. With a queue
            // length of 0 no page is read and the set stays empty.
            var processingJobs = GetHangfireProcessingJobs(monitoringApi, textSearchQueue.Length)
                .Select(x => x.Key)
                .ToHashSet();

            // Jobs already processing are left out, so only waiting jobs get deleted.
            var jobIdsToCancel = GetHangfireQueueJobs(monitoringApi, textSearchQueue)
                .Select(x => x.Key)
                .Where(id => !processingJobs.Contains(id))
                .ToHashSet();

            if (jobIdsToCancel.Count == 0) {
                logger.Info($"No jobs to cancel");
                return;
            }

            int count;

            lock (_hangfireJobsToCancel) {
                foreach (var jobId in jobIdsToCancel) {
                    _hangfireJobsToCancel.Add(jobId);
                }
                // This is the size of the whole set, which can include ids added by another
                // caller.
                count = _hangfireJobsToCancel.Count;
            }
            
            logger.Debug($"{count} pending jobs to cancel");

            int cancelled = 0;

            // Each pass re-reads the set under the lock and picks one id. The delete runs outside
            // the lock so the filter can still query the set meanwhile. The method returns as soon
            // as a pass finds the set empty.
            while (count > 0) {
                string currentId;

                lock (_hangfireJobsToCancel) {
                    count = _hangfireJobsToCancel.Count;

                    if (count == 0) {
                        return;
                    }

                    // HashSet has no defined order, so any remaining id may be picked.
                    currentId = _hangfireJobsToCancel.First();
                }

                // TryCancelHangfireJob removes the id even when the delete throws, so the loop
                // never picks the same id again.
                TryCancelHangfireJob(currentId, count, logger);
                cancelled++;
            }

            logger.Info($"{Environment.NewLine}{cancelled} enqueued jobs cancelled {Environment.NewLine}");

            ClearPendingHangfireJobs(queueName);
        }

        /// <summary>
        /// Reads one page of up to 1000 processing jobs on each poll. It waits with no timeout
        /// until none are reported.
        /// </summary>
        public static void WaitForInProcessHangfireJobsToComplete()
        {
            var logger = GetLogger();
            var monitoringApi = JobStorage.Current.GetMonitoringApi();
            var take = 1000;

            var processingJobs = GetHangfireProcessingJobs(monitoringApi, take)
                .Select(x => x.Key)
                .ToHashSet();

            while (processingJobs.Count > 0)
            {
                logger.Info($"Waiting for current Hangfire jobs to complete ({processingJobs.Count} in process)");
                Thread.Sleep(TimeSpan.FromSeconds(2));

                processingJobs = GetHangfireProcessingJobs(monitoringApi, take)
                .Select(x => x.Key)
                .ToHashSet();
            }
        }

        private static void TryCancelHangfireJob(string jobId, int count, ILog logger) {
            // Used only in the log messages. For example, with 5 ids in the set it reports 4 left.
            int left = count - 1;

            try {
                logger.Debug($"Cancelling enqueued job {jobId} ({left} left)");
                BackgroundJob.Delete(jobId);
                logger.Debug($"Job {jobId} removed from queue ({left} left)");
            }
            catch (Exception ex) {
                logger.Debug($"Failed to cancel enqueued job {jobId} ({left} left){Environment.NewLine}{ex}");
            }
            finally {
                // Always removes the id, whether or not the delete succeeded.
                lock (_hangfireJobsToCancel) {
                    _hangfireJobsToCancel.Remove(jobId);
                }
            }
        }

        private static IReadOnlyDictionary<string, Hangfire.Storage.Monitoring.EnqueuedJobDto> GetHangfireQueueJobs(
            IMonitoringApi api, 
            Hangfire.Storage.Monitoring.QueueWithTopEnqueuedJobsDto queue)
        {
            var take = 1000;
            var jobs = new Dictionary<string, Hangfire.Storage.Monitoring.EnqueuedJobDto>();
            // Pages follow the queue length. For example, a length of 2500 gives ceil(2.5) = 3
            // pages, read at offsets 0, 1000 and 2000. A job id returned on two pages makes
            // Dictionary.Add throw.
            var pages = Math.Ceiling((double)queue.Length / take);

            for (int i = 0; i < pages; i++)
            {
                api.EnqueuedJobs(queue.Name, take * i, take)
                    .ForEach(x => {
                        jobs.Add(x.Key, x.Value);
                    });
            }

            return jobs;
        }

        private static IReadOnlyDictionary<string, Hangfire.Storage.Monitoring.ProcessingJobDto> GetHangfireProcessingJobs(
            IMonitoringApi api,
            long total)
        {
            var take = 1000;
            var jobs = new Dictionary<string, Hangfire.Storage.Monitoring.ProcessingJobDto>();
            // Same paging as for enqueued jobs, but the total comes from the caller instead of a
            // queue.
            var pages = Math.Ceiling((double)total / take);

            for (int i = 0; i < pages; i++)
            {
                api.ProcessingJobs(take * i, take)
                    .ForEach(x => {
                        jobs.Add(x.Key, x.Value);
                    });
            }

            return jobs;
        }

        private static ILog GetLogger() {
            return LogManager.GetLogger(typeof(HangfireHelper));
        }

        public static string CreateJobTaskId(string operation, string documentId)
        {
            // For example, ("DeleteSearchIndexDocument", "7") gives "DeleteSearchIndexDocument:7".
            return operation + ":" + documentId;
        }

        public static bool IsJobTaskId(string id)
        {
            // Any colon counts, so a plain document id without one is not a task id.
            return id.Contains(":");
        }

        /// <summary>
        /// The key under which the factory registers the search-index tracker and that the
        /// search-index attribute passes to it.
        /// </summary>
        public const string SEARCH_INDEX_JOBS_TRACKER = "SearchIndex jobs";
    }
}
