#region Includes

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

using log4net;

using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Properties;
using LeicaGeosystems.ApiFramework.Properties.Queries.Utilities;
using LeicaGeosystems.ApiFramework.Tuples;
using LeicaGeosystems.LinearAlgebra;
using LeicaGeosystems.PointCloudEngine;
using LeicaGeosystems.PointCloudEngine.PointClouds;
using LeicaGeosystems.PointCloudEngine.PointClouds.Queries.Utilities;
using LeicaGeosystems.PointCloudEngine.PointClouds.Utilities;

using Taldavex.CloudModule.DataHolders;
using Taldavex.CloudModule.Interfaces;
using Taldavex.CloudModule.PointCloud;


#endregion


namespace Taldavex.CloudModule.Utilities
{
    /// <summary>
    /// Class containing methods required to manage plane operations.
    /// </summary>
    public static class CloudModuleUtility
    {
        #region Private Declarations

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion


        #region Pointcloud Group Creation

        /// <summary>
        /// Build a point cloud group from the given clouds
        /// </summary>
        /// <param name="destinationPcgFile">Path of pcg file to save results.</param>
        /// <param name="clouds">Point cloud group clouds. Each member is attached a transformation.</param>
        /// <returns>point cloud group with all clouds</returns>
        private static IRProperties3D BuildPointCloudGroup(string destinationPcgFile,
            Dictionary<IRProperties3D, NVTransform> clouds)
        {
            var aggregatedMemberSpec = new List<NVAggregateMemberSpecification>();
            foreach (var cloud in clouds)
            {
                NVElementaryNamedValuesEx elementaryValuesEx = null;
                NVTransform localTransform = cloud.Value;
                if (localTransform != null)
                {
                    elementaryValuesEx = new NVElementaryNamedValuesEx();
                    elementaryValuesEx.AddField(LeicaGeosystems.PointCloudEngine.WellKnownFields.TransformGeneral, localTransform);
                }
                var memberSpecification = new NVAggregateMemberSpecification
                {
                    Container = cloud.Key,
                    AggregatedProperties = elementaryValuesEx,
                };
                aggregatedMemberSpec.Add(memberSpecification);
            }
            
            IList<FieldDescription> excludedProperties = new[] {LeicaGeosystems.PointCloudEngine.WellKnownFields.Location3DProperty};
            
            // Get PointClouds 3D elementary fields except for Location3DProperty
            IList<FieldDescription> aggregatedProperties =
                clouds.First().Key.PropertyType.Fields.Where(
                        fieldDescription => fieldDescription.Name.Id != "PointCloudEngine.Property.Location3D").ToList();

            return
                PointCloudUtility.CreatePropertyContainerGroup(
                    destinationPcgFile,
                    aggregatedMemberSpec,
                    excludedProperties,
                    aggregatedProperties,
                    new NVPrimitiveNamedValues(),
                    null);
        }

        #endregion

        #region Custom Crosssection Creation

        /// <summary>
        /// Create plane normal to XY plane passing through both the given points.
        /// </summary>
        /// <param name="point1">A point on XY plane</param>
        /// <param name="point2">A point on XY plane</param>
        /// <returns>Normal to XY plane passing through both the given points.</returns>
        public static CMPlane PlanePerpendicularToXy(CMPoint2D point1, CMPoint2D point2)
        {
            // The normal is lineVector × +Z, which is (dy, -dx, 0) before normalising, so it
            // points to the right of the direction from point1 to point2. For (0,0) to (1,0) the
            // normal is (0,-1,0) and the offset is 0.
            var lineVector = new CMPoint3D {X = point2.X - point1.X, Y = point2.Y - point1.Y, Z = 0.0};
            var unitZVector = new CMPoint3D {X = 0, Y = 0, Z = 1.0};
            // If point1 and point2 coincide, the cross product is a zero vector and Normalize
            // returns NaN components.
            CMPoint3D perpendicularVector = Normalize(Cross(lineVector, unitZVector));
            // OffSet is the dot product of one of the two points and the normal vector
            return new CMPlane
            {
                Normal = perpendicularVector,
                Offset = -(perpendicularVector.X * point1.X + perpendicularVector.Y * point1.Y)
            };
        }

        /// <summary>
        /// Create plane parallel to XY plane
        /// </summary>
        /// <param name="isNormUp">is normal towards up. Up is +Z</param>
        /// <param name="elevation">elevation of the plane from the XY plane</param>
        /// <returns>Normal parallel to XY plane</returns>
        public static CMPlane PlaneParallelToXy(bool isNormUp, double elevation)
        {
            // The offset is chosen so that Normal·p + Offset = 0 on the plane. For isNormUp with
            // elevation 5, the normal is (0,0,1) and the offset is -5, which gives z - 5 = 0. With
            // the normal down, the offset is +5, which gives -z + 5 = 0.
            return new CMPlane { Normal = new CMPoint3D { X = 0, Y = 0, Z = isNormUp ? 1 : -1 }, Offset = isNormUp ? (-1.0 * elevation) : elevation };
        }

        /// <summary>
        /// Create oblique plane passing through the point cloud
        /// </summary>
        /// <param name="point1">A point on the plane</param>
        /// <param name="point2">A point on the plane</param>
        /// <param name="point3">A Point on the plane</param>
        /// <param name="isNormUp">Is normal towards +Z axis</param>
        /// <param name="offset">Distance of plane from point1</param>
        /// <returns>Oblique plane</returns>
        public static CMPlane ObliquePlane(CMPoint3D point1, CMPoint3D point2, CMPoint3D point3, bool isNormUp,
            double offset)
        {
            // The two edge vectors both start from point2. Their cross product is flipped
            // afterwards to match isNormUp, so the winding of the three points does not decide the
            // final normal direction.
            var vectorBetweenPoint1and2 = new CMPoint3D{X = point1.X - point2.X, Y = point1.Y - point2.Y, Z = point1.Z - point2.Z };
            var vectorBetweenPoint2and3 = new CMPoint3D { X = point3.X - point2.X, Y = point3.Y - point2.Y, Z = point3.Z - point2.Z };

            // Calculate normal to the plane by taking cross product of above vectors
            CMPoint3D perpendicularVector = Normalize(Cross(vectorBetweenPoint1and2, vectorBetweenPoint2and3));

            // Compute expected normal direction
            if ((isNormUp && perpendicularVector.Z < 0) || (!isNormUp && perpendicularVector.Z > 0))
            {
                // A plane whose normal has Z exactly 0 (a vertical plane) keeps its computed
                // direction, because neither condition holds.
                perpendicularVector *= -1.0;
            }

            // OffSet is the dot product of one of the points and the normal vector
            return new CMPlane
            {
                Normal = perpendicularVector,
                Offset = -(perpendicularVector.X * point1.X + perpendicularVector.Y * point1.Y + perpendicularVector.Z * (point1.Z + offset))
            };
        }

