// Stand-in for the point cloud engine (not available here), written from its callers: a translation under way.
using LeicaGeosystems.ApiFramework.Core;

namespace LeicaGeosystems.ApiFramework.Properties.Utilities
{
    /// <summary>The monitor of a running copy and the record type it writes.</summary>
    public class NVRunningTranslation
    {
        public IVProgressMonitor Monitor { get; set; }
        public TypeInfo BuilderType { get; set; }
    }
}
