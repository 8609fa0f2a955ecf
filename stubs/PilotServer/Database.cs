// Stand-in for the document server: its one database.
using System.Security.Cryptography;
using System.Text;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api;
using Ascon.Pilot.Server.Api.Contracts;
using Newtonsoft.Json.Linq;

namespace PilotServer;

/// <summary>
/// Types, objects and their file bodies (kept one after another in an archive), the rules and
/// missed changes of each identity, and the sessions that process commands. Ids of the database
/// and of the documents read at start are derived from their names, so they stay the same from
/// one start to the next.
/// </summary>
internal class Database
{
    private readonly object _lock = new object();
    private readonly string _name;
    private readonly string _login;
    private readonly string _protectedPassword;
    private readonly Dictionary<Guid, DObject> _objects = new Dictionary<Guid, DObject>();
    private readonly MemoryStream _archive = new MemoryStream();
    private readonly Dictionary<Guid, (long Position, long Size)> _files = new Dictionary<Guid, (long, long)>();
    private readonly Dictionary<Guid, List<Tuple<Guid, Guid>>> _fileLists = new Dictionary<Guid, List<Tuple<Guid, Guid>>>();
    private readonly Dictionary<string, Subscriber> _subscribers = new Dictionary<string, Subscriber>();
    private readonly Dictionary<string, Session> _commandProcessors = new Dictionary<string, Session>();
    private readonly Dictionary<Guid, TaskCompletionSource<(byte[], ServerCommandResult)>> _commandRequests = new Dictionary<Guid, TaskCompletionSource<(byte[], ServerCommandResult)>>();

    public Database(string name, string login, string password)
    {
        _name = name;
        _login = login;
        _protectedPassword = ConnectionCredentials.ProtectPassword(password);
        Info = new DDatabaseInfo { DatabaseId = StableId(string.Empty), MetadataVersion = 1 };
        Metadata = new DMetadata
        {
            Version = 1,
            Types =
            {
                new MType { Id = 1, Name = "Document", HasFiles = true },
                new MType { Id = 2, Name = "Folder", HasFiles = false },
                new MType { Id = 3, Name = "File", HasFiles = true }
            }
        };
    }

    public DDatabaseInfo Info { get; }

    public DMetadata Metadata { get; }

    public void AddFolder(string folder)
    {
        foreach (var path in Directory.GetFiles(folder).OrderBy(p => p))
        {
            var name = Path.GetFileName(path);
            CreateObject(StableId(name), "Document", null, name, File.ReadAllBytes(path), StableId(name + "#body"));
        }
    }

    /// <summary>The licence code is passed on as the client sends it; no licences are kept here.</summary>
    public void Login(string database, string login, string protectedPassword)
    {
        if (database != _name)
            throw new PilotServerException($"Database '{database}' not found");
        if (login != _login || protectedPassword != _protectedPassword)
            throw new PilotServerException("Incorrect login or password");
    }

    public Guid CreateObject(Guid id, string typeName, Guid? parentId, string fileName, byte[] body, Guid? bodyId = null)
    {
        lock (_lock)
        {
            var type = Metadata.Types.FirstOrDefault(t => t.Name == typeName) ?? throw new PilotServerException($"Type '{typeName}' not found");
            var document = new DObject { Id = id, TypeId = type.Id };
            if (parentId != null)
            {
                var parent = GetObject(parentId.Value);
                document.Context.AddRange(parent.Context);
                document.Context.Add(parent.Id);
            }
            if (body != null)
                document.ActualFileSnapshot.Files.Add(StoreFile(fileName, body, bodyId ?? Guid.NewGuid()));
            _objects[id] = document;
            Publish(Guid.NewGuid(), new[] { (ChangeType.Created, new DChange { New = document }) }, null);
            return id;
        }
    }

