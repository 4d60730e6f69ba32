// Stand-in for the point cloud engine (not available here), written from its callers: data-management services and their formats.
using System.Collections.Generic;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Properties.MutableTypes;
using LeicaGeosystems.ApiFramework.Services;

namespace LeicaGeosystems.ApiFramework.DataManagement
{
    /// <summary>A service that reads the locations its formats match.</summary>
    public interface IRDataManagementService
    {
        bool CanRead(Identifier location);
        IRLocated Read(Identifier location, NVElementaryNamedValues hints);
        NVRemotableServiceDescription RemotableServiceDescription { get; }
    }

    public class NVDataManagementServiceDescription : NVRemotableServiceDescription
    {
        public ICollection<NVPersistentFormatType> WritableFormats { get; set; }
        public ICollection<NVPersistentFormatType> ReadableFormats { get; set; }
    }

    public class NVPersistentFormatType
    {
        public Identifier FormatName { get; set; }
        public string FormatDescription { get; set; }
        public ICollection<NVPersistentFormatVersion> SupportedVersions { get; set; }
    }

    /// <summary>A format version: the locations it matches (templates and extensions) and what it stores.</summary>
    public class NVPersistentFormatVersion
    {
        public Identifier VersionId { get; set; }
        public NVImplementationType[] Aggregates { get; set; }
        public NVImplementationType[] Extends { get; set; }
        public NVStoredType StoredType { get; set; }
        public ICollection<Identifier> LocationTemplates { get; set; }
        public ICollection<Identifier> Extensions { get; set; }
    }
}
