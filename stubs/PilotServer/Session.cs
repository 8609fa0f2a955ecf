// Stand-in for the document server: one client's session.
using System.Net.WebSockets;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api.Contracts;
using Ascon.Pilot.Transport;
using Newtonsoft.Json.Linq;

namespace PilotServer;

/// <summary>
/// Answers one client's calls in the order they come; every call but Login needs a login first.
/// </summary>
internal class Session
{
    private readonly Database _database;
    private readonly WebSocket _socket;
    private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

    public Session(Database database, WebSocket socket)
    {
        _database = database;
        _socket = socket;
    }

    public string Identity { get; private set; }

    public async Task RunAsync()
    {
        try
        {
            JObject message;
            while ((message = await MessageSocket.ReceiveAsync(_socket)) != null)
            {
                var answer = new JObject { ["id"] = message["id"] };
                try
                {
                    var result = Handle((string)message["method"], (JArray)message["args"]);
                    answer["result"] = result == null ? JValue.CreateNull() : JToken.FromObject(result);
                }
                catch (Exception ex)
                {
                    answer["error"] = ex.Message;
                }
                await MessageSocket.SendAsync(_socket, _sendLock, answer);
            }
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            _database.Disconnected(this);
        }
    }

    public void Notify(string method, params object[] args)
    {
        MessageSocket.SendAsync(_socket, _sendLock, new JObject { ["method"] = method, ["args"] = JArray.FromObject(args) })
            .ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
    }

    private object Handle(string method, JArray args)
    {
        if (method != "Login" && Identity == null)
            throw new PilotServerException("Not logged in");

        switch (method)
        {
            case "Login":
                _database.Login((string)args[0], (string)args[1], (string)args[2]);
                Identity = args[4].ToObject<SelfIdentity>().Id;
                return null;
            case "OpenDatabase":
            case "GetDatabaseInfo":
                return _database.Info;
            case "GetMetadata":
                return _database.Metadata;
            case "GetObjects":
                return _database.GetObjects(args[0].ToObject<Guid[]>());
            case "Change":
                return _database.Change(args[0].ToObject<DChangesetData>(), Identity);
            case "AddSearch":
                // Answers every search at once with an empty result that carries only the
                // definition id. The document server instead runs the search and sends the
                // documents it finds.
                Notify("NotifySearchResult", new DSearchResult { SearchDefinitionId = args[0].ToObject<DSearchDefinition>().Id });
                return null;
            case "PrepareFileList":
                return _database.PrepareFileList();
            case "EnumerateFileList":
                return _database.EnumerateFileList(args[0].ToObject<Guid>(), (int)args[1], (int)args[2]);
            case "CloseFileList":
                _database.CloseFileList(args[0].ToObject<Guid>());
                return null;
            case "GetFilePosition":
                return _database.GetFilePosition(args[0].ToObject<Guid>());
            case "GetFileChunk":
                return _database.GetFileChunk(args[0].ToObject<Guid>(), (long)args[1], (int)args[2]);
            case "SubscribeChanges":
                _database.Subscribe(this, args[0].ToObject<List<DRule>>());
                return null;
            case "GetMissedChanges":
                return _database.GetMissedChanges(Identity, (int)args[0]);
            case "AcceptChange":
                _database.AcceptChange(Identity, args[0].ToObject<Guid>(), args[1].ToObject<Guid>());
                return null;
            case "RegisterCommandHandler":
                _database.RegisterCommandHandler(this, (string)args[0]);
                return null;
            case "PublishCommandResult":
                _database.PublishCommandResult(args[0].ToObject<Guid>(), args[1].ToObject<byte[]>(), args[2].ToObject<ServerCommandResult>());
                return null;
            default:
                throw new PilotServerException($"Unknown call '{method}'");
        }
    }
}
