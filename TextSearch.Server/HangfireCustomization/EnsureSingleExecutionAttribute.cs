/*
 * Keeps a search-index job from running twice for the same document operation. Before a job runs,
 * it turns the job's method name and the document's FileId into a task id. It cancels the job if
 * its Hangfire id is on the helper's cancellation list, or if the tracker has that task id in
 * process, done or failed. Otherwise it marks the task id in process. After the job runs it
 * records done or failed, unless the runner has already marked the id failed. The tracker comes
 * from the factory by id, and one static lock serializes both steps across every attribute
 * instance.
 */
using Hangfire.Common;
using Hangfire.Server;
using log4net;
using TextSearch.Process;
using Hangfire;
using TextSearch.Server.Abstractions;
using System;
using System.Linq;

namespace TextSearch.Server.HangfireCustomization
{
    internal class EnsureSingleExecutionAttribute : JobFilterAttribute, IServerFilter
    {
        /// <summary>
        /// Static, so the check-then-mark in OnPerforming and the update in OnPerformed cannot
        /// interleave between instances or worker threads.
        /// </summary>
        private static readonly object Locker = new object();

        private readonly ILog _logger;
        private readonly IJobsQueueTracker _jobsQueueTracker;

        /// <summary>
        /// The Debug messages below are written only when this is true.
        /// </summary>
        private static readonly bool EnableLogging = false;
        
        public EnsureSingleExecutionAttribute(string trackerId) {
            _logger = LogManager.GetLogger(GetType());
            _jobsQueueTracker = JobQueueTrackerFactory.GetInstance(trackerId);
        }

        public void OnPerforming(PerformingContext filterContext)
        {
            lock (Locker) {
                BackgroundJob job = filterContext.BackgroundJob;
                
                string jobTaskId = CreateJobTaskId(job.Job);

                if (IsCancelled(job)) {
                    filterContext.Canceled = true;
                    if (EnableLogging) {
                        _logger.Debug($"[job {job.Id} skipped (cancelled)]");
                    }
                    return;
                }

                bool isInProcess = _jobsQueueTracker.IsInProcess(jobTaskId);
                // A task id that is not in process but sits in Done or Failed counts as processed.
                // A failed task is therefore not run again by this filter while its id stays in
                // Failed.
                bool canceled = !isInProcess && _jobsQueueTracker.IsAlreadyProcessed(jobTaskId);
                
                if (isInProcess || canceled) {
                    filterContext.Canceled = true;
                    if (EnableLogging) {
                        _logger.Debug($"[job {job.Id} skipped (already {(isInProcess ? "started" : "processed")})]");
                    }
                    return;
                }
                
                // The mark is set inside the lock. A duplicate job with the same task id that
                // another worker picks up then sees IsInProcess and is cancelled.
                _jobsQueueTracker.SetInProcess(jobTaskId);
                
                if (EnableLogging) {
                    _logger.Debug($"[job {job.Id} started] {jobTaskId}");
                }
            }
        }

        public void OnPerformed(PerformedContext filterContext)
        {
            lock (Locker) {
                BackgroundJob job = filterContext.BackgroundJob;
                
                string jobTaskId = CreateJobTaskId(job.Job);

                // A job that the runner itself marked failed stays failed.
                if (_jobsQueueTracker.IsAlreadyProcessed(jobTaskId)) {
                    return;
                }
                
                // Success needs both no exception and no handled exception. Any exception, handled
                // or not, records the task as failed.
                if (filterContext.Exception == null && filterContext.ExceptionHandled == false) {
                    _jobsQueueTracker.SetDone(jobTaskId);

                    if (EnableLogging) {
                        _logger.Debug($"[job {job.Id} done] {jobTaskId}");
                    }
                }
                else {
                    _jobsQueueTracker.SetFailed(jobTaskId);
                    
                    if (EnableLogging) {
                        _logger.Debug($"[job {job.Id} failed] {jobTaskId}");
                    }
                }
            }
        }

        private bool IsCancelled(BackgroundJob job) {
            return HangfireHelper.IsInCancellationList(job.Id);
        }

        /// <summary>
        /// Only jobs on ISearchIndexJobRunner are accepted, and the first argument must be a Model.
        /// For example, AddSearchIndexDocument with FileId "42" gives "AddSearchIndexDocument:42".
        /// That is the same id the tracker builds for ChangeType.Created.
        /// </summary>
        internal static string CreateJobTaskId(Job job) {
            if (job.Type != typeof(ISearchIndexJobRunner)) {
                throw new ArgumentOutOfRangeException($"unexpected job handler: '{job.Type}'");
            }

            Model document = (Model)job.Args.First();

            return HangfireHelper.CreateJobTaskId(job.Method.Name, document.FileId);
        }
    }
}
