// Replacement for the document server's client library (not served here): the server's API
// contracts, with only the members this project calls.
using Ascon.Pilot.DataClasses;

namespace Ascon.Pilot.Server.Api.Contracts
{
    public enum ServerCommandResult { Success, Failed }

    public class SelfIdentity
    {
        public string Id { get; set; }
    }

    /// <summary>An error the document server reports; trying again does not help.</summary>
    public class PilotServerException : Exception
    {
        public PilotServerException(string message) : base(message) { }
    }

    public interface IAuthenticationAsyncApi
    {
        Task LoginWithIdentityAsync(string databaseName, string login, string protectedPassword, int licenseCode, SelfIdentity identity);
    }

    public interface IServerApi
    {
        DDatabaseInfo OpenDatabase();
        DDatabaseInfo GetDatabaseInfo();
        DMetadata GetMetadata(long localVersion);
        List<DObject> GetObjects(Guid[] ids);
        DChangeset Change(DChangesetData changes);
        void AddSearch(DSearchDefinition searchDefinition);
    }

    public interface IServerCallback
    {
        void NotifySearchResult(DSearchResult searchResult);
    }

    public interface IFileArchiveApi
    {
        (Guid, int) PrepareFileList();
        /// <summary>Pairs of (file id, object id).</summary>
        List<Tuple<Guid, Guid>> EnumerateFileList(Guid token, int skip, int take);
        void CloseFileList(Guid token);
        long GetFilePosition(Guid fileId);
        byte[] GetFileChunk(Guid fileId, long position, int count);
    }

    public interface IEventsApi
    {
        void SubscribeChanges(IEnumerable<DRule> rules);
        List<Tuple<Guid, DChangesetData[]>> GetMissedChanges();
        List<Tuple<Guid, DChangesetData[]>> GetMissedChanges(int changesetsLimit);
        void AcceptChange(Guid changeId, Guid ruleId);
    }

    public interface IEventsCallback
    {
        void NotifyChange(Guid ruleId, DChangesetData change);
    }

    public interface IServerCommandApi
    {
        void RegisterCommandHandler(string commandName);
        void PublishCommandResult(Guid requestId, byte[] data, ServerCommandResult result);
    }

    public interface IServerCommandCallback
    {
        void NotifyCommandRequested(string commandName, Guid requestId, byte[] data);
    }
}
