// Stand-in for the point cloud engine (not available here): the division of shown points into blocks, written from the callers' needs.
using System.Collections.Generic;
using System.Linq;

namespace LeicaGeosystems.PointCloudEngine.PointClouds.Levels
{
    public static class BlockLevels
    {
        /// <summary>The rows in blocks of at most blockSize, in order.</summary>
        public static IList<IList<long>> Split(IList<long> rows, int blockSize)
        {
            var blocks = new List<IList<long>>();
            for (var start = 0; start < rows.Count; start += blockSize)
            {
                blocks.Add(rows.Skip(start).Take(blockSize).ToList());
            }
            return blocks;
        }
    }
}
