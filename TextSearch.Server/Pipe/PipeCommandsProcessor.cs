/*
 * Turns pipe commands into calls on the connection client and the text search server. Both connect
 * overloads attach a one-shot handler to the client's connection-state event before they start
 * connecting. The returned task then completes with the first state message. Indexing is started
 * on the thread pool and is not awaited.
 */
using System;
using System.Security;
using System.Threading.Tasks;
using Ascon.Pilot.Server.Api;
using Pilot.Connection;

namespace TextSearch.Server.Pipe;

/// <summary>
/// Класс с реализацией команд
/// </summary>
internal class PipeCommandsProcessor : IPipeCommandsProcessor
{
    private readonly Client _client;
    private readonly int _licenseCode;
    private readonly ITextSearchServer _searchServer;

    public PipeCommandsProcessor(Client client, int licenseCode, ITextSearchServer searchServer)
    {
        _client = client;
        _licenseCode = licenseCode;
        _searchServer = searchServer;
    }

    /// <summary>
    /// Подключение к последнему серверу
    /// </summary>
    public Task<string> ConnectAsync()
    {
        var tcs = new TaskCompletionSource<string>();

        // Declaring the handler before assigning it lets the lambda unsubscribe itself. Removing
        // it before SetResult keeps a later message from calling SetResult on a completed source,
        // which would throw.
        EventHandler<string> handler = null;
        handler = (sender, s) =>
        {
            _client.ConnectionStateMessage -= handler;
            tcs.SetResult(s);
        };
        // Subscribing before Connect means a message raised during Connect is still caught.
        _client.ConnectionStateMessage += handler;

        _client.Connect(_licenseCode);

        return tcs.Task;
    }

    /// <summary>
    /// Подключение к серверу с параметрами url, логин, пароль
    /// </summary>
    /// <param name="url">Url сервера</param>
    /// <param name="login">Логин</param>
    /// <param name="secureString">Пароль</param>
    /// <returns>Результат подключения</returns>
    public Task<string> ConnectAsync(string url, string login, SecureString secureString)
    {
        var tcs = new TaskCompletionSource<string>();

        EventHandler<string> handler = null;
        handler = (sender, s) =>
        {
            _client.ConnectionStateMessage -= handler;
            tcs.SetResult(s);
        };
        _client.ConnectionStateMessage += handler;

        _client.Connect(url, login, secureString, _licenseCode);

        return tcs.Task;
    }


    public ConnectionCredentials GetConnectionCredentials()
    {
        return _client.GetConnectionCredentials;
    }

    public string GetStatus()
    {
        return _client.GetStatus();
    }

    public Task DoBackupAsync(string backupFilePath)
    {
        throw new NotSupportedException();
    }
    public void Index()
    {
        // The method returns at once, and nothing observes the task, so exceptions from
        // IndexDatabase never reach the pipe caller.
        Task.Run(() =>
        {
            _searchServer.IndexDatabase();
        });
    }
}
