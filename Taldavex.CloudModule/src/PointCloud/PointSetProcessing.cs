/*
 * Wraps PITriangulation point-set routines for lists of CMPoint3D. Each public method copies the
 * points into new PIPoint3d objects, calls one routine with its parameters passed through
 * unchanged, and copies the result back into new CMPoint3D objects. A null or empty input never
 * reaches the library and yields 0 spacing or a new empty list.
 */
using System.Collections.Generic;
using System.Linq;
using Taldavex.CloudModule.DataHolders;
using PICGAL;

namespace Taldavex.CloudModule.PointCloud
{
    public static class PointSetProcessing
    {
        /// <summary>
        /// A result of 0 can mean null or empty input; neighbors goes to the library without any
        /// check.
        /// </summary>
        public static double AverageSpacingOfPointSet(List<CMPoint3D> points, uint neighbors)
        {
            double spacing = 0;
            if (points != null && points.Count != 0)
            {
                spacing = PITriangulation.averageSpacing(CmPoint3DToPiPoint3D(points), neighbors);
            }
            return spacing;
        }

        /// <summary>
        /// The result is always a new list and never the input list, even when nothing is
        /// processed.
        /// </summary>
        public static List<CMPoint3D> SmoothingOfPointSet(List<CMPoint3D> points, uint neighbors)
        {
            List<CMPoint3D> smoothedPoints = new List<CMPoint3D>();
            if (points != null && points.Count != 0)
            {
                smoothedPoints = PiPoint3DToCmPoint3D(PITriangulation.smoothPointSet(CmPoint3DToPiPoint3D(points), neighbors));
            }
            return smoothedPoints;
        }

        /// <summary>
        /// removalPercentage is passed through with no range check here, so its meaning and valid
        /// range are those of PITriangulation.outlierRemoval.
        /// </summary>
        public static List<CMPoint3D> OutlierRemoval(List<CMPoint3D> points, uint neighbors, double removalPercentage)
        {
            List<CMPoint3D> outliersRemovedPoints = new List<CMPoint3D>();
            if (points != null && points.Count != 0)
            {
                outliersRemovedPoints = PiPoint3DToCmPoint3D(PITriangulation.outlierRemoval(CmPoint3DToPiPoint3D(points), neighbors, removalPercentage));
            }
            return outliersRemovedPoints;
        }

        public static List<CMPoint3D> RandomSimplifyingOfPointSet(List<CMPoint3D> points,
                                                                  double removalPercentage)
        {
            List<CMPoint3D> simplifiedPoints = new List<CMPoint3D>();
            if (points != null && points.Count != 0)
            {
                simplifiedPoints = PiPoint3DToCmPoint3D(PITriangulation.random_simplify_point_set(CmPoint3DToPiPoint3D(points),
                                                                                removalPercentage));
            }
            return simplifiedPoints;
        }

        /// <summary>
        /// cellSize is passed through unchecked, so zero or negative values reach the library as
        /// they are.
        /// </summary>
        public static List<CMPoint3D> GridSimplifyingOfPointSet(List<CMPoint3D> points,
                                                                double cellSize)
        {
            List<CMPoint3D> simplifiedPoints = new List<CMPoint3D>();
            if (points != null && points.Count != 0)
            {
                simplifiedPoints = PiPoint3DToCmPoint3D(PITriangulation.grid_simplify_point_set(CmPoint3DToPiPoint3D(points), cellSize));
            }
            return simplifiedPoints;
        }

        /// <summary>
        /// Only X, Y and Z are copied; the output is a new list of new objects in the same order.
        /// </summary>
        private static List<CMPoint3D> PiPoint3DToCmPoint3D(List<PIPoint3d> points)
        {
            return points.Select(piPoint3D => new CMPoint3D
                                                   {
                                                       X = piPoint3D.X,
                                                       Y = piPoint3D.Y,
                                                       Z = piPoint3D.Z
                                                   }).ToList();
        }

        /// <summary>
        /// Because the library receives fresh PIPoint3d copies, it cannot change the caller's
        /// CMPoint3D objects or list.
        /// </summary>
        private static List<PIPoint3d> CmPoint3DToPiPoint3D(List<CMPoint3D> points)
        {
            return points.Select(cmPoint3D => new PIPoint3d
                                                  {
                                                      X = cmPoint3D.X,
                                                      Y = cmPoint3D.Y,
                                                      Z = cmPoint3D.Z
                                                  }).ToList();
        }
    }
}
