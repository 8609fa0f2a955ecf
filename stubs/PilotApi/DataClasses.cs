// Replacement for the document server's client library (not served here): its data classes,
// plain serialisable classes with only the members this project and the stand-in use.
namespace Ascon.Pilot.DataClasses
{
    public enum ChangeType { Created, Updated, Deleted }

    public enum ObjectState { Alive, Frozen, Deleted }

    public enum ChangesetDataSource { Other, Me }

    public interface INFile
    {
        Guid Id { get; }
        string Name { get; }
        long Size { get; }
    }

    public class DFileBody
    {
        public Guid Id { get; set; }
        public long Size { get; set; }
    }

    public class DFile : INFile
    {
        public string Name { get; set; }
        public DFileBody Body { get; set; } = new DFileBody();
        Guid INFile.Id => Body.Id;
        long INFile.Size => Body.Size;
    }

    public class DFilesSnapshot
    {
        public List<DFile> Files { get; set; } = new List<DFile>();
    }

    public class DStateInfo
    {
        public ObjectState State { get; set; }
    }

    public interface INObject
    {
        Guid Id { get; }
    }

    public class DObject : INObject
    {
        public Guid Id { get; set; }
        public int TypeId { get; set; }
        public List<Guid> Context { get; set; } = new List<Guid>();
        public DStateInfo StateInfo { get; set; } = new DStateInfo();
        public DFilesSnapshot ActualFileSnapshot { get; set; } = new DFilesSnapshot();
    }

    public class DChange
    {
        public DObject Old { get; set; }
        public DObject New { get; set; }
    }

    public interface INChangesetData
    {
        Guid Identity { get; }
    }

    public class DChangesetData : INChangesetData
    {
        public Guid Identity { get; set; } = Guid.NewGuid();
        public ChangesetDataSource Source { get; set; }
        public List<DChange> Changes { get; set; } = new List<DChange>();
    }

    public class DChangeset
    {
        public Guid Identity { get; set; }
    }

    public class DRule
    {
        public Guid Id { get; set; }
        public ChangeType ChangeType { get; set; }
        public string FileExtension { get; set; }
    }

    public class DDatabaseInfo
    {
        public Guid DatabaseId { get; set; }
        public long MetadataVersion { get; set; }
    }

    public class MType
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool HasFiles { get; set; }
    }

    public interface INMetadata
    {
    }

    public class DMetadata : INMetadata
    {
        public long Version { get; set; }
        public List<MType> Types { get; set; } = new List<MType>();
    }

    public class DSearchDefinition
    {
        public Guid Id { get; set; } = Guid.NewGuid();
    }

    public class DSearchResult
    {
        public Guid SearchDefinitionId { get; set; }
    }

    public class DMetadataChangeset
    {
        public long Version { get; set; }
    }

    public class OrganisationUnitChangeset { }
    public class PersonChangeset { }
    public class DGeometrySearchResult { }
    public class DNotificationChangeset { }
    public class ProtoExceptionInfo { }
}