    public void UpdateFile(Guid id, string fileName, byte[] body)
    {
        lock (_lock)
        {
            var document = GetObject(id);
            var old = Copy(document);
            document.ActualFileSnapshot.Files = new List<DFile> { StoreFile(fileName, body, Guid.NewGuid()) };
            Publish(Guid.NewGuid(), new[] { (ChangeType.Updated, new DChange { Old = old, New = document }) }, null);
        }
    }

    public void DeleteObject(Guid id)
    {
        lock (_lock)
        {
            var document = GetObject(id);
            var old = Copy(document);
            document.StateInfo.State = ObjectState.Deleted;
            Publish(Guid.NewGuid(), new[] { (ChangeType.Deleted, new DChange { Old = old, New = document }) }, null);
        }
    }

    /// <summary>
    /// Applies the new states of a session's changeset: an unknown object is created, one moved to
    /// the Deleted state is deleted, any other is updated.
    /// </summary>
    public DChangeset Change(DChangesetData data, string identity)
    {
        lock (_lock)
        {
            var changes = new List<(ChangeType, DChange)>();
            foreach (var change in data.Changes)
            {
                _objects.TryGetValue(change.New.Id, out var old);
                var type = old == null ? ChangeType.Created
                    : change.New.StateInfo.State == ObjectState.Deleted && old.StateInfo.State != ObjectState.Deleted ? ChangeType.Deleted
                    : ChangeType.Updated;
                _objects[change.New.Id] = change.New;
                changes.Add((type, new DChange { Old = old, New = change.New }));
            }
            Publish(data.Identity, changes, identity);
            return new DChangeset { Identity = data.Identity };
        }
    }

    public List<DObject> GetObjects(Guid[] ids)
    {
        lock (_lock)
            return ids.Where(_objects.ContainsKey).Select(id => _objects[id]).ToList();
    }

    public (Guid, int) PrepareFileList()
    {
        lock (_lock)
        {
            var token = Guid.NewGuid();
            var list = _objects.Values.SelectMany(o => o.ActualFileSnapshot.Files.Select(f => Tuple.Create(f.Body.Id, o.Id))).ToList();
            _fileLists[token] = list;
            return (token, list.Count);
        }
    }

    public List<Tuple<Guid, Guid>> EnumerateFileList(Guid token, int skip, int take)
    {
        lock (_lock)
            return (_fileLists.GetValueOrDefault(token) ?? throw new PilotServerException("File list not prepared")).Skip(skip).Take(take).ToList();
    }

    public void CloseFileList(Guid token)
    {
        lock (_lock)
            _fileLists.Remove(token);
    }

    public long GetFilePosition(Guid fileId)
    {
        lock (_lock)
            return GetFile(fileId).Position;
    }

    /// <summary>Reads the archive from an absolute position, within the file's own bytes.</summary>
    public byte[] GetFileChunk(Guid fileId, long position, int count)
    {
        lock (_lock)
        {
            var file = GetFile(fileId);
            if (position < file.Position || count < 0 || position + count > file.Position + file.Size)
                throw new PilotServerException($"Chunk out of the range of file {fileId}");
            var chunk = new byte[count];
            Array.Copy(_archive.GetBuffer(), position, chunk, 0, count);
            return chunk;
        }
    }

    public void Subscribe(Session session, IEnumerable<DRule> rules)
    {
        lock (_lock)
        {
            var subscriber = GetSubscriber(session.Identity);
            subscriber.Rules = rules.ToList();
            subscriber.Session = session;
        }
    }

    public List<Tuple<Guid, DChangesetData[]>> GetMissedChanges(string identity, int limit)
    {
        lock (_lock)
        {
            return GetSubscriber(identity).Missed.Take(limit)
                .GroupBy(m => m.RuleId)
                .Select(g => Tuple.Create(g.Key, g.Select(m => m.Data).ToArray()))
                .ToList();
        }
    }

    public void AcceptChange(string identity, Guid changeId, Guid ruleId)
    {
        lock (_lock)
            GetSubscriber(identity).Missed.RemoveAll(m => m.RuleId == ruleId && m.Data.Identity == changeId);
    }

    public void RegisterCommandHandler(Session session, string commandName)
    {
        lock (_lock)
            _commandProcessors[commandName] = session;
    }

