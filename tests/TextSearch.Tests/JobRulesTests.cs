/*
 * Exercises the search-index job tracker and the Hangfire filter that skips jobs the tracker
 * already knows. The first test drives one id through the tracker's states directly. The second
 * enqueues real AddSearchIndexDocument jobs on the shared running server, then reads their final
 * Hangfire states and the search results.
 */
using Ascon.Pilot.DataClasses;
using Hangfire;
using TextSearch.Process;
using TextSearch.Server.HangfireCustomization;
using Xunit;

namespace TextSearch.Tests;

/// <summary>The tracker and the single-execution filter that the index jobs rest on.</summary>
[Collection("server")]
public class JobRulesTests
{
    private readonly ServerFixture _server;
    private readonly TextSearch.Server.Abstractions.IJobsQueueTracker _tracker = JobQueueTrackerFactory.GetInstance(HangfireHelper.SEARCH_INDEX_JOBS_TRACKER);

    public JobRulesTests(ServerFixture server)
    {
        _server = server;
    }

    [Fact]
    public void Tracker_ids_name_the_job_and_the_file_and_move_between_states()
    {
        _tracker.ResetTracker();
        // Ids are built from a file id and the change type. For example, Created on "file" gives
        // "AddSearchIndexDocument:file", and ExtractDocumentId takes "file" back out. An empty
        // file id throws.
        var id = _tracker.CreateJobTaskId("file", ChangeType.Created);

        Assert.Equal("AddSearchIndexDocument:file", id);
        Assert.Equal("UpdateSearchIndexDocument:file", _tracker.CreateJobTaskId("file", ChangeType.Updated));
        Assert.Equal("DeleteSearchIndexDocument:file", _tracker.CreateJobTaskId("file", ChangeType.Deleted));
        Assert.Equal("file", _tracker.ExtractDocumentId(id));
        Assert.Throws<ArgumentNullException>(() => _tracker.CreateJobTaskId(string.Empty, ChangeType.Created));

        _tracker.SetEnqueuedForProcessing(id);
        Assert.Equal(1, _tracker.GetJobsInProcessCount());
        _tracker.SetInProcess(id);
        Assert.True(_tracker.IsInProcess(id));
        Assert.False(_tracker.IsEnqueuedForProcessing(id));
        _tracker.SetFailed(id);
        // A failed job leaves the in-process count and is counted as failed, yet
        // IsAlreadyProcessed is true for it. SetDone then takes it out of the failed count and
        // lists it under Done.
        Assert.Equal((0, 1, true), (_tracker.GetJobsInProcessCount(), _tracker.GetFailedJobsCount(), _tracker.IsAlreadyProcessed(id)));
        _tracker.SetDone(id);
        Assert.Equal(0, _tracker.GetFailedJobsCount());
        Assert.Equal(new[] { id }, _tracker.GetCurrentState().Done);
        _tracker.ResetTracker();
    }

    [Fact]
    public void A_job_already_in_process_or_done_is_skipped()
    {
        _server.EnsureOnline();
        var inProcess = Model("lynx");
        var done = Model("puma");
        var fresh = Model("ocelot");
        // The lynx file is marked in process and the puma file done before any job runs. The
        // filter should therefore delete both of those jobs and let only the ocelot job succeed.
        _tracker.SetInProcess(_tracker.CreateJobTaskId(inProcess.FileId, ChangeType.Created));
        _tracker.SetDone(_tracker.CreateJobTaskId(done.FileId, ChangeType.Created));

        var jobs = new[] { inProcess, done, fresh }.Select(model => BackgroundJob.Enqueue<ISearchIndexJobRunner>(x => x.AddSearchIndexDocument(model))).ToArray();
        // Reads each job's current state name from Hangfire storage on every call, so the wait
        // below sees the jobs settle.
        string[] States() => jobs.Select(job => JobStorage.Current.GetConnection().GetStateData(job).Name).ToArray();
        Eventually.True(() => States().All(state => state == "Succeeded" || state == "Deleted"));

        Assert.Equal(new[] { "Deleted", "Deleted", "Succeeded" }, States());
        Assert.Single(_server.Search("ocelot"));
        Assert.Empty(_server.Search("lynx"));
        Assert.Empty(_server.Search("puma"));
        // Skipping the job leaves the in-process mark set above in place.
        Assert.True(_tracker.IsInProcess(_tracker.CreateJobTaskId(inProcess.FileId, ChangeType.Created)));
    }

    private Model Model(string word)
    {
        var id = Guid.NewGuid();
        var path = Documents.Write(_server.Folder, id + ".txt", "A " + word + " note");
        // FileId is a separate random id, and it is what the tracker ids are built from. ObjectId
        // is the id that searches return.
        return new Model { ObjectId = id.ToString(), FileId = Guid.NewGuid().ToString(), Filename = path, FileExt = ".txt", TypeId = "1" };
    }
}
