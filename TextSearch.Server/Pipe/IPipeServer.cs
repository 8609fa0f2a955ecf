/*
 * Declares a disposable pipe server, started with a command controller, that sends messages to an
 * admin client.
 */
namespace TextSearch.Server.Pipe;

interface IPipeServer : IDisposable
{
    Task StartAsync(IPipeCommandController listener);
    void SendToAdminClient(string message);
}
