// Stand-in for the point cloud engine (not available here), written from its callers: a copyable, releasable remote object.
using System;
using LeicaGeosystems.ApiFramework.Core;

namespace LeicaGeosystems.ApiFramework.Images
{
    public interface IRReleasable : IRDisposable, ICloneable
    {
    }
}
