/*
 * Derives from NullReferenceException, so any catch for NullReferenceException also catches it; it
 * carries a message and an optional inner cause.
 */
using System;

namespace Taldavex.CloudModule.PointCloud.Exceptions
{
    [Serializable]
    public class ObjectNullReferenceException : NullReferenceException
    {
        public ObjectNullReferenceException(string message) 
            : base(message)
        {
        }

        public ObjectNullReferenceException(string message, Exception innerException)
            : base(message, innerException)
        {

        }
    }
}
