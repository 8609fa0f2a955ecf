/*
 * Builds the four remote APIs from one HttpPilotClient and serves as the server callback, passing
 * selected notifications on to one replaceable listener. The constructor hands this instance to
 * GetServerApi, wraps the client in events and commands adapters and fetches the file archive API.
 * Changeset, metadata and search result callbacks reach the listener; the remaining callback
 * methods have empty bodies. Notifications that arrive before SetRemoteApiListener is called are
 * not passed on.
 */
using System;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api;
using Ascon.Pilot.Server.Api.Contracts;
using Ascon.Pilot.Transport;
using Pilot.Connection.Rules;

namespace Pilot.Connection.Remote
{
    public class RemoteApi : IRemoteApi, IServerCallback
    {
        private readonly IServerApi _serverApi;
        private readonly IRemoteEventsApi _eventsApi;
        private readonly IRemoteCommandsApi _remoteCommandsApi;
        private readonly IFileArchiveApi _fileArchiveApi;
        /// <summary>
        /// Null until SetRemoteApiListener runs; each forwarding method checks it before use.
        /// </summary>
        private IRemoteApiListener _remoteApiListener;

        public RemoteApi(HttpPilotClient client, string commandProcessorName)
        {
            _serverApi = client.GetServerApi(this);
            _eventsApi = new RemoteEventsApi(client);
            _fileArchiveApi = client.GetFileArchiveApi();
            // GetServerCommandApi is passed as a method group, not called, so the commands adapter
            // decides when to obtain the command API.
            _remoteCommandsApi = new RemoteCommandsApi(client.GetServerCommandApi, commandProcessorName);
        }

        public void SetRemoteApiListener(IRemoteApiListener listener)
        {
            // Replaces any earlier listener; passing null stops all forwarding.
            _remoteApiListener = listener;
        }

        public IServerApi GetServerApi()
        {
            return _serverApi;
        }

        public IRemoteEventsApi GetEventsApi()
        {
            return _eventsApi;
        }

        public IFileArchiveApi GetFileArchiveApi()
        {
            return _fileArchiveApi;
        }

        public IRemoteCommandsApi GetRemoteCommandsApi()
        {
            return _remoteCommandsApi;
        }

        public void NotifyChangeset(DChangeset changeset)
        {
            // A null changeset is dropped, so the listener never receives null from here.
            if (_remoteApiListener == null || changeset == null)
                return;
            _remoteApiListener.NotifyChangeSet(changeset);
        }

        public void NotifyOrganisationUnitChangeset(OrganisationUnitChangeset changeset)
        {
        }

        public void NotifyPersonChangeset(PersonChangeset changeset)
        {
        }

        public void NotifyDMetadataChangeset(DMetadataChangeset changeset)
        {
            // Version 0 is skipped along with null inputs: a changeset with Version 5 calls
            // NotifyMetadataChanged(5), while Version 0 calls nothing.
            if (_remoteApiListener == null || changeset == null || changeset.Version == 0)
                return;
            _remoteApiListener.NotifyMetadataChanged(changeset.Version);
        }

        public void NotifySearchResult(DSearchResult searchResult)
        {
            // Unlike the changeset methods, a null search result is still forwarded; only a
            // missing listener stops it.
            _remoteApiListener?.NotifySearchResult(searchResult);
        }

        public void NotifyGeometrySearchResult(DGeometrySearchResult searchResult)
        {
        }

        public void NotifyDNotificationChangeset(DNotificationChangeset changeset)
        {
        }

        public void NotifyCommandResult(Guid requestId, byte[] data, ServerCommandResult result)
        {
        }

        public void NotifyChangeAsyncCompleted(DChangeset changeset)
        {
        }

        public void NotifyChangeAsyncError(Guid identity, ProtoExceptionInfo exception)
        {
        }

        public void NotifyCustomNotification(string name, byte[] data)
        {
        }

        public void NotifyAccessChangeset(Guid objectId)
        {
        }

        public void NotifySettingsChangeset(string settingKey)
        {
        }
    }
}
