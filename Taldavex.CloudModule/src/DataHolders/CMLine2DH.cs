/*
 * Pairs a 2D boundary polyline with an upper and a lower limit, all settable.
 */
using System.Collections.Generic;

namespace Taldavex.CloudModule.DataHolders
{
    public struct CMLine2DH
    {
        public double UpperLimit { get; set; }
        public double LowerLimit { get; set; }

        public List<CMPoint2D> Boundary { get; set; }
    }
}
