// Replacement for the document server's client library (not served here): the client that the
// connection code drives, its credentials, and the rule for what a reconnect can help.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Ascon.Pilot.Common.Connection;
using Ascon.Pilot.Common.DataProtection;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api.Contracts;
using Ascon.Pilot.Transport;
using Newtonsoft.Json.Linq;

namespace Ascon.Pilot.Server.Api
{
    public static class ExceptionExtensions
    {
        public static bool ReconnectCouldHelp(this Exception ex)
        {
            return ex is TransportException || ex.InnerException is TransportException;
        }
    }

    public class ConnectionCredentials
    {
        private string _connectionString;

        public string ServerUrl { get; private set; }
        public string DatabaseName { get; private set; }
        public string Username { get; private set; }
        public string ProtectedPassword { get; private set; }

        /// <summary>
        /// http://host:port/database gives the connection string http://host:port and the
        /// database name.
        /// </summary>
        public static ConnectionCredentials GetConnectionCredentials(ConnectionParams connectionParams)
        {
            var uri = new Uri(connectionParams.Server);
            return new ConnectionCredentials
            {
                _connectionString = uri.GetLeftPart(UriPartial.Authority),
                ServerUrl = connectionParams.Server,
                DatabaseName = uri.AbsolutePath.Trim('/'),
                Username = connectionParams.UserName,
                ProtectedPassword = ProtectPassword(connectionParams.Password.ConvertToString())
            };
        }