        /// <summary>
        /// Checks whether the polygon is clockwise or anti-clockwise
        /// </summary>
        /// <param name="polygon">Convex polygon with 3 or more points in an order</param>
        public static bool IsPolygonClockwise(List<CMPoint2D> polygon)
        {
            // With fewer than three points the polygon is reported as not clockwise.
            bool isPolygonClockwise = false;
            if (polygon.Count > 2)
            {
                // Get a point inside the polygon and check if its clockwise or not
                // Method -> Draw a line from the first edge's mid-point in its perpendicular direction and find a point on that line
                double diffOfX = polygon[1].X - polygon[0].X;
                double diffOfY = polygon[1].Y - polygon[0].Y;
                double distanceBetweenPoints = Math.Sqrt(diffOfX * diffOfX + diffOfY * diffOfY);
                // The test point lies on the perpendicular bisector of the first edge, to the
                // right of the direction from point 0 to point 1. Dividing by the squared length
                // places it 0.002 / length away, so a 1 m edge gives 2 mm and a 10 m edge gives
                // 0.2 mm. The right side is inside only for clockwise order. This holds for convex
                // polygons, but a point placed too close to the edge can fall outside because of
                // rounding.
                var pointInside = new CMPoint2D
                {
                    X = (polygon[0].X + polygon[1].X) / 2 + 0.002 * diffOfY / (distanceBetweenPoints * distanceBetweenPoints),
                    Y = (polygon[0].Y + polygon[1].Y) / 2 - 0.002 * diffOfX / (distanceBetweenPoints * distanceBetweenPoints)
                };
                // If the test point lands exactly on a vertex, IsPointInsidePolygon returns false,
                // and the polygon is then reported as counter-clockwise.
                isPolygonClockwise = IsPointInsidePolygon(pointInside, polygon);
            }
            return isPolygonClockwise;
        }

        /// <summary>
        /// Create Boundary halfspaces from the planes
        /// </summary>
        /// <param name="boundaryPlanes">List of planes to create filter</param>
        /// <returns>Boundary halfspaces</returns>
        public static FilterHalfspaces CreateFilterHalfSpaces(List<CMPlane> boundaryPlanes)
        {
            var filterHalfSpaces = new FilterHalfspaces();

            // Create underlying nvplanes
            foreach (var cloudModulePlane in boundaryPlanes)
            {
                // Each CMPlane is copied into an engine plane field by field. The normal is not
                // re-normalised here, so callers must supply unit normals if the filter expects
                // them.
                filterHalfSpaces.Add(new NVPlane
                {
                    Normal = new NVDouble3D
                    {
                        X = cloudModulePlane.Normal.X,
                        Y = cloudModulePlane.Normal.Y,
                        Z = cloudModulePlane.Normal.Z
                    },
                    Offset = cloudModulePlane.Offset
                });
            }
            return filterHalfSpaces;
        }

        /// <summary>
        /// Create Planes from 2d Convex Polygon
        /// </summary>
        /// <param name="listOfBoundaries">2d Convex Polygon</param>
        /// <returns>List of planes with normal down</returns>
        public static List<CMPlane> CreatePlanesFrom2DConvexPolygon(List<CMPoint2D> listOfBoundaries)
        {
            var planesList = new List<CMPlane>();

            // Each consecutive pair of vertices gives one vertical plane, and the modulo closes
            // the ring with the last-to-first edge, so n points give n planes. Each normal points
            // to the right of its edge direction, so for clockwise vertex order every normal
            // points into the polygon.
            int totalBoundaries = listOfBoundaries.Count;
            for (int i = 0; i < totalBoundaries; i++)
            {
                // i is always below totalBoundaries, so i % totalBoundaries equals i. Only the (i
                // + 1) wrap matters.
                planesList.Add(PlanePerpendicularToXy(listOfBoundaries[i % totalBoundaries],
                    listOfBoundaries[(i + 1) % totalBoundaries]));
            }
            return planesList;
        }

        /// <summary>
        /// Create 2D convex polygon from cell dimensions
        /// </summary>
        /// <param name="position">Position of the cell</param>
        /// <param name="cellWidth">Cell width</param>
        /// <param name="cellHeight">Cell height</param>
        /// <returns>2D convex polygon</returns>
        public static List<CMPoint2D> CreateBoundaryFromCellDimensions(CMPointXYD position, double cellWidth, double cellHeight)
        {
            // Points with normal up
            return new List<CMPoint2D>(4)
            {
                new CMPoint2D
                {
                    // Corners go origin, origin + height along the left perpendicular of
                    // Direction, the opposite corner, then origin + width along Direction. For
                    // Direction 0, width 2 and height 1 this is (0,0), (0,1), (2,1), (2,0), which
                    // is clockwise. The planes built from it therefore have normals pointing into
                    // the cell.
                    X = position.X,
                    Y = position.Y
                },
                new CMPoint2D
                {
                    X = position.X + cellHeight * Math.Cos(position.Direction + Math.PI * 0.5),
                    Y = position.Y + cellHeight * Math.Sin(position.Direction + Math.PI * 0.5)
                },
                new CMPoint2D
                {
                    X = position.X + cellWidth * Math.Cos(position.Direction) +
                        cellHeight * Math.Cos(position.Direction + Math.PI * 0.5),
                    Y = position.Y + cellWidth * Math.Sin(position.Direction) +
                        cellHeight * Math.Sin(position.Direction + Math.PI * 0.5)
                },
                new CMPoint2D
                {
                    X = position.X + cellWidth * Math.Cos(position.Direction),
                    Y = position.Y + cellWidth * Math.Sin(position.Direction)
                }
            };
        }

        /// <summary>
        /// Create planes from the cell dimensions
        /// </summary>
        /// <param name="position">Position of the cell</param>
        /// <param name="cellWidth">Cell width</param>
        /// <param name="cellHeight">Cell height</param>
        /// <returns>List of Planes to create filter on ponit cloud.</returns>
        public static List<CMPlane> CreatePlanesFromCellDimensions(CMPointXYD position, double cellWidth, double cellHeight)
        {
            // The planes follow the vertex order from CreateBoundaryFromCellDimensions, so the
            // first plane is the edge at the origin on the height side.
            var boundariesList = CreateBoundaryFromCellDimensions(position, cellWidth, cellHeight);
            return CreatePlanesFrom2DConvexPolygon(boundariesList);
        }

