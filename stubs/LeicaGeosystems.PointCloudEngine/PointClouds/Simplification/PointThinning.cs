// Stand-in for the point cloud engine (not available here): thinning of a selection to a point limit, written from the callers' needs.
using System.Collections.Generic;

namespace LeicaGeosystems.PointCloudEngine.PointClouds.Simplification
{
    public static class PointThinning
    {
        /// <summary>At most limit of the rows, spread evenly over them (limit &lt;= 0: all).</summary>
        public static IList<long> Spread(IList<long> rows, long limit)
        {
            if (limit <= 0 || rows.Count <= limit)
            {
                return rows;
            }
            var kept = new List<long>((int)limit);
            for (long k = 0; k < limit; k++)
            {
                kept.Add(rows[(int)(k * rows.Count / limit)]);
            }
            return kept;
        }
    }
}
