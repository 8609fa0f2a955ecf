/*
 * A fixed registry that maps tracker ids to tracker instances created once with the type. It holds
 * only the search-index tracker, and unknown ids throw, so every caller passing the same id gets
 * the same object.
 */
using J2N.Collections.Generic;
using System;
using TextSearch.Server.Abstractions;

namespace TextSearch.Server.HangfireCustomization
{
    public static class JobQueueTrackerFactory
    {
        private static readonly Dictionary<string, IJobsQueueTracker> Instances = new Dictionary<string, IJobsQueueTracker>() {
            { HangfireHelper.SEARCH_INDEX_JOBS_TRACKER, new HangfireTextSearchJobsQueueTracker() }
        };

        public static IJobsQueueTracker GetInstance(string trackerId) {
            if (!Instances.TryGetValue(trackerId, out IJobsQueueTracker t)) {
                throw new ArgumentOutOfRangeException($"{nameof(IJobsQueueTracker)} istance with id '{trackerId}' not found");
            }

            return t;
        }
    }
}
