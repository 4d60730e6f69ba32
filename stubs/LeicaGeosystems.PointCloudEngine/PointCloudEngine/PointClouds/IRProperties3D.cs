// Stand-in for the point cloud engine (not available here), written from its callers: a 3-D point cloud.
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Images;
using LeicaGeosystems.ApiFramework.Properties;
using LeicaGeosystems.ApiFramework.Tuples;

namespace LeicaGeosystems.PointCloudEngine.PointClouds
{
    /// <summary>Point records (GetProperties) with a 3-D location for each, also readable alone.</summary>
    public interface IRProperties3D : IRPropertyContainer, IRReleasable
    {
        IVUniformIterator<NVDouble3D> GetLocation3DIterator();
        Identifier MasterLocation { get; }
    }
}
