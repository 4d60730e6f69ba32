// Stand-in for the point cloud engine (not available here), written from its callers: exceptions of the core API.
using System;

namespace LeicaGeosystems.ApiFramework.Core
{
    public class OperationNotDefinedException : InvalidOperationException
    {
        public OperationNotDefinedException(string message) : base(message) { }
    }

    public class NoSuchIdentifierException : ArgumentException
    {
        public NoSuchIdentifierException(string message) : base(message) { }
    }

    public class IteratorOutOfRangeException : InvalidOperationException
    {
        public IteratorOutOfRangeException(string message) : base(message) { }
    }
}