        /// <summary>
        /// Create planes from cross section filter points
        /// </summary>
        /// <param name="creationPoint">Cross section filter points</param>
        /// <returns>Planes to create filter on ponit cloud</returns>
        public static List<CMPlane> CreatePlanesFromXSectionCreationPoint(CMCrossSecCreationPoint creationPoint)
        {
            double corridorOrientation = creationPoint.PointXYZD.Direction;

            // Cross section orientation is perpendicular to the corridor
            corridorOrientation += -Math.PI * 0.5;

            double maxRight = 0;
            double maxLeft = 0;
            // The cell's width falls back to 1 on each side only when both MaxRight and MaxLeft are
            // zero (it then only orients the slab faces; no lateral plane is added). A single zero
            // alongside a nonzero value is kept as zero.
            if (0 != creationPoint.MaxRight || 0 != creationPoint.MaxLeft)
            {
                maxRight = creationPoint.MaxRight;
                maxLeft = creationPoint.MaxLeft;
            }
            // Both 0: 1 meter on each side then only sizes the cell and adds no lateral plane
            else
            {
                maxRight = 1;
                maxLeft = 1;
            }

            // Find position from max left and corridoe orientation
            double position2DX = creationPoint.PointXYZD.X - maxLeft * Math.Cos(corridorOrientation);
            double position2DY = creationPoint.PointXYZD.Y - maxLeft * Math.Sin(corridorOrientation);
            var initialPosition = new CMPointXYD
            {
                X = position2DX + creationPoint.CorridorWidth / 2 * Math.Sin(corridorOrientation),
                Y = position2DY - creationPoint.CorridorWidth / 2 * Math.Cos(corridorOrientation),
                Direction = corridorOrientation
            };

            // With the default extents, the cell is 2 units across and CorridorWidth units along
            // the corridor.
            var boundariesList = CreateBoundaryFromCellDimensions(initialPosition, maxLeft + maxRight, creationPoint.CorridorWidth);

            var planesList = new List<CMPlane>(4);

            // 2D boundaries should be from left to right
         
            // Top
            planesList.Add(PlanePerpendicularToXy(boundariesList[3], boundariesList[0]));
            // Bottom
            planesList.Add(PlanePerpendicularToXy(boundariesList[1], boundariesList[2]));
            // If Max left and right are not zero , then we have valid filters in lateral direction
            if (0 != creationPoint.MaxRight || 0 != creationPoint.MaxLeft)
            {
                // Left
                planesList.Add(PlanePerpendicularToXy(boundariesList[2], boundariesList[3]));
                // Right
                planesList.Add(PlanePerpendicularToXy(boundariesList[0], boundariesList[1]));
            }
            // Add min height, if specified
            if (PointCloudConstants.MinPositiveDouble != creationPoint.MinHeight && Double.MinValue != creationPoint.MinHeight)
            {
                planesList.Add(PlaneParallelToXy(true, creationPoint.PointXYZD.Z + creationPoint.MinHeight));
            }
            return planesList;
        }

        /// <summary>
        /// Create union of boolean filters from collection of 2D Convex polygons
        /// </summary>
        /// <param name="convexPolygons">2D Convex Polygons </param>
        /// <returns>Filter as union of filterbooleanunion</returns>
        public static FilterBooleanUnion CreateUnionFilterFrom2DConvexPolygons(List<List<CMPoint2D>> convexPolygons)
        {
            var filterUnion = new FilterBooleanUnion();

            // Create planes for each convex polygon 
            int totalPolygons = convexPolygons.Count;

            // Polygons with two or fewer points are skipped silently and add no halfspace set. An
            // empty list, or one with only such polygons, gives an empty union.
            for (int i = 0; i < totalPolygons; i++)
            {
                if (convexPolygons[i].Count > 2)
                {
                    var planes = CreatePlanesFrom2DConvexPolygon(convexPolygons[i]);

                    filterUnion.Add(CreateFilterHalfSpaces(planes));
                }
            }
            return filterUnion;
        }

