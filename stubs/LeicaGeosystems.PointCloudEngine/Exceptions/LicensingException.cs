// Stand-in for the point cloud engine (not available here): the engine's licensing error, written from its callers. The stand-in has no licensing and never throws it.
using System;

namespace LeicaGeosystems.Exceptions
{
    public class LicensingException : Exception
    {
        public LicensingException(string message) : base(message) { }
    }
}
