/*
 * Exception type for licence failures, carrying a message and, optionally, the exception that
 * caused it.
 */
using System;

namespace Taldavex.CloudModule.PointCloud.Exceptions
{
    [Serializable]
    public class LicenceException : Exception
    {
        public LicenceException(string message)
            : base(message)
        {
            
        }

        public LicenceException(string message, Exception innerException)
            : base(message,innerException)
        {
            
        }
    }
}
