/*
 * Turns Pilot's callback-based search into an awaitable task. SearchObjectsAsync stores a
 * TaskCompletionSource under the definition id and then submits the search. OnResult receives
 * results through the RemoteApiListener that the constructor registers with, and it completes the
 * matching task. Results whose ids are unknown are ignored.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api.Contracts;

namespace TextSearch.Server
{
    internal class PilotSearchRequest : ISearchResultListener
    {
        private readonly IServerApi _serverApi;
        private readonly Dictionary<Guid, TaskCompletionSource<DSearchResult>> _keepers =
            new Dictionary<Guid, TaskCompletionSource<DSearchResult>>();

        public PilotSearchRequest(IServerApi serverApi, RemoteApiListener remoteApiListener)
        {
            _serverApi = serverApi;
            remoteApiListener.RegisterSearchListener(this);
        }

        public Task<DSearchResult> SearchObjectsAsync(DSearchDefinition definition)
        {
            var tcs = new TaskCompletionSource<DSearchResult>();
            // Stored before AddSearch so that an early result still finds its waiter; reusing an
            // id replaces the earlier waiter.
            _keepers[definition.Id] = tcs;
            _serverApi.AddSearch(definition);
            return tcs.Task;
        }

        public void OnResult(DSearchResult result)
        {
            if (_keepers.TryGetValue(result.SearchDefinitionId, out var tcs))
            {
                tcs.SetResult(result);
            }
        }
    }
}
