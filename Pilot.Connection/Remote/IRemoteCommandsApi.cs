/*
 * Declares a commands API that registers command names with async callbacks or handler objects and
 * publishes result data and status for a request id.
 */
using System;
using Ascon.Pilot.Server.Api.Contracts;

namespace Pilot.Connection.Remote
{
    /// <summary>
    /// The callback gets the command name, the request id and the raw payload, and returns a task
    /// so the work can run asynchronously.
    /// </summary>
    public delegate System.Threading.Tasks.Task CommandRequestedDelegate(string commandName, Guid requestId, byte[] data);

    public interface IRemoteCommandsApi
    {
        void RegisterCommand(string commandName, CommandRequestedDelegate callback);

        void RegisterCommandHandler<T>(T handler);

        void PublishCommandResults(Guid request, byte[] data, ServerCommandResult commandResultEnum);
    }
}