        /// <summary>
        /// check whether the point lies within the bounds of the line segment
        /// </summary>
        /// <param name="point1">point1 on the line</param>
        /// <param name="point2">point2 on the line</param>
        /// <param name="point">point to be checked</param>
        private static Boolean OnSegment(CMPoint2D point1, CMPoint2D point2, CMPoint2D point)
        {
            // The test is an inclusive bounding-box check. It only means "on the segment" when the
            // caller has already established that the point is collinear, which Intersects does
            // through the zero cross products.
            if (Math.Min(point1.X, point2.X) <= point.X && point.X <= Math.Max(point1.X, point2.X) &&
                Math.Min(point1.Y, point2.Y) <= point.Y && point.Y <= Math.Max(point1.Y, point2.Y))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// check wheteher the line segemnts intersect or not
        /// </summary>
        /// <param name="line1Start">Line 1 start</param>
        /// <param name="line1End">Line 1 end</param>
        /// <param name="line2Start">Line 2 start</param>
        /// <param name="line2End">Line 2 end</param>
        public static bool Intersects(CMPoint2D line1Start, CMPoint2D line1End, CMPoint2D line2Start, CMPoint2D line2End)
        {
            // d1 and d2 give the side of line 1 that each end of line 2 lies on, and d3 and d4
            // give the reverse. Opposite signs in both pairs mean a proper crossing.
            double d1 = Cross(line2Start - line1Start, line1End - line1Start);
            double d2 = Cross(line2End - line1Start, line1End - line1Start);
            double d3 = Cross(line1Start - line2Start, line2End - line2Start);
            double d4 = Cross(line1End - line2Start, line2End - line2Start);
            
            if ((
                d1 > 0.0 && d2 < 0.0 ||
                d1 < 0.0 && d2 > 0.0
                ) && (
                d3 > 0.0 && d4 < 0.0 ||
                d3 < 0.0 && d4 > 0.0
                ))
            {
                return true;
            }
            
            // A zero cross product means the end point is collinear with the other segment. It
            // counts as an intersection only if it falls within that segment's extent, so touching
            // at an end point or overlapping collinear segments also returns true.
            if (d1 == 0.0 && OnSegment(line1Start, line1End, line2Start))
            {
                return true;
            }
            if (d2 == 0.0 && OnSegment(line1Start, line1End, line2End))
            {
                return true;
            }
            if (d3 == 0.0 && OnSegment(line2Start, line2End, line1Start))
            {
                return true;
            }
            if (d4 == 0.0 && OnSegment(line2Start, line2End, line1End))
            {
                return true;
            }
            // The comparisons with zero are exact, so nearly collinear touching that rounding
            // leaves slightly nonzero is decided only by the sign test above.
            return false;
        }

        /// <summary>
        /// Checks whether a point is inside a polygon
        /// </summary>
        /// <param name="point">Point tested</param>
        /// <param name="polygon">Polygon</param>
        public static bool IsPointInsidePolygon(CMPoint2D point, List<CMPoint2D> polygon)
        {
            // A polygon of two or fewer points accepts every point.
            if (polygon.Count <= 2)
            {
                return true;
            }
            bool isPointInside = false;
            var previousPoint = polygon.Last();
            foreach (var currentPoint in polygon)
            {
                // A point equal to any vertex is reported as outside, whatever the polygon's
                // shape.
                if (currentPoint.X == point.X && currentPoint.Y == point.Y)
                {
                    return false;
                }

                CMPoint2D minBound;
                CMPoint2D maxBound;
                
                // minBound and maxBound order the edge by X so that the slope comparison below
                // uses a left-to-right edge.
                if (currentPoint.X > previousPoint.X)
                {
                    minBound = previousPoint;
                    maxBound = currentPoint;
                }
                else
                {
                    minBound = currentPoint;
                    maxBound = previousPoint;
                }

                // The first condition holds only when point.X lies in the half-open interval
                // between the edge's X values, which keeps a vertex from being counted for both
                // adjacent edges and skips vertical edges. The second condition holds when the
                // point is below the edge line. Each edge above the point flips the parity, so an
                // odd count means inside.
                if (((currentPoint.X < point.X) == (point.X <= previousPoint.X)) &&
                    ((point.Y - minBound.Y) * (maxBound.X - minBound.X) < (maxBound.Y - minBound.Y) * (point.X - minBound.X)))
                {
                    isPointInside = !isPointInside;
                }

                previousPoint = currentPoint;
            }
            return isPointInside;
        }

        #endregion

        #region Utility Functions

        /// <summary>
        /// Project points from cross section reference frame to 2D Plane
        /// </summary>
        /// <param name="points">Points in reference plane frame coordinate points</param>
        /// <param name="position">Position of reference plane</param>
        /// <returns>Points in side offset and height with OH typename</returns>
        public static List<CMPointOH> ProjectXSecPointsOn2DPlane(List<CMPoint3D> points, CMPointXYZD position)
        {
            var resultingPoints = new List<CMPointOH>();
            foreach (var point in points)
            {
                var projectedPoint = new CMPointOH();
                // The side offset is the signed perpendicular distance from the line through
                // position along Direction, and points to the left come out negative. For
                // Direction 0 and a point 1 unit in +Y, the angle is π/2 and the side offset is
                // -1. Distance along Direction is discarded.
                double euclideanDistance = Math.Sqrt((position.Y - point.Y) * (position.Y - point.Y) +
                                                     (position.X - point.X) * (position.X - point.X));
                double angleFromX = Math.Atan2(point.Y - position.Y, point.X - position.X);
                double sideOffset = -1 * euclideanDistance * Math.Sin(angleFromX - position.Direction);
                // Height is taken directly as the point's Z, not relative to position.Z.
                projectedPoint.Height = point.Z;
                projectedPoint.SideOffset = sideOffset;
                resultingPoints.Add(projectedPoint);
            }
            return resultingPoints;
        }

        /// <summary>
        /// Project 2d Points polyline on to 3d plane
        /// </summary>
        /// <param name="polyLine">Polyline data points</param>
        /// <param name="position">Cross section position</param>
        public static List<List<CMPoint3D>> Project2DPointsOn3DPlane(List<List<CMPointOH>> polyLine, CMPointXYZD position)
        {
            // Empty slots are allocated up front so that each parallel iteration can assign its
            // own index. No two iterations write the same slot, so the list itself is not resized
            // concurrently.
            var polyline3D = new List<List<CMPoint3D>>(polyLine.Count);
            for(int x=0;x<polyLine.Count;x++)
            {
                polyline3D.Add(new List<CMPoint3D>());
            }

            // Compute rotation angle from Cross section direction
            var theta = position.Direction - Math.PI * 0.5;            
            Parallel.For(0, polyLine.Count, (ii) =>
            {
                var projectresultingPoints = new List<CMPoint3D>();
                for (int i = 0; i < polyLine[ii].Count; i++)
                {
                    var projectedPoints = new CMPoint3D();
                    // Transform points
                    projectedPoints.X =
                        position.X + polyLine[ii][i].SideOffset * Math.Cos(theta);
                    projectedPoints.Y =
                        position.Y + polyLine[ii][i].SideOffset * Math.Sin(theta);
                    // Z is copied directly from Height, matching the forward projection, which
                    // keeps absolute Z.
                    projectedPoints.Z = polyLine[ii][i].Height;
                    projectresultingPoints.Add(projectedPoints);
                }
                polyline3D[ii] = projectresultingPoints;
            });
            return polyline3D;
        }
        
        /// <summary>
        /// Normalize the given vector
        /// </summary>
        /// <param name="vector">Vector to be normalized</param>
        /// <returns>Normalized vector</returns>
        public static CMPoint3D Normalize(CMPoint3D vector)
        {
            // A zero-length vector gives 0/0, so every component of the result is NaN.
            double magnitude = Math.Sqrt(vector.X * vector.X +
                                         vector.Y * vector.Y +
                                         vector.Z * vector.Z);
            return new CMPoint3D
            {
                X = vector.X / magnitude,
                Y = vector.Y / magnitude,
                Z = vector.Z / magnitude
            };
        }

        /// <summary>
        /// Cross product of the two vectors
        /// </summary>
        /// <param name="first">First vector</param>
        /// <param name="second">Second vector</param>
        /// <returns>Cross product</returns>
        public static CMPoint3D Cross(CMPoint3D first, CMPoint3D second)
        {
            // This is the right-handed cross product: X × Y = Z.
            double crossX = (first.Y * second.Z) - (second.Y * first.Z);
            double crossY = (second.X * first.Z) - (first.X * second.Z);
            double crossZ = (first.X * second.Y) - (second.X * first.Y);
            return new CMPoint3D
            {
                X = crossX,
                Y = crossY,
                Z = crossZ
            };
        }

        /// <summary>
        /// Cross product of the two vectors
        /// </summary>
        /// <param name="first">First vector</param>
        /// <param name="second">Second vector</param>
        /// <returns>Cross product</returns>
        public static double Cross(CMPoint2D first, CMPoint2D second)
        {
            // This is the Z component of the 3D cross product. It is positive when second lies
            // counter-clockwise from first.
            return first.X * second.Y - second.X * first.Y;
        }

        #endregion

        #region PointCloud Methods

        /// <summary>
        /// Create Point cloud group
        /// </summary>
        /// <param name="targetFile">Path of file to save the result</param>
        /// <param name="pointCloudTransformationMap">Map of all point cloud clouds with context description</param>
        /// <returns>Success or failure</returns>
        public static bool CreatePointCloudGroup(string targetFile,
            Dictionary<string, CMTransformations> pointCloudTransformationMap)
        {
            // Initialize PointCloudEngine
            PceServices.Initialize(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None));

            var pointCloudFileTransformationMap =
                new Dictionary<string, NVTransform>(pointCloudTransformationMap.Count);
            foreach (var pointCloudTransform in pointCloudTransformationMap)
            {
                NVTransformEx nvTransformEx = null;

                var transformation = pointCloudTransform.Value;
                // A default CMTransformations is stored as a null transform, so that cloud is
                // added to the group without any transform field.
                if (!transformation.Equals(new CMTransformations()))
                {
                    nvTransformEx = new NVTransformEx();
                    // A scale of 1 is the identity and is not written. A scale of 0 is also left
                    // out and treated as "not set".
                    if (1.0 != transformation.ScaleFactor &&
                        0.0 != transformation.ScaleFactor)
                    {
                        nvTransformEx.AddField(LeicaGeosystems.PointCloudEngine.WellKnownFields.ScaleTransform,
                            transformation.ScaleFactor);
                    }

                    // The rotation is written only if at least one angle is nonzero. The angles
                    // are passed directly as axis-angle values, in the unit
                    // AxisAngleToNVQuaternion expects.
                    var rotationVector = transformation.Rotation;
                    if (!rotationVector.Equals(new CMPoint3D()))
                    {
                        // X Axis rotationMatrix
                        NVQuaternion quaternionX = NamedValuesConverter.AxisAngleToNVQuaternion(
                            Vector3D.XAxis, rotationVector.X);

                        // Y Axis rotation matrix
                        NVQuaternion quaternionY = NamedValuesConverter.AxisAngleToNVQuaternion(
                            Vector3D.YAxis, rotationVector.Y);

                        // Z axis rotation matrix
                        NVQuaternion quaternionZ = NamedValuesConverter.AxisAngleToNVQuaternion(
                            Vector3D.ZAxis, rotationVector.Z);

                        // The composition is Z·Y·X, so with the usual quaternion action a point is
                        // rotated about X first, then Y, then Z. Changing the multiplication order
                        // changes the result for any two nonzero angles.
                        NVQuaternion rotation =
                            NamedValuesConverter.QuaternionMultiplication(
                                NamedValuesConverter.QuaternionMultiplication(quaternionZ, quaternionY), quaternionX);
                        nvTransformEx.AddField(LeicaGeosystems.PointCloudEngine.WellKnownFields.RotationQuaternionTransform, rotation);
                    }

                    var translationVector = transformation.Translation;
                    // A zero translation is left out. A transform with only a translation still
                    // gets a non-null NVTransformEx.
                    if (!translationVector.Equals(new CMPoint3D()))
                    {
                        nvTransformEx.AddField(LeicaGeosystems.PointCloudEngine.WellKnownFields.TranslationTransform,
                            new NVDouble3D
                            {
                                X = translationVector.X,
                                Y = translationVector.Y,
                                Z = translationVector.Z
                            });
                    }
                    // Both branches add the same key once. The source dictionary already has
                    // unique keys, so Add cannot collide.
                    pointCloudFileTransformationMap.Add(pointCloudTransform.Key, nvTransformEx);
                }
                else
                {
                    pointCloudFileTransformationMap.Add(pointCloudTransform.Key, nvTransformEx);
                }
            }

            return CreatePcg(pointCloudFileTransformationMap, targetFile);
        }