    /// <summary>Sends the command to the session that processes it and waits for its result.</summary>
    public async Task<(byte[], ServerCommandResult)> RequestCommand(string commandName, byte[] data)
    {
        var requestId = Guid.NewGuid();
        var request = new TaskCompletionSource<(byte[], ServerCommandResult)>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lock)
        {
            var processor = _commandProcessors.GetValueOrDefault(commandName) ?? throw new PilotServerException($"No processor for command '{commandName}'");
            _commandRequests[requestId] = request;
            processor.Notify("NotifyCommandRequested", commandName, requestId, data);
        }
        try
        {
            return await request.Task.WaitAsync(TimeSpan.FromSeconds(60));
        }
        finally
        {
            lock (_lock)
                _commandRequests.Remove(requestId);
        }
    }

    public void PublishCommandResult(Guid requestId, byte[] data, ServerCommandResult result)
    {
        lock (_lock)
            _commandRequests.GetValueOrDefault(requestId)?.TrySetResult((data, result));
    }

    public void Disconnected(Session session)
    {
        lock (_lock)
        {
            foreach (var subscriber in _subscribers.Values.Where(s => s.Session == session))
                subscriber.Session = null;
            foreach (var name in _commandProcessors.Where(p => p.Value == session).Select(p => p.Key).ToList())
                _commandProcessors.Remove(name);
        }
    }

    /// <summary>
    /// Queues, for each identity's rule, the changes of the rule's type whose object has a file
    /// with the rule's extension, and sends them at once to the identity's connected session. The
    /// changes stay missed until accepted; those made by the identity itself are marked as its own.
    /// </summary>
    private void Publish(Guid identity, IEnumerable<(ChangeType Type, DChange Change)> changes, string origin)
    {
        foreach (var subscriber in _subscribers.Values)
        {
            foreach (var rule in subscriber.Rules)
            {
                var matching = changes
                    .Where(c => c.Type == rule.ChangeType && c.Change.New.ActualFileSnapshot.Files.Any(f => string.Equals(Path.GetExtension(f.Name), rule.FileExtension, StringComparison.OrdinalIgnoreCase)))
                    .Select(c => Copy(c.Change))
                    .ToList();
                if (matching.Count == 0)
                    continue;
                var data = new DChangesetData
                {
                    Identity = identity,
                    Source = subscriber.Identity == origin ? ChangesetDataSource.Me : ChangesetDataSource.Other,
                    Changes = matching
                };
                subscriber.Missed.Add((rule.Id, data));
                subscriber.Session?.Notify("NotifyChange", rule.Id, data);
            }
        }
    }

    private DFile StoreFile(string fileName, byte[] body, Guid bodyId)
    {
        _archive.Seek(0, SeekOrigin.End);
        _files[bodyId] = (_archive.Position, body.Length);
        _archive.Write(body);
        return new DFile { Name = fileName, Body = new DFileBody { Id = bodyId, Size = body.Length } };
    }

    private (long Position, long Size) GetFile(Guid fileId)
    {
        return _files.TryGetValue(fileId, out var file) ? file : throw new PilotServerException($"File {fileId} not found");
    }

    private DObject GetObject(Guid id)
    {
        return _objects.GetValueOrDefault(id) ?? throw new PilotServerException($"Object {id} not found");
    }

    private Subscriber GetSubscriber(string identity)
    {
        if (!_subscribers.TryGetValue(identity, out var subscriber))
            _subscribers[identity] = subscriber = new Subscriber { Identity = identity };
        return subscriber;
    }

    private static T Copy<T>(T value) => JToken.FromObject(value).ToObject<T>();

    private Guid StableId(string key) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(_name + "/" + key)));

    private class Subscriber
    {
        public string Identity;
        public List<DRule> Rules = new List<DRule>();
        public List<(Guid RuleId, DChangesetData Data)> Missed = new List<(Guid, DChangesetData)>();
        public Session Session;
    }
}
