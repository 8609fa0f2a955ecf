/*
 * Binds the single-execution filter to the search-index tracker, so search-index jobs need only
 * one parameterless attribute.
 */
namespace TextSearch.Server.HangfireCustomization
{
    internal class HangfireSearchIndexJobAttribute : EnsureSingleExecutionAttribute
    {
        public HangfireSearchIndexJobAttribute()
            : base(HangfireHelper.SEARCH_INDEX_JOBS_TRACKER)
        {
        }
    }
}