        /// <summary>
        /// Create point cloud group
        /// </summary>
        /// <param name="pointCloudFiles">Key as pointcloud file path and value as pointcloud group transformation</param>
        /// <param name="destinationFile">Path of pcg file to save the result</param>
        /// <returns>is pcg created successfully</returns>
        internal static bool CreatePcg(Dictionary<string, NVTransform> pointCloudFiles, string destinationFile)
        {
            bool isPcgCreated = false;
            // Construct cloud and transformations into a pcg
            var clouds = new Dictionary<IRProperties3D, NVTransform>(pointCloudFiles.Count);

            // The clouds are disposed only after BuildPointCloudGroup returns, because the member
            // specifications refer to the open containers. The returned group is disposed when the
            // using block ends, so only the success flag leaves this method. The clouds opened so
            // far are disposed also when an open or the build fails.
            try
            {
                foreach (var pointCloudFile in pointCloudFiles)
                {
                    clouds.Add(PointCloudUtility.Open(pointCloudFile.Key), pointCloudFile.Value);
                }
                using (IRProperties3D pcg = BuildPointCloudGroup(destinationFile, clouds))
                {
                    if (null != pcg)
                    {
                        isPcgCreated = true;
                    }
                }
            }
            finally
            {
                // Dispose cloud objects
                foreach (var cloud in clouds)
                {
                    cloud.Key.Dispose();
                }
            }
            return isPcgCreated;
        }

        #endregion

        #region Progress Related Functions

