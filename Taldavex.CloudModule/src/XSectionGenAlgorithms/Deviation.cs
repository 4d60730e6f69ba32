using System;
using System.Collections.Generic;
using Taldavex.CloudModule.DataHolders;

namespace Taldavex.CloudModule.XSectionGenAlgorithms
{
    /// <summary>
    /// simple deviation algorithm
    /// </summary>
    public static class Deviation
    {
        /// <summary>
        /// check wether a point can be projected orthogonal on a line segment
        /// </summary>
        /// <param name="point"></param>
        /// <param name="point1"></param>
        /// <param name="point2"></param>
        /// <param name="distance"></param>
        /// <returns></returns>
        private static bool IsProjectable(CMPointOH point, CMPointOH point1, CMPointOH point2, ref double distance)
        {
            // a and b are the distances from the point to the segment ends, and c is the segment
            // length. If a point lies on an end, a or b is zero and the Acos argument divides by
            // zero; a point on point1 then lies at distance 0.
            double a = CMPointOH.Distance(point, point1);
            double b = CMPointOH.Distance(point, point2);
            double c = CMPointOH.Distance(point1, point2);
            // The default distance is the nearer endpoint. The caller keeps this value as the
            // "outside" distance when the projection fails.
            distance = (a < b) ? a : b;
            // A zero-length segment (two equal vertices) has no foot: a point on it lies at 0,
            // any other point only at its endpoint distance.
            if (0 == c)
            {
                return (0 == a);
            }
            // This is the angle at point2, from the law of cosines. If it is obtuse, the foot of
            // the perpendicular falls beyond point2.
            double angleAtPoint2 = Math.Acos((c * c + b * b - a * a) / (2 * c * b));
            if (angleAtPoint2 > (Math.PI / 2d))
            {
                return false;
            }
            // This is the angle at point1. Both angles must be at most 90° for the foot to lie
            // within the segment.
            var angleAtPoint1 = Math.Acos((c * c + a * a - b * b) / (2 * c * a));
            if (angleAtPoint1 > (Math.PI / 2d))
            {
                return false;
            }
            // This is the perpendicular distance, because the height is a*sin(angle at point1).
            // For example, with a=5 and the angle at 30°, the distance is 2.5.
            distance = (a == 0) ? 0 : a * Math.Sin(angleAtPoint1);
            return true;
        }
        /// <summary>
        /// determine the max deviation, average deviation and standard deviation of the input points to a multiple polyline
        /// </summary>
        /// <param name="points"></param>
        /// <param name="multiplePolyLinePoints"></param>
        /// <returns></returns>
        public static CMLineDeviationStatistics ComputeDeviation(List<CMPointOH> points, List<List<CMPointOH>> multiplePolyLinePoints)
        {
            var maxDev = 0d;
            var sumDevSq = 0d;
            var averageDev = 0d;
            long count = 0;
            if (points != null && points.Count != 0 && multiplePolyLinePoints != null && multiplePolyLinePoints.Count != 0)
            {
                long numPoints = points.Count;
                for (var i = 0; i < numPoints; i++)
                {
                    // Per point, projectable and non-projectable minima are tracked separately
                    // across every segment of every polyline.
                    var min = 0d;
                    var distMin = double.MaxValue;
                    var distMinOutside = double.MaxValue;
                    long multiPolylinePointsCount = multiplePolyLinePoints.Count;
                    for (var k = 0; k < multiPolylinePointsCount; k++)
                    {
                        long numLinePoints = multiplePolyLinePoints[k].Count;
                        if (numLinePoints >= 2)
                        {
                            for (var j = 0; j < (numLinePoints - 1); j++)
                            {
                                var newDist = 0d;
                                if (IsProjectable(points[i], multiplePolyLinePoints[k][j], multiplePolyLinePoints[k][j + 1], ref newDist))
                                {
                                    if (distMin > newDist)
                                    {
                                        distMin = newDist;
                                    }
                                }
                                else
                                {
                                    if (distMinOutside > newDist)
                                    {
                                        distMinOutside = newDist;
                                    }
                                }
                            }
                        }
                    }
                    // A point counts only if some perpendicular foot is nearer than every
                    // endpoint-only distance. Otherwise it adds nothing to the statistics.
                    if (distMin < distMinOutside)
                    {
                        min = distMin;
                        count++;
                        averageDev += min;
                        sumDevSq += min * min;
                        if (min > maxDev)
                        {
                            maxDev = min;
                        }
                    }
                }
            }
            // With no counted points, all three statistics stay 0.
            if (count > 0)
            {
                averageDev /= count;
                // The stored value is the root mean square of the distances, not the spread around
                // the average. For example, distances 1 and 3 give sqrt((1+9)/2) ≈ 2.24.
                sumDevSq = Math.Sqrt(sumDevSq / count);
            }
            return new CMLineDeviationStatistics(maxDev, averageDev, sumDevSq);
        }
    }
}