        /// <summary>The form a password travels in: a salted hash, never the password itself.</summary>
        public static string ProtectPassword(string password)
        {
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("pilot:" + password)));
        }

        public string GetConnectionString() => _connectionString;

        public IWebProxy GetConnectionProxy() => null;
    }

    /// <summary>
    /// One WebSocket session with the document server at /pilot. Calls wait for their answer;
    /// notifications reach the registered callbacks in the order they came.
    /// </summary>
    public class HttpPilotClient : IDisposable, IAuthenticationAsyncApi, IServerApi, IFileArchiveApi, IEventsApi, IServerCommandApi
    {
        private readonly Uri _url;
        private readonly IWebProxy _proxy;
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly ConcurrentDictionary<long, TaskCompletionSource<JToken>> _calls = new ConcurrentDictionary<long, TaskCompletionSource<JToken>>();
        private ClientWebSocket _socket;
        private long _lastCallId;
        private Task _notifications = Task.CompletedTask;
        private IConnectionLostListener _connectionLostListener;
        private IServerCallback _serverCallback;
        private IEventsCallback _eventsCallback;
        private IServerCommandCallback _commandCallback;

        public HttpPilotClient(string connectionString, IWebProxy proxy, bool useCompression)
        {
            var url = new UriBuilder(connectionString) { Path = "/pilot" };
            url.Scheme = url.Scheme == "https" ? "wss" : "ws";
            _url = url.Uri;
            _proxy = proxy;
        }

        public void SetConnectionLostListener(IConnectionLostListener listener) => _connectionLostListener = listener;

        public void Connect(bool useCompression)
        {
            Disconnect();
            var socket = new ClientWebSocket();
            if (_proxy != null)
                socket.Options.Proxy = _proxy;
            try
            {
                socket.ConnectAsync(_url, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                socket.Dispose();
                throw new TransportException($"Pilot-Server is not available at {_url}: {ex.Message}", ex);
            }
            _socket = socket;
            Task.Run(() => ReceiveLoop(socket));
        }

        public void Disconnect()
        {
            var socket = _socket;
            _socket = null;
            if (socket == null)
                return;
            socket.Abort();
            socket.Dispose();
            FailCalls(new TransportException("Disconnected from Pilot-Server"));
        }

        public void Dispose() => Disconnect();

        public IAuthenticationAsyncApi GetAuthenticationAsyncApi() => this;

        public IServerApi GetServerApi(IServerCallback callback)
        {
            _serverCallback = callback;
            return this;
        }

        public IEventsApi GetEventsApi(IEventsCallback callback)
        {
            _eventsCallback = callback;
            return this;
        }

        public IFileArchiveApi GetFileArchiveApi() => this;

        public IServerCommandApi GetServerCommandApi(IServerCommandCallback callback)
        {
            _commandCallback = callback;
            return this;
        }

        public Task LoginWithIdentityAsync(string databaseName, string login, string protectedPassword, int licenseCode, SelfIdentity identity)
            => CallAsync("Login", databaseName, login, protectedPassword, licenseCode, identity);

        public DDatabaseInfo OpenDatabase() => Call("OpenDatabase").ToObject<DDatabaseInfo>();
        public DDatabaseInfo GetDatabaseInfo() => Call("GetDatabaseInfo").ToObject<DDatabaseInfo>();
        public DMetadata GetMetadata(long localVersion) => Call("GetMetadata", localVersion).ToObject<DMetadata>();
        public List<DObject> GetObjects(Guid[] ids) => Call("GetObjects", ids).ToObject<List<DObject>>();
        public DChangeset Change(DChangesetData changes) => Call("Change", changes).ToObject<DChangeset>();
        public void AddSearch(DSearchDefinition searchDefinition) => Call("AddSearch", searchDefinition);

        public (Guid, int) PrepareFileList() => Call("PrepareFileList").ToObject<(Guid, int)>();
        public List<Tuple<Guid, Guid>> EnumerateFileList(Guid token, int skip, int take) => Call("EnumerateFileList", token, skip, take).ToObject<List<Tuple<Guid, Guid>>>();
        public void CloseFileList(Guid token) => Call("CloseFileList", token);
        public long GetFilePosition(Guid fileId) => Call("GetFilePosition", fileId).ToObject<long>();
        public byte[] GetFileChunk(Guid fileId, long position, int count) => Call("GetFileChunk", fileId, position, count).ToObject<byte[]>();

        public void SubscribeChanges(IEnumerable<DRule> rules) => Call("SubscribeChanges", rules);
        public List<Tuple<Guid, DChangesetData[]>> GetMissedChanges() => GetMissedChanges(int.MaxValue);
        public List<Tuple<Guid, DChangesetData[]>> GetMissedChanges(int changesetsLimit) => Call("GetMissedChanges", changesetsLimit).ToObject<List<Tuple<Guid, DChangesetData[]>>>();
        public void AcceptChange(Guid changeId, Guid ruleId) => Call("AcceptChange", changeId, ruleId);

        public void RegisterCommandHandler(string commandName) => Call("RegisterCommandHandler", commandName);
        public void PublishCommandResult(Guid requestId, byte[] data, ServerCommandResult result) => Call("PublishCommandResult", requestId, data, result);

        private JToken Call(string method, params object[] args) => CallAsync(method, args).GetAwaiter().GetResult();

        private async Task<JToken> CallAsync(string method, params object[] args)
        {
            var socket = _socket ?? throw new TransportException("Not connected to Pilot-Server");
            var id = Interlocked.Increment(ref _lastCallId);
            var call = new TaskCompletionSource<JToken>(TaskCreationOptions.RunContinuationsAsynchronously);
            _calls[id] = call;
            try
            {
                await MessageSocket.SendAsync(socket, _sendLock, new JObject { ["id"] = id, ["method"] = method, ["args"] = JArray.FromObject(args) });
            }
            catch (Exception ex) when (ex is WebSocketException || ex is ObjectDisposedException || ex is IOException)
            {
                _calls.TryRemove(id, out _);
                throw new TransportException(ex.Message, ex);
            }
            return await call.Task;
        }

        private async Task ReceiveLoop(ClientWebSocket socket)
        {
            Exception lost = null;
            try
            {
                JObject message;
                while ((message = await MessageSocket.ReceiveAsync(socket)) != null)
                {
                    if (message["id"] == null)
                    {
                        var method = (string)message["method"];
                        var args = (JArray)message["args"];
                        _notifications = _notifications.ContinueWith(_ => Notify(method, args));
                    }
                    else if (_calls.TryRemove((long)message["id"], out var call))
                    {
                        if (message["error"] != null)
                            call.SetException(new PilotServerException((string)message["error"]));
                        else
                            call.SetResult(message["result"]);
                    }
                }
            }
            catch (Exception ex)
            {
                lost = ex;
            }

            // A socket closed by Disconnect is not the current one any more and is not reported.
            if (Interlocked.CompareExchange(ref _socket, null, socket) != socket)
                return;
            socket.Dispose();
            var exception = new TransportException("Connection to Pilot-Server lost", lost);
            FailCalls(exception);
            _connectionLostListener?.ConnectionLost(exception);
        }

        private void Notify(string method, JArray args)
        {
            switch (method)
            {
                case "NotifyChange":
                    _eventsCallback?.NotifyChange(args[0].ToObject<Guid>(), args[1].ToObject<DChangesetData>());
                    break;
                case "NotifySearchResult":
                    _serverCallback?.NotifySearchResult(args[0].ToObject<DSearchResult>());
                    break;
                case "NotifyCommandRequested":
                    _commandCallback?.NotifyCommandRequested((string)args[0], args[1].ToObject<Guid>(), args[2].ToObject<byte[]>());
                    break;
            }
        }

        private void FailCalls(Exception ex)
        {
            foreach (var id in _calls.Keys)
            {
                if (_calls.TryRemove(id, out var call))
                    call.TrySetException(ex);
            }
        }
    }
}
