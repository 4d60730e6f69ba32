/*
 * Holds an upper and a lower elevation limit, not checked against each other.
 */
namespace Taldavex.CloudModule.DataHolders
{
    internal struct CMElevationBounds
    {
        public double UpperLimit { get; set; }
        public double LowerLimit { get; set; }
    }
}
