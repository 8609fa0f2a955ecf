/*
 * Runs the connection classes against a StandIn server started over a temporary folder that holds
 * one large document. Each test builds its own Client on the same DirectoryProvider, so stored
 * settings are shared between clients. Connected queues every IRemoteApi the client hands over on
 * connecting, and ChangeProcessor queues every change the events handler processes; tests wait on
 * both queues for at most 30 seconds. MissedChanges replaces the server's events API for the
 * paging test.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Ascon.Pilot.Common.DataProtection;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api.Contracts;
using Pilot.Connection;
using Pilot.Connection.Remote;
using Pilot.Connection.Rules;
using TextSearch.Server;
using Xunit;

namespace TextSearch.Tests;

/// <summary>The connection part against the stand-in: Client, RemoteApi, FileLoader, EventsChangesHandler.</summary>
public class ConnectionTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "connection-" + Guid.NewGuid());
    /// <summary>
    /// Byte i is (i * 7) truncated to 8 bits, so i = 40 gives 280 - 256 = 24; the whole array is
    /// compared with the downloaded file at the end.
    /// </summary>
    private readonly byte[] _bigFile = Enumerable.Range(0, 2_600_000).Select(i => (byte)(i * 7)).ToArray();
    private readonly StandIn _standIn;
    private readonly DirectoryProvider _directoryProvider;
    private readonly Connected _connected = new Connected();
    /// <summary>
    /// Collects every ConnectionStateMessage text; the handler locks the list while adding to it.
    /// </summary>
    private readonly List<string> _messages = new List<string>();
    private readonly Client _client;

    public ConnectionTests()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "documents"));
        File.WriteAllBytes(Path.Combine(_folder, "documents", "big.txt"), _bigFile);
        _standIn = new StandIn(Path.Combine(_folder, "documents"));
        _directoryProvider = new DirectoryProvider(Path.Combine(_folder, "server"));
        _client = new Client(_connected, "connection-tests", _directoryProvider);
        _client.ConnectionStateMessage += (sender, message) => { lock (_messages) _messages.Add(message); };
    }

    public void Dispose()
    {
        _client.Dispose();
        _standIn.Dispose();
    }

    [Fact]
    public async Task A_client_connects_and_reads_the_database_its_metadata_objects_and_a_file_in_chunks()
    {
        // The connect call is awaited first; Next then blocks for up to 30 seconds until
        // OnConnected has delivered the remote API.
        await _client.Connect(_standIn.DatabaseUrl, StandIn.Login, StandIn.Password.ConvertToSecureString(), ServerLicense.LICENSE_CODE);
        var remoteApi = _connected.Next();

        var serverApi = remoteApi.GetServerApi();
        // The metadata version reported by OpenDatabase is passed back to fetch the matching
        // metadata.
        var metadata = serverApi.GetMetadata(serverApi.OpenDatabase().MetadataVersion);
        var fileArchive = remoteApi.GetFileArchiveApi();
        var (token, count) = fileArchive.PrepareFileList();
        // The test reads Item2 of each listed file as the id of the object owning it; Single below
        // then requires that the big document is the only object listed.
        var objectIds = fileArchive.EnumerateFileList(token, 0, count).Select(f => f.Item2).ToArray();
        var document = serverApi.GetObjects(objectIds).Single();
        var path = new FileLoader(fileArchive, _directoryProvider).Download(document.ActualFileSnapshot.Files.Single());

        Assert.Contains("Success connection to database: " + _standIn.DatabaseUrl, _messages);
        Assert.Equal("Online", _client.GetStatus());
        Assert.Contains(metadata.Types, t => t.Name == "Document" && t.HasFiles && t.Id == document.TypeId);
        Assert.Equal(_bigFile, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task A_wrong_password_is_reported_and_the_client_stays_offline()
    {
        // A wrong password surfaces as the server's exception from Connect, and its message text
        // is also raised through ConnectionStateMessage.
        await Assert.ThrowsAsync<PilotServerException>(() => _client.Connect(_standIn.DatabaseUrl, StandIn.Login, "wrong".ConvertToSecureString(), ServerLicense.LICENSE_CODE));

        Assert.Contains("Incorrect login or password", _messages);
        Assert.Equal("Offline", _client.GetStatus());
    }

    [Fact]
    public async Task A_settings_file_of_version_0_is_updated_and_its_password_still_connects()
    {
        // The returned password is the one written into the version 0 file; after connecting, the
        // file must say version 2 and no longer contain that text.
        var password = _standIn.WriteSettingsOfVersion0(_directoryProvider.GetSettingsPath());

        using var client = new Client(_connected, "settings-tests", _directoryProvider);
        // This overload takes only the licence code, so the URL, login and password must come from
        // the settings file.
        await client.Connect(ServerLicense.LICENSE_CODE);

        Assert.Equal("Online", client.GetStatus());
        Assert.Contains("<Version>2</Version>", File.ReadAllText(_directoryProvider.GetSettingsPath()));
        Assert.DoesNotContain(password, File.ReadAllText(_directoryProvider.GetSettingsPath()));
    }

    [Fact]
    public async Task Events_handler_processes_and_accepts_a_change_skips_a_repeat_and_its_own_change_and_drains_missed_ones()
    {
        await _client.Connect(_standIn.DatabaseUrl, StandIn.Login, StandIn.Password.ConvertToSecureString(), ServerLicense.LICENSE_CODE);
        var remoteApi = _connected.Next();
        var rules = new RulesManager();
        // Only created objects with a .pdf file match this rule.
        var created = rules.CreateRule(Guid.NewGuid(), ChangeType.Created, ".pdf");
        var processor = new ChangeProcessor();
        var events = remoteApi.GetEventsApi();
        var handler = new EventsChangesHandler(events, rules, new ConnectionLogger(), processor, false);
        handler.StartListen();

        // broken.pdf makes ChangeProcessor throw, so the first change it records is the one for
        // first.pdf.
        var broken = _standIn.Upload(Documents.Write(_folder, "broken.pdf", "broken"));
        var first = _standIn.Upload(Documents.Write(_folder, "first.pdf", "first"));
        var change = processor.Next();
        Assert.Equal((ChangeType.Created, first), (change.Item1, change.Item2.New.Id));
        // The change whose processing threw stays on the server.
        bool OnlyBrokenLeft() => events.GetMissedChanges().Single().Item2.Single().Changes[0].New.Id == broken;
        Eventually.True(OnlyBrokenLeft);

        // The same changeset object is notified twice; Next takes only one, and the Assert.Empty
        // below shows that no second copy was processed.
        var repeated = new DChangesetData { Changes = { new DChange { New = new DObject { Id = Guid.NewGuid() } } } };
        handler.NotifyChange(created.Id, repeated);
        handler.NotifyChange(created.Id, repeated);
        Assert.Equal(repeated.Changes[0].New.Id, processor.Next().Item2.New.Id);
        // A change made through the client's own connection; once it has left the missed list, the
        // empty processor queue shows it was skipped and not processed.
        remoteApi.GetServerApi().Change(new DChangesetData { Changes = { new DChange { New = new DObject { Id = Guid.NewGuid(), TypeId = 1, ActualFileSnapshot = { Files = { new DFile { Name = "own.pdf" } } } } } } });
        Eventually.True(OnlyBrokenLeft);
        Assert.Empty(processor.Changes);

        _client.Disconnect();
        // Uploaded while the client is offline, so only the missed-changes list can bring it to
        // the new handler.
        var missed = _standIn.Upload(Documents.Write(_folder, "missed.pdf", "missed"));
        await _client.Connect(ServerLicense.LICENSE_CODE);
        // A fresh handler on the new connection must pick up the missed change when it starts
        // listening.
        new EventsChangesHandler(_connected.Next().GetEventsApi(), rules, new ConnectionLogger(), processor, false).StartListen();
        Assert.Equal(missed, processor.Next().Item2.New.Id);
    }

    [Fact]
    public void Missed_changes_past_a_full_page_are_drained_too()
    {
        var rules = new RulesManager();
        var events = new MissedChanges(rules.CreateRule(Guid.NewGuid(), ChangeType.Created, ".pdf").Id, 1001);
        var processor = new ChangeProcessor();

        new EventsChangesHandler(events, rules, new ConnectionLogger(), processor, false).StartListen();

        // The count is checked as soon as StartListen returns, so all 1001 changes must be
        // processed by then.
        Assert.Equal(1001, processor.Changes.Count);
    }

    private class Connected : IConnected
    {
        /// <summary>
        /// Blocking queue, so a test can wait for a connection made on another thread.
        /// </summary>
        private readonly BlockingCollection<IRemoteApi> _remoteApis = new BlockingCollection<IRemoteApi>();

        public void OnConnected(IRemoteApi remoteApi) => _remoteApis.Add(remoteApi);

        public IRemoteApi Next() => _remoteApis.TryTake(out var remoteApi, TimeSpan.FromSeconds(30)) ? remoteApi : throw new TimeoutException();
    }

    /// <summary>Missed changes under one rule, paged and accepted as the document server does.</summary>
    private class MissedChanges : IRemoteEventsApi
    {
        private readonly Guid _ruleId;
        private readonly List<DChangesetData> _missed;

        public MissedChanges(Guid ruleId, int count)
        {
            _ruleId = ruleId;
            _missed = Enumerable.Range(0, count).Select(_ => new DChangesetData { Changes = { new DChange { New = new DObject() } } }).ToList();
        }

        public List<Tuple<Guid, DChangesetData[]>> GetMissedChanges(int changesetsLimit)
        {
            // Returns up to the limit, all grouped under the single rule id given to the
            // constructor.
            lock (_missed)
                return _missed.Take(changesetsLimit).GroupBy(_ => _ruleId).Select(g => Tuple.Create(g.Key, g.ToArray())).ToList();
        }

        public List<Tuple<Guid, DChangesetData[]>> GetMissedChanges() => GetMissedChanges(int.MaxValue);

        public void AcceptChange(Guid changeId, Guid ruleId)
        {
            // The rule id is ignored; every changeset whose Identity matches is removed.
            lock (_missed)
                _missed.RemoveAll(c => c.Identity == changeId);
        }

        public void SubscribeChanges(IEnumerable<DRule> rules) { }

        public void SetEventsListener(IRemoteEventsListener remoteEventsListener) { }

        public void NotifyChange(Guid ruleId, DChangesetData change) { }
    }

    private class ChangeProcessor : IChangeProcessor
    {
        public readonly BlockingCollection<(ChangeType, DChange)> Changes = new BlockingCollection<(ChangeType, DChange)>();

        public Task Process(ChangeType changeType, DChange change)
        {
            // Throws before recording, so a broken.pdf change is never added to Changes.
            if (change.New.ActualFileSnapshot.Files.Any(f => f.Name == "broken.pdf"))
                throw new InvalidOperationException("The file cannot be processed");
            Changes.Add((changeType, change));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Throws on any call, so a test fails if the handler ever processes a document without its
        /// DChange.
        /// </summary>
        public void Process(ChangeType changeType, DObject document) => throw new NotSupportedException();

        /// <summary>
        /// Waits up to 30 seconds for a processed change and throws TimeoutException otherwise.
        /// </summary>
        public (ChangeType, DChange) Next() => Changes.TryTake(out var change, TimeSpan.FromSeconds(30)) ? change : throw new TimeoutException();
    }
}
