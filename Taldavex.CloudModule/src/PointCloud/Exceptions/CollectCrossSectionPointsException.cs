/*
 * Exception type for failures while collecting cross-section points, with an optional inner
 * exception for the underlying cause.
 */
using System;

namespace Taldavex.CloudModule.PointCloud.Exceptions
{
    [Serializable]
    public class CollectCrossSectionPointsException : Exception
    {
        public CollectCrossSectionPointsException(string message) : base(message)
        {
        }

        public CollectCrossSectionPointsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
