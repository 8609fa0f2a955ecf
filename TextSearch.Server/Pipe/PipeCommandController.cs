/*
 * Takes commands from a pipe server and replies to each with a text message through
 * SendToAdminClient. StartAsync hands the controller to the server, which then calls
 * ProcessCommand for every command it receives. ProcessCommand matches the full or short name of
 * each command and runs one handler. Each handler calls the commands processor and builds its
 * reply from the result. Any exception a handler throws is caught, and its message is sent back as
 * the reply.
 */
using System;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Ascon.Pilot.Common.DataProtection;
using log4net;

namespace TextSearch.Server.Pipe;

internal class PipeCommandController : IPipeCommandController, IDisposable
{
    /// <summary>
    /// Команды процессора
    /// </summary>
    private readonly IPipeCommandsProcessor _pipeCommandsProcessor;
    /// <summary>
    /// Обработчик сообщений от ps-утилиты
    /// </summary>
    private readonly IPipeServer _pipeServer;

    public PipeCommandController(IPipeCommandsProcessor pipeCommandsProcessor, IPipeServer pipeServer)
    {
        _pipeCommandsProcessor = pipeCommandsProcessor;
        _pipeServer = pipeServer;
    }
    /// <summary>
    /// Запуск обработчика сообщений
    /// </summary>
    public Task StartAsync()
    {
        // The controller passes itself as the callback target, so commands only reach
        // ProcessCommand once this has been called.
        return _pipeServer.StartAsync(this);
    }
    /// <summary>
    /// Колбек обработки сообщений
    /// </summary>
    /// <param name="command">Команда</param>
    public async Task ProcessCommand(PipeCommand command)
    {
        Logger.InfoFormat("Pipe connection callback");
        try
        {
            // Only the connect handler is awaited. The other handlers run synchronously and reply
            // before they return.
            switch (command.CommandName)
            {
                case PipeCommandNames.CONNECT_COMMAND:
                case PipeCommandNames.SHORT_CONNECT_COMMAND:
                    await RunConnectCommand(command);
                    break;
                case PipeCommandNames.SHORT_BACKUP_COMMAND:
                case PipeCommandNames.BACKUP_COMMAND:
                    RunBackupCommand(command);
                    break;
                case PipeCommandNames.SHORT_INDEX_COMMAND:
                case PipeCommandNames.INDEX_COMMAND:
                    RunIndexCommand(command);
                    break;
                case PipeCommandNames.VERSION_COMMAND:
                case PipeCommandNames.SHORT_VERSION_COMMAND:
                    RunVersionCommand(command);
                    break;
                case PipeCommandNames.SHORT_STATUS_COMMAND:
                case PipeCommandNames.STATUS_COMMAND:
                    RunStatusCommand(command);
                    break;
                default:
                    // An unknown or null name falls through to here. For the name "foo", the reply
                    // is "No action on the command foo".
                    _pipeServer.SendToAdminClient("No action on the command " + command.CommandName);
                    break;
            }
        }
        catch (Exception ex)
        {
            _pipeServer.SendToAdminClient(ex.Message);
        }
    }

    private void RunStatusCommand(PipeCommand command)
    {
        var sb = new StringBuilder();
        // The reply is built from several lines. For example, "Status: ..." is followed by
        // "Connection: No connection", or by "Connection:" and indented url and login lines.
        sb.AppendLine("Status: " + _pipeCommandsProcessor.GetStatus());
        var connectInfo = _pipeCommandsProcessor.GetConnectionCredentials();
        // Null credentials are the only case reported as no connection. The password is never
        // included in the reply.
        if (connectInfo == null)
        {
            sb.AppendLine("Connection: No connection");
        }
        else
        {
            sb.AppendLine("Connection:");
            sb.AppendLine($"  url:  {connectInfo.ServerUrl}");
            sb.AppendLine($"  login:  {connectInfo.Username}");
        }

        _pipeServer.SendToAdminClient(sb.ToString());
    }

    private async Task RunConnectCommand(PipeCommand command)
    {
        string result;
        // With no arguments it reconnects with stored settings. Otherwise url, login and password
        // must all be present, or the indexer throws and the error text is sent back.
        if (command.Args.Count <= 0)
        {
            result = await _pipeCommandsProcessor.ConnectAsync();
        }
        else
        {
            var url = command.Args["url"];
            var login = command.Args["login"];
            var password = command.Args["password"];
            // The plain password from the arguments is turned into a SecureString before it is
            // passed to the processor.
            var secPass = password.ConvertToSecureString();
            result = await _pipeCommandsProcessor.ConnectAsync(url, login, secPass);
        }
        _pipeServer.SendToAdminClient(result);
    }
    
    private void RunVersionCommand(PipeCommand command)
    {
        // Reports the version of the assembly that contains this controller.
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        _pipeServer.SendToAdminClient($"{ServerFriendlyName.SERVER_FRIENDLY_NAME} version is: {version}");
    }

    private void RunIndexCommand(PipeCommand command)
    {
        // Returns before the rebuild is done, so "Index started" only means it was launched.
        _pipeCommandsProcessor.Index();
        _pipeServer.SendToAdminClient($"Index started");
    }

    private void RunBackupCommand(PipeCommand command)
    {
        // Without "destination" the reply says so and no backup is tried.
        if (!command.Args.TryGetValue("destination", out var destination))
        {
            _pipeServer.SendToAdminClient($"Destination folder is not specified");
            return;
        }

        // The returned task is not awaited, so "Backup started" is sent at once and tells nothing
        // about how the backup ends.
        _pipeCommandsProcessor.DoBackupAsync(destination);
        _pipeServer.SendToAdminClient($"Backup started");
    }
    /// <summary>
    /// Only the pipe server is disposed here, and a null server is skipped.
    /// </summary>
    public void Dispose() => _pipeServer?.Dispose();

    private static readonly ILog Logger = LogManager.GetLogger(typeof(PipeCommandController));
}