        /// <summary>
        /// Update progress for long running operations using pce internal progress publishing feature
        /// </summary>
        /// <param name="localMonitor">IMonitor progress object</param>
        /// <param name="localProgress">local progress UI element</param>
        internal static void UpdateProgress(IVProgressMonitor localMonitor, ICMProgressIndicator localProgress)
        {
            // A null indicator makes this a no-op. The monitor is polled once and is not waited
            // on.
            if (null != localProgress)
            {
                // To track progress percentage
                float localProgressPercentage = 0.0f;
                if (null != localMonitor)
                {
                    // If operation is, not completed.
                    if(!localMonitor.IsCompleted)
                    {
                        float remoteProgressPercentage = localMonitor.GetFractionDone();
                        // Update progress if 10 percent of progress has been made
                        if (remoteProgressPercentage - localProgressPercentage > 0.1)
                        {
                            localProgress.Update(remoteProgressPercentage);
                            localProgressPercentage = remoteProgressPercentage;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Force a complete blocking update for pce operations using pce internal progress publishing feature
        /// </summary>
        /// <param name="localMonitor">IMonitor progress object</param>
        /// <param name="localProgress">local progress UI element</param>
        internal static void AsyncWaitAndUpdateProgress(IVProgressMonitor localMonitor, ICMProgressIndicator localProgress)
        {
            // With an indicator, the loop polls until the monitor completes and pushes updates in
            // steps larger than 0.1. After the loop it always shows 1.0.
            if (null != localProgress)
            {
                // To track progress percent
                float localProgressPercentage = 0.0f;
                while (null != localMonitor && !localMonitor.IsCompleted)
                {

                    // The loop busy-polls without sleeping between reads of GetFractionDone.
                    float remoteProgressPercentage = localMonitor.GetFractionDone();
                    // Update UI if the difference of 10 percent
                    if (remoteProgressPercentage - localProgressPercentage > 0.1)
                    {
                        localProgress.Update(remoteProgressPercentage);
                        localProgressPercentage = remoteProgressPercentage;
                        // Check asyncHandle till progress reaches 1.0, Reason is, we need to show 100% progress until pce has done cleanup and actual asynchandle has come to complete state
                        if (1.0 == remoteProgressPercentage)
                        {
                         // The fraction can reach 1.0 before IsCompleted is set. Blocking on the
                         // handle here keeps 100% on screen until the engine finishes.
                         localMonitor.AsyncWaitHandle.WaitOne();
                        }
                    }
                } 
                localProgress.Update(1.0f);
            }
            else
            {
                // Without an indicator, the method simply blocks until completion. A null monitor
                // returns immediately in both branches.
                while(null!=localMonitor && !localMonitor.IsCompleted)
                 localMonitor.AsyncWaitHandle.WaitOne();
            }
        }

        #endregion

        #region Bounding box related Methods

        /// <summary>
        /// Gets elevation limits based on max and min of the collection
        /// </summary>
        /// <param name="elevationLimits">List of elevation limits.Each limits in list will have upper and lower limit for specific 2D convex polygon</param>
        /// <param name="isIntersectionOfFilters">isIntersectionOfFilter. If true, then find max of all lower limit and minmum of all upper limit. Otherwise its reverse</param>
        /// <returns>Min and max elevation on the collection of limits</returns>
        internal static CMElevationBounds FindMaxAndMinElevationLimits(List<CMElevationBounds> elevationLimits, bool isIntersectionOfFilters = false)
        {
            // Init variables
            double lowerLimit = double.PositiveInfinity;
            // A null or empty list returns LowerLimit = +∞ and UpperLimit = -∞, an inverted range
            // that contains nothing.
            double upperLimit = Double.NegativeInfinity;

            if (null != elevationLimits)
            {
                // Each pass recomputes the aggregate over the whole list, so the result equals a
                // single Max/Min evaluation. The loop only guards against an empty list. An
                // intersection of disjoint limits can also produce lower greater than upper.
                foreach (var elevation in elevationLimits)
                {

                    // If intersection of filters 
                    if(isIntersectionOfFilters)
                    {
                        // Lower bound-> Max of all lower bounds 
                        lowerLimit = elevationLimits.Max(p => p.LowerLimit);
                        // Higher bound-> Min of all upper bound
                        upperLimit = elevationLimits.Min(p => p.UpperLimit);
                    }
                    else // If union of filters
                    {
                        // Lower bound-> Min of all lower bounds 
                        lowerLimit = elevationLimits.Min(p => p.LowerLimit);
                        // Higher bound-> Max of all upper bound
                        upperLimit = elevationLimits.Max(p => p.UpperLimit);
                    }


                }
            }
            
            return new CMElevationBounds
            {
                UpperLimit = upperLimit,
                LowerLimit = lowerLimit
            };
        }

        // Bounding Box Related Methods 
        /// <summary>
        /// Returns a Bounding Box containing all the boundaries
        /// </summary>
        /// <param name="boundary">2D Boundaries</param>
        internal static CMBoundingBox GetBoundingBoxOfPoints(object boundary)
        {
            // The bounds start inverted so that the first point sets them. An empty list, or an
            // object that is neither list type, returns a box from (+∞,+∞) to (-∞,-∞).
            double minXBound = double.PositiveInfinity;
            double minYBound = double.PositiveInfinity;
            double maxXBound = Double.NegativeInfinity;
            double maxYBound = Double.NegativeInfinity;

            // Only List<CMPoint2D> and List<CMPoint3D> are recognised. Other collections,
            // including arrays of the same points, fall through to the empty box.
            var boundaryAsPoint2D = boundary as List<CMPoint2D>;
            if (null != boundaryAsPoint2D)
            {
                foreach (var point in boundaryAsPoint2D)
                {
                    if (minXBound > point.X)
                        minXBound = point.X;

                    if (maxXBound < point.X)
                        maxXBound = point.X;

                    if (minYBound > point.Y)
                        minYBound = point.Y;

                    if (maxYBound < point.Y)
                        maxYBound = point.Y;
                }
            }
            else
            {
                var boundaryAsPoint3D = boundary as List<CMPoint3D>;
                if (null != boundaryAsPoint3D)
                {
                    foreach (var point in boundaryAsPoint3D)
                    {
                        if (minXBound > point.X)
                            minXBound = point.X;

                        if (maxXBound < point.X)
                            maxXBound = point.X;

                        if (minYBound > point.Y)
                            minYBound = point.Y;

                        if (maxYBound < point.Y)
                            maxYBound = point.Y;
                    }
                }
                
            }
            // The box is flat: both corners have Z = 0, and the Z of any 3D input is ignored.
            return new CMBoundingBox(new CMPoint3D(minXBound, minYBound, 0.0), new CMPoint3D(maxXBound, maxYBound, 0.0));
        }

        /// <summary>
        /// Return union of all bounding boxes
        /// </summary>
        /// <param name="listOfBoundingBoxes">List of CMBounding boxes</param>
        internal static CMBoundingBox CreateUnionBoundingBox(List<CMBoundingBox> listOfBoundingBoxes)
        {
            // An empty list gives the inverted infinite box. Z stays 0 whatever the input boxes
            // hold.
            var maxUnionBoundingBox = new CMPoint3D(double.NegativeInfinity, double.NegativeInfinity, 0);
            var minUnionBoundingBox = new CMPoint3D(double.PositiveInfinity, double.PositiveInfinity, 0);
            foreach (var box in listOfBoundingBoxes)
            {
                if (minUnionBoundingBox.X > box.Min.X) minUnionBoundingBox.X = box.Min.X;
                if (minUnionBoundingBox.Y > box.Min.Y) minUnionBoundingBox.Y = box.Min.Y;
                if (maxUnionBoundingBox.X < box.Max.X) maxUnionBoundingBox.X = box.Max.X;
                if (maxUnionBoundingBox.Y < box.Max.Y) maxUnionBoundingBox.Y = box.Max.Y;
            }
            return new CMBoundingBox(minUnionBoundingBox, maxUnionBoundingBox);
        }

        #endregion

        #region Conversion Functions
        /// <summary>
        /// Convert CMPointOH list to CMPoint2D list
        /// </summary>
        /// <param name="points">Get list of CMPointOH</param>
        /// <returns>list of CMPoint2D</returns>
        internal static List<CMPoint2D> ConvertCMPointOHToCMPoint2D(List<CMPointOH> points)
        {
            return points.Select(p => new CMPoint2D(p)).ToList();
        }

        /// <summary>
        /// Convert CMPoint2D list to CMPointOH list 
        /// </summary>
        /// <param name="points">Get list of CMPoint2D</param>
        /// <returns>list of CMPointOH</returns>
        internal static List<CMPointOH> ConvertCMPoint2DToCMPointOH(List<CMPoint2D> points)
        {
            return points.Select(p => new CMPointOH(p)).ToList();
        }
        #endregion

        #region PCE and Related Framework Component Version Info

        /// <summary>
        /// Gets the versions of the framework plugins (cloud module and its references)
        /// </summary>
        /// <param name="includeDependencies">if true includes all referenced assembiles</param>
        public static List<string> GetVersions(bool includeDependencies)
        {
            var frameworkPluginVersions = new List<string>();

            // cloud module plugin version
            var plugInVersion = string.Format("{0}:{1}",
                Assembly.GetExecutingAssembly().GetName().Name, Assembly.GetExecutingAssembly().GetName().Version);
            frameworkPluginVersions.Add(plugInVersion);
            if (includeDependencies)
            {
                // Referenced Assemblies version needed
                foreach (var referencedAssembly in Assembly.GetExecutingAssembly().GetReferencedAssemblies())
                {
                    // Names are matched exactly and case-sensitively. The engine's version is
                    // reported under the shorter label "Pce".
                    if (String.Compare("LeicaGeosystems.PointCloudEngine", referencedAssembly.Name, StringComparison.InvariantCulture) == 0)
                    {
                        var pceVersion = String.Format("{0}:{1}", "Pce",referencedAssembly.Version);
                        frameworkPluginVersions.Add(pceVersion);
                    }
                    if (String.Compare("log4net", referencedAssembly.Name, StringComparison.InvariantCulture) == 0)
                    {
                        var log4netVersion = String.Format("{0}:{1}", referencedAssembly.Name, referencedAssembly.Version);
                        frameworkPluginVersions.Add(log4netVersion);
                    }
                }

                // Both native libraries are looked up in the application base directory.
                // FileVersionInfo.GetVersionInfo throws FileNotFoundException if either file is
                // absent, so includeDependencies requires them to be deployed.
                var mpfr = FileVersionInfo.GetVersionInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libmpfr-4.dll"));
                var mpfrVersion = String.Format("{0}:{1}", "libmpfr-4.dll", mpfr.FileVersion);
                frameworkPluginVersions.Add(mpfrVersion);

                var gmp = FileVersionInfo.GetVersionInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libgmp-10.dll"));
                var gmpVersion = String.Format("{0}:{1}", "libgmp-10.dll", gmp.FileVersion);
                frameworkPluginVersions.Add(gmpVersion);
            }
            // Format -> FileName:Version (Same as Pcg Format)
            return frameworkPluginVersions;
        }

        /// <summary>
        /// Validate pce installation version
        /// </summary>
        public static bool ValidatePCEInstallation()
        {
            // This returns false when the engine is not among the referenced assemblies, when it
            // loads from outside the GAC, or when the reflection-only load throws. Only the last
            // case is logged.
            var bIsPointCloudEngineValidated = false;
            foreach (var referencedAssembly in Assembly.GetExecutingAssembly().GetReferencedAssemblies())
            {
                if (String.Compare("LeicaGeosystems.PointCloudEngine", referencedAssembly.Name, StringComparison.InvariantCulture) == 0)
                {
                    // Check if pce dll is in GAC
                    try
                    {
                        bIsPointCloudEngineValidated = Assembly.ReflectionOnlyLoad(referencedAssembly.FullName).GlobalAssemblyCache;
                    }
                    catch
                    {
                        log.Warn("This operation requires an installation of pcE v" + referencedAssembly.Version);
                    }
                }
            }
            return bIsPointCloudEngineValidated;
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Creates a field descriptor for ApiEnum with values for specified field name in the range 0-255. 
        /// </summary> 
        /// <param name="fieldName">Name of the field</param> 
        /// <returns>FieldDescriptor object</returns> 
        internal static FieldDescription CreateFieldDescription(string fieldName)
        {
            // ApiEnum values are limited to 0 to 255 so that they fit in one byte. The field is
            // created with the third argument false.
            var typeInfo = TypeInfoFactory.GetTypeInfo(typeof(ApiEnum));
            // Max value for 255 values. Negative values are not allowed
            typeInfo.MaxValue = PointCloudConstants.MaxCategoryFieldValue;
            return new FieldDescription(new Identifier(fieldName), typeInfo, false);
        }

        /// <summary>
        /// Returns color for the given hue on HSV color space
        /// </summary>
        /// <param name="hue">Value To be computed</param>
        /// <returns>Corresponding rgb value from the hsv value</returns>
        internal static CMRgb GetRgbFromHsv(double hue)
        {
            // No saturation as it is specifically used for colormap
            int hueBin = Convert.ToInt32(Math.Floor(hue));
            // hue is expected in [0, 6): the integer part picks one of six segments and the
            // fraction ramps within it. For hue 1.25, bin 1 and fraction 0.25 give t = 191, so the
            // colour is (191, 255, 0).
            double hueFraction = hue - hueBin;
            byte q = 0;
            // Convert.ToByte rounds to the nearest value rather than truncating. A fraction of 0.5
            // gives 128 for both t and v, by banker's rounding of 127.5.
            byte t = Convert.ToByte(255.0 * (1.0 - hueFraction));
            byte v = Convert.ToByte(255.0 * hueFraction);
            switch (hueBin)
            {
                case 0:
                    return new CMRgb { Red = 255, Green = v, Blue = q };
                case 1:
                    return new CMRgb { Red = t, Green = 255, Blue = q };
                case 2:
                    return new CMRgb { Red = q, Green = 255, Blue = v };
                case 3:
                    return new CMRgb { Red = q, Green = t, Blue = 255 };
                case 4:
                    return new CMRgb { Red = v, Green = q, Blue = 255 };
                case 5:
                    return new CMRgb { Red = 255, Green = q, Blue = t };
                // Hues of 6 or more, and negative hues, whose floor is below 0, return the default
                // colour rather than wrapping.
                default:
                    return PointCloudConstants.SDefaultColor;
            }
        }

        /// <summary>
        /// Update relative path of pci in pcg file
        /// </summary>
        /// <param name="pcgFilePath">Path of pcgFile</param>
        internal static void UpdateRelativePathForPciFiles(string pcgFilePath)
        {
            // load pcg file
            XDocument document = XDocument.Load(pcgFilePath);
            // The pcg path is split on the directory separator while stored locations are split on
            // forward slashes, so the two must use those separators respectively for the segments to line
            // up.
            if (document != null)
            {
                // Initialize vars
                var folders = pcgFilePath.Split(Path.DirectorySeparatorChar);

                // for each filepath compute a relative path 
                foreach (var element in document.Elements("pointCloudGroup").Elements("pointClouds").Elements("pointCloud").Elements("location"))
                {
                    // Get paths in sequence
                    var cloudpath = element.Value.Split('/');
                    // The first segment is the drive. A mismatch on any entry stops processing of
                    // all remaining entries, but the file is still saved with the entries
                    // converted so far.
                    if (folders[0] != cloudpath[0])
                    {
                        log.Warn("Relativepath could not be generated as drives are not same");
                        break;
                    }
                    int counter = 0; int start = 0;
                    // start is the index of the first segment that differs. The last pcg segment
                    // is the file name, so for a pcg path C:\a\b\g.pcg and a cloud path
                    // C:/a/c/x.pci, start is 2. If every pcg segment matches, start stays 0.
                    foreach (var folder in folders)
                    {
                        if (folder != cloudpath[counter])
                        {
                            start = counter;
                            break;
                        }
                        counter++;
                    }
                    // We need to go one step ahead of last pcg folder
                    var count = folders.Length - start - 1;
                    var output = new StringBuilder();
                    for (int i = 0; i < count; i++)
                    {
                        output.Append("..").Append(System.IO.Path.DirectorySeparatorChar);
                    }
                    for (int i = start; i < cloudpath.Length; i++)
                    {
                        output.Append(cloudpath[i]).Append(System.IO.Path.DirectorySeparatorChar);
                    }
                    var resultFilePath = output.ToString();
                    // Every segment is appended with a trailing separator, so the last one is
                    // removed before it is stored. Entries whose result does not end in a
                    // separator are left unchanged.
                    if (resultFilePath.EndsWith(System.IO.Path.DirectorySeparatorChar))
                    {
                        element.Value = resultFilePath.Substring(0, resultFilePath.Length - 1);
                    }
                }
                // Save the xml file
                document.Save(pcgFilePath);
            }
        }

        /// <summary>
        /// Gets Exclusion bounds filter from cross section filter points
        /// </summary>
        /// <param name="bounds3D">3D boundaries for each exclusion bound</param>
        /// <param name="creationPoint">Cross section filter points</param>
        /// <returns>Boolean intersection filter from elevation bounds and boundary</returns>
        internal static IFilterBuilder GetExclusionBoundsFilter(List<List<List<CMPoint3D>>> bounds3D, CMCrossSecCreationPoint creationPoint)
        {
            // get filter object
            PointCloudFilter pointCloudFilter = PointCloudFilter.Instance;
            FilterBooleanIntersection boundaryFilter = new FilterBooleanIntersection();
            // bounds3D and creationPoint.ExclusionBounds are indexed together, so ExclusionBounds
            // must have at least as many entries as bounds3D.
            for (int exclusionIndex=0;exclusionIndex< bounds3D.Count;exclusionIndex++)
            {
                IFilterBuilder filter = null;
                FilterBooleanUnion boundaryFilterUnion = new FilterBooleanUnion();
                var exceededBoundaryFromCurrentStation = bounds3D[exclusionIndex];
                var totalNoOfBoundaryList = exceededBoundaryFromCurrentStation.Count;

                for (int j = 0; j < totalNoOfBoundaryList; j++)
                {
                    // list of planes
                    var listOfBoundingPlaneForExceededSection = new List<CMPlane>();
                    var list = exceededBoundaryFromCurrentStation[j];

                    var noOfPointsInList = list.Count;

                    if (noOfPointsInList > 2)
                    {
                        for (int i = 0; i < noOfPointsInList; i++)
                        {
                            CMPoint3D previousPoint = list[i];
                            CMPoint3D currentPoint = list[(i + 1) % noOfPointsInList];
                            double crossSectionDirection = creationPoint.PointXYZD.Direction;
                            crossSectionDirection += -Math.PI * 0.5;
                            // The third point is the edge's midpoint moved 1 unit horizontally,
                            // perpendicular to the cross-section direction. This gives a plane
                            // that contains the edge and extends out of the section.
                            CMPoint3D pointOutside = new CMPoint3D
                            {
                                X = (previousPoint.X + currentPoint.X) / 2.0 + 1 * Math.Sin(crossSectionDirection),
                                Y = (previousPoint.Y + currentPoint.Y) / 2.0 - 1 * Math.Cos(crossSectionDirection),
                                Z = (previousPoint.Z + currentPoint.Z) / 2.0
                            };

                            // Normal must be towards outside the boundary . 
                            CMPlane plane = ObliquePlane(previousPoint, currentPoint, pointOutside, true, 0.0);

                            // The vertex two steps ahead stands in for the polygon's interior. If
                            // the normal points away from it, the whole plane equation is negated,
                            // so each normal ends up facing that vertex. This assumes a convex
                            // boundary with at least three distinct points.
                            var extraSidepoint = list[(i + 2) % noOfPointsInList];
                            extraSidepoint = extraSidepoint - previousPoint;
                            //Check whether normal is in the obtuse angle towards extrapoint. If it is not change the normal direction from down to upSince gradient should be -tive for down normal.
                            if ((plane.Normal.X * extraSidepoint.X + plane.Normal.Y * extraSidepoint.Y + plane.Normal.Z * extraSidepoint.Z) < 0.0)
                            {
                                plane.Normal = plane.Normal * -1; // switch sign
                                plane.Offset = plane.Offset * -1;
                            }

                            listOfBoundingPlaneForExceededSection.Add(plane);
                        }
                        // create filter from boundaries
                        boundaryFilterUnion.Add(CreateFilterHalfSpaces(listOfBoundingPlaneForExceededSection));
                    }
                    else
                    {
                        // Boundaries with two or fewer points are skipped, so an exclusion bound
                        // with only such boundaries contributes an empty union.
                        log.Warn("Boundary is invalid");
                    }
                }
                // For inside exclusion bounds, we need to negate the filters
                if (creationPoint.ExclusionBounds[exclusionIndex].Method == CMExclusionBounds.ExclusionMethod.Inside)
                {
                    filter = new FilterBooleanNegation(boundaryFilterUnion);
                }
                // For outside exclusion bounds,
                else
                {
                    filter = boundaryFilterUnion;
                }
                // Create boolean intersection of the boundary filters
                boundaryFilter.Add(filter);

            }
            return boundaryFilter;
        }

        /// <summary>
        /// Gets Gpc references from Pcg
        /// </summary>
        /// <param name="pcgFilePath">Path of pcg file</param>
        /// <returns>List of gpc files references in Pcg</returns>
        public static List<string> GetGpcReferencesFilepaths(string pcgFilePath)
        {
            var gpcFilesList = new List<string>();
            // A null or empty path returns an empty list without touching the file system.
            if (!String.IsNullOrEmpty(pcgFilePath))
            {
                try
                {
                    var document = XDocument.Load(pcgFilePath);
                    var elements =
                        document.Elements("pointCloudGroup").Elements("pointClouds").Elements("pointCloud").Elements("location");
                    // The location values are returned exactly as stored, relative or absolute,
                    // without resolving them against the pcg folder.
                    gpcFilesList.AddRange(elements.Select(element => element.Value));
                    
                }
                catch (XmlException exception)
                {
                    log.Fatal(exception.ToString());
                    // The original XmlException is logged and replaced by a new one that carries
                    // only a fixed message. File-system errors from Load are not caught here.
                    throw new XmlException("Pcg FileFormat is wrong");
                }
            }
        return gpcFilesList;
        }

        #endregion
    }
}
