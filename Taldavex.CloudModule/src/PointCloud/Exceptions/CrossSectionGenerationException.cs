/*
 * Exception type for failures in cross-section generation; the two-argument constructor keeps the
 * underlying error as the inner exception.
 */
using System;

namespace Taldavex.CloudModule.PointCloud.Exceptions
{
    [Serializable]
    public class CrossSectionGenerationException : Exception
    {
        public CrossSectionGenerationException(string message) : base(message)
        {
        }

        public CrossSectionGenerationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
