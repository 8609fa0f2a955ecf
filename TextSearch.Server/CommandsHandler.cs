/*
 * Answers a remote command by reading its payload as UTF-8 search text and querying the search
 * index for at most 100 hits ordered by relevance. It then publishes the results as UTF-8 JSON
 * under the request's id. RegisterCommand must be called before requests under that name reach
 * Callback.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Ascon.Pilot.Server.Api.Contracts;
using Pilot.Connection.Remote;
using TextSearch.Process;
using Newtonsoft.Json;
using Lucene.Net.Search;
using TextSearch.Process.Index;

namespace TextSearch.Server
{
    internal class CommandsHandler : ICommandsHandler
    {
        private readonly IRemoteCommandsApi _remoteCommands;
        private readonly ISearchIndex _searchIndex;

        public CommandsHandler(IRemoteCommandsApi remoteCommands, ISearchIndex searchIndex)
        {
            _remoteCommands = remoteCommands;
            _searchIndex = searchIndex;
        }

        public void RegisterCommand(string commandName)
        {
            _remoteCommands.RegisterCommand(commandName, Callback);
        }

        private Task Callback(string commandName, Guid requestId, byte[] data)
        {
            var text = Encoding.UTF8.GetString(data);
            var searchResult = _searchIndex.Search(text, Sort.RELEVANCE, 100);
            var response = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(searchResult));
            _remoteCommands.PublishCommandResults(requestId, response, ServerCommandResult.Success);
            // The search and the publish both finish before the completed task is returned.
            return Task.CompletedTask;
        }
    }
}
