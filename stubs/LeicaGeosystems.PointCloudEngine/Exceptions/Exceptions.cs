// Stand-in for the point cloud engine (not available here), written from its callers: the engine's exceptions.
using System;

namespace LeicaGeosystems.Exceptions
{
    public class DataManagementException : Exception
    {
        public DataManagementException(string message) : base(message) { }
        public DataManagementException(string message, Exception inner) : base(message, inner) { }
    }

    public class CanceledException : Exception
    {
        public CanceledException(string message) : base(message) { }
    }

    public class IllegalArgumentException : ArgumentException
    {
        public IllegalArgumentException(string message) : base(message) { }
    }

    public static class NullArgumentExceptionFactory
    {
        public static ArgumentNullException ConstructFromArgumentName(string name) { return new ArgumentNullException(name); }
    }
}
