/*
 * Exception type named for LoadPts failures; beyond the message and inner-exception constructors,
 * it adds nothing to Exception.
 */
using System;

namespace Taldavex.CloudModule.PointCloud.Exceptions
{
    [Serializable]
    public class LoadPtsException : Exception
    {
        public LoadPtsException(string message)
            : base(message)
        {
        }

        public LoadPtsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
