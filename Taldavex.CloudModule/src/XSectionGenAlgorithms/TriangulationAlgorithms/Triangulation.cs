/*
 * Cuts a cross-section through a cloud of 3D points at a given 2D position and heading, returning
 * one or more 2D polylines. A vertical plane through the position is built, the points are
 * triangulated with CGAL, and every triangle edge whose ends lie on opposite sides of the plane
 * contributes its crossing point. Duplicate crossings are removed and the rest are ordered into a
 * line by Cluster3D, then split wherever two consecutive points are at least maxDistance apart.
 * Each piece is projected onto the section's 2D plane. With three or fewer input points no
 * triangulation is done and the points are projected as given.
 */
using System.Collections.Generic;
using System.Linq;
using Taldavex.CloudModule.DataHolders;
using PICGAL;
using Taldavex.CloudModule.Utilities;
using System;

namespace Taldavex.CloudModule.XSectionGenAlgorithms.TriangulationAlgorithms
{
    public static class Triangulation
    {
        /// <summary>
        /// Computes 2d cross sections by intersecting the triangles of the tin & the xsecting plane
		/// Triangulation is done under CGAL
        /// </summary>
        /// <param name="crossSectionPoints">collection of 3D points to be triangulated (destinations within X-Section radius)</param>
        /// <param name="position">2d position of the X-section</param>
        /// <param name="maxEdgeLength">Max distance between two neighbouring points in the triangulation algorithm</param>
        /// <param name="radius">Max radius for the triangulation algorithm</param>
        /// <param name="maxDistance">max distance between two points to consider in the xsection</param>
        /// <returns>Collection of 2d points which comprise the cross-section</returns>
        public static List<List<CMPointOH>> Triangulate(List<CMPoint3D> crossSectionPoints, CMPointXYZD position, double maxEdgeLength, double radius, double maxDistance)
        {
            // Stays empty for null or empty input, and when the triangulation yields no triangles.
            List<List<CMPointOH>> output = new List<List<CMPointOH>>();
            if (crossSectionPoints != null && crossSectionPoints.Count != 0)
            {
                //make the xsection by intersecting triangles in the tin to YZ-plane
                double normalDirection = position.Direction - (Math.PI / 2);//in YZ-plane
				
				//dummy points for spin axis of normal
				double newx = position.X + 1 * Math.Cos(normalDirection);
                // The two helper points lie one unit either side of the position along the heading
                // rotated by a quarter turn, so p below is a horizontal vector of length 2 along
                // that rotated heading.
                double newy = position.Y + 1 * Math.Sin(normalDirection);
				
                double newx1 = position.X - 1 * Math.Cos(normalDirection);
                double newy1 = position.Y - 1 * Math.Sin(normalDirection);
				
                CMPoint3D p = new CMPoint3D(newx - newx1, newy - newy1, 0);
                CMPoint3D up = new CMPoint3D(0, 0, 1);
                // The plane normal is taken from p and the vertical, so the section plane stands
                // vertically through the position.
                CMPoint3D spinAxis = CloudModuleUtility.Cross(p, up);//normal of plane YZ

                // With a horizontal normal, the offset makes the plane pass through (position.X,
                // position.Y) at any height, because a point's side value then reduces to
                // Normal·(x, y) + Offset.
                CMPlane yzPlane = new CMPlane()
                {
                    Normal = new CMPoint3D(spinAxis.X, spinAxis.Y, spinAxis.Z),
                    Offset = -(position.X * spinAxis.X + position.Y * spinAxis.Y)
                };

                int vertexCount = crossSectionPoints.Count;
                List<PIPoint3d> vertices = new List<PIPoint3d>(vertexCount);
                for (int i = 0; i < vertexCount; i++)
                {
                    CMPoint3D point = crossSectionPoints[i];
                    vertices.Add(new PIPoint3d() { X = point.X, Y = point.Y, Z = point.Z });
                }

                // Exactly three points also skip triangulation and fall through to the direct
                // projection below.
                if (vertexCount > 3)
                {
                    List<PITin> triangles = PITriangulation.CGAL_Triangulate(vertices, maxEdgeLength);
                    int trianglesCount = triangles.Count;
                    if (trianglesCount == 0)
                    {
                        return output;
                    }
                    List<CMPoint3D> intersections = new List<CMPoint3D>();
                    for (int i = 0; i < trianglesCount; i++)
                    {
                        double d = 0;
                        double side1 = 0;
                        double side2 = 0;
                        double side3 = 0;

                        PITin t = triangles[i];
                        PIPoint3d p1p = t.p1;
                        PIPoint3d p2p = t.p2;
                        PIPoint3d p3p = t.p3;

                        CMPoint3D vertex1 = new CMPoint3D(p1p.X, p1p.Y, p1p.Z);
                        CMPoint3D vertex2 = new CMPoint3D(p2p.X, p2p.Y, p2p.Z);
                        CMPoint3D vertex3 = new CMPoint3D(p3p.X, p3p.Y, p3p.Z);

                        // Each side value is the plane equation evaluated at a vertex; its sign
                        // tells which side of the plane the vertex lies on.
                        side1 = (yzPlane.Normal.X * vertex1.X) + (yzPlane.Normal.Y * vertex1.Y) + (yzPlane.Normal.Z * vertex1.Z) + yzPlane.Offset;
                        side2 = (yzPlane.Normal.X * vertex2.X) + (yzPlane.Normal.Y * vertex2.Y) + (yzPlane.Normal.Z * vertex2.Z) + yzPlane.Offset;
                        side3 = (yzPlane.Normal.X * vertex3.X) + (yzPlane.Normal.Y * vertex3.Y) + (yzPlane.Normal.Z * vertex3.Z) + yzPlane.Offset;

                        // A negative product means the edge strictly crosses the plane; a vertex
                        // lying exactly on the plane gives 0 and adds no point for that edge.
                        if ((side1 * side2) < 0)
                        {
                            // d is the edge parameter of the crossing, between 0 and 1. For side1
                            // = -2 and side2 = 6 the denominator is side2 - side1 = 8, so d =
                            // 0.25, a quarter of the way from vertex1 to vertex2.
                            d = -side1 / ((yzPlane.Normal.X * (vertex2.X - vertex1.X)) + (yzPlane.Normal.Y * (vertex2.Y - vertex1.Y)) + (yzPlane.Normal.Z * (vertex2.Z - vertex1.Z)));
                            // Rounding to 5 decimals lets the same crossing, computed from two
                            // triangles that share the edge, come out identical.
                            intersections.Add(CMPoint3D.Round(((vertex2 - vertex1) * d) + vertex1, 5));
                        }
                        if ((side2 * side3) < 0)
                        {
                            d = -side2 / ((yzPlane.Normal.X * (vertex3.X - vertex2.X)) + (yzPlane.Normal.Y * (vertex3.Y - vertex2.Y)) + (yzPlane.Normal.Z * (vertex3.Z - vertex2.Z)));
                            intersections.Add(CMPoint3D.Round(((vertex3 - vertex2) * d) + vertex2, 5));
                        }
                        if ((side3 * side1) < 0)
                        {
                            d = -side3 / ((yzPlane.Normal.X * (vertex1.X - vertex3.X)) + (yzPlane.Normal.Y * (vertex1.Y - vertex3.Y)) + (yzPlane.Normal.Z * (vertex1.Z - vertex3.Z)));
                            intersections.Add(CMPoint3D.Round(((vertex1 - vertex3) * d) + vertex3, 5));
                        }
                    }

                    if (intersections.Count != 0)
                    {
                        List<CMPoint3D> unRepeatedPoints = intersections.Distinct().ToList();//remove repeating points

                        List<CMPoint3D> polyLine3D;
                        Cluster3D cluster3D = new Cluster3D();
                        // ComputePolyLine throws for a zero radius. For more than two points it
                        // reorders and then clears unRepeatedPoints and returns a new list, so
                        // unRepeatedPoints must not be read afterwards.
                        polyLine3D = cluster3D.ComputePolyLine(unRepeatedPoints, radius);

                        //if the [marked/ignored] distance is greater than zero, then recompute the xsection by ignoring the distance between two points
                        if (maxDistance > 0)
                        {
                            if (polyLine3D != null && polyLine3D.Count != 0)
                            {
                                var tempPoly3D = new List<CMPoint3D>();
                                // Each gap of maxDistance or more ends the current piece after its
                                // first point. For gaps 1, 5, 1 and maxDistance 3, the pieces are
                                // [p0, p1] and [p2, p3].
                                for (var i = 0; i < polyLine3D.Count - 1; i++)
                                {
                                    if (CMPoint3D.Distance(polyLine3D[i], polyLine3D[i + 1]) < maxDistance)
                                    {
                                        tempPoly3D.Add(polyLine3D[i]);
                                    }
                                    else
                                    {
                                        tempPoly3D.Add(polyLine3D[i]);
                                        output.Add(CloudModuleUtility.ProjectXSecPointsOn2DPlane(tempPoly3D, position));
                                        tempPoly3D = new List<CMPoint3D>();
                                    }
                                }
                                // The last point always joins the final piece, which may hold only
                                // that point.
                                tempPoly3D.Add(polyLine3D[polyLine3D.Count - 1]);
                                output.Add(CloudModuleUtility.ProjectXSecPointsOn2DPlane(tempPoly3D, position));
                            }
                        }
                        else
                        {
                            output.Add(CloudModuleUtility.ProjectXSecPointsOn2DPlane(polyLine3D, position));
                        }
                    }
                }
                //if too few points, then just return them
                else
                {
                    output.Add(CloudModuleUtility.ProjectXSecPointsOn2DPlane(crossSectionPoints, position));
                }
            }
            return output;
        }
    }
}
