/*
 * Declares an asynchronous start and the handling of one pipe command.
 */
namespace TextSearch.Server.Pipe;

interface IPipeCommandController
{
    Task StartAsync();
    Task ProcessCommand(PipeCommand command);
}
