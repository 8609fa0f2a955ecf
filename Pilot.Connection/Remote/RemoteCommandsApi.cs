/*
 * Relays server command requests to local callbacks and sends results back. The constructor passes
 * itself to the factory as the callback, so the server's requests arrive at
 * NotifyCommandRequested. Handlers come in two kinds: ones keyed by name through RegisterCommand,
 * and ones keyed by type that receive every command.
 */
using Ascon.Pilot.Server.Api.Contracts;
using System;
using System.Collections.Concurrent;

namespace Pilot.Connection.Remote
{
    internal class RemoteCommandsApi : IRemoteCommandsApi, IServerCommandCallback
    {
        private readonly string _commandProcessorName;
        private readonly IServerCommandApi _serverCommandApi;
        private readonly ConcurrentDictionary<Type, CommandRequestedDelegate> _commandListeners = new ConcurrentDictionary<Type, CommandRequestedDelegate>();
        private readonly ConcurrentDictionary<string, CommandRequestedDelegate> _commandByNameListeners = new ConcurrentDictionary<string, CommandRequestedDelegate>();

        public RemoteCommandsApi(Func<IServerCommandCallback, IServerCommandApi> serverCommandApiFunc, string commandProcessorName)
        {
            _commandProcessorName = commandProcessorName;
            _serverCommandApi = serverCommandApiFunc(this);
        }


        public void PublishCommandResults(Guid request, byte[] data, ServerCommandResult commandResultEnum)
        {
            _serverCommandApi.PublishCommandResult(request, data, commandResultEnum);
        }

        /// <summary>
        /// Registering a name again replaces the earlier callback. The callback is in place before
        /// the server is told, so a request that comes at once is not dropped.
        /// </summary>
        public void RegisterCommand(string commandName, CommandRequestedDelegate callback)
        {
            _commandByNameListeners[commandName] = callback;
            _serverCommandApi.RegisterCommandHandler(commandName);
        }

        public void RegisterCommandHandler<T>(T handler)
        {
            // The handler must be a CommandRequestedDelegate, or the cast throws
            // InvalidCastException. One handler is kept per T, and a later one replaces it; the
            // server is not told of any name here.
            _commandListeners[typeof(T)] = (CommandRequestedDelegate)(object)handler;
        }

        public void NotifyCommandRequested(string commandName, Guid requestId, byte[] data)
        {
            // Type-keyed handlers run first for every command, whatever its name, and then the
            // handler registered for this exact name, if any; an exception from a callback stops
            // the rest.
            foreach(var callback in _commandListeners.Values)
            {
                callback(commandName, requestId, data);
            }

            if(_commandByNameListeners.TryGetValue(commandName, out var cb))
            {
                cb(commandName, requestId, data);
            }
        }
    }
}
