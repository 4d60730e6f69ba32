// Stand-in for the CGAL wrapper (not available here): 2-D Delaunay triangulation over XY through
// NetTopologySuite, and the point set processing calls, in small own code. Stateless and thread-safe.
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;
using NetTopologySuite.Triangulate;

namespace PICGAL
{
    public class PIPoint3d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public class PITin
    {
        public PIPoint3d p1 { get; set; }
        public PIPoint3d p2 { get; set; }
        public PIPoint3d p3 { get; set; }
    }

    public static class PITriangulation
    {
        /// <summary>Delaunay triangles over XY (Z kept); triangles with an edge longer than maxEdgeLength are dropped.</summary>
        public static List<PITin> CGAL_Triangulate(List<PIPoint3d> points, double maxEdgeLength)
        {
            var byXY = new Dictionary<(double, double), PIPoint3d>();
            foreach (PIPoint3d p in points) byXY.TryAdd((p.X, p.Y), p);
            var result = new List<PITin>();
            if (byXY.Count < 3) return result;
            var builder = new DelaunayTriangulationBuilder();
            builder.SetSites(byXY.Values.Select(p => new Coordinate(p.X, p.Y)).ToList());
            Geometry triangles = builder.GetTriangles(new GeometryFactory());
            for (int i = 0; i < triangles.NumGeometries; i++)
            {
                Coordinate[] c = triangles.GetGeometryN(i).Coordinates;
                PIPoint3d a = byXY[(c[0].X, c[0].Y)], b = byXY[(c[1].X, c[1].Y)], d = byXY[(c[2].X, c[2].Y)];
                if (Dist(a, b) > maxEdgeLength || Dist(b, d) > maxEdgeLength || Dist(d, a) > maxEdgeLength) continue;
                result.Add(new PITin { p1 = Copy(a), p2 = Copy(b), p3 = Copy(d) });
            }
            return result;
        }

        /// <summary>Keeps one input point, unchanged, per occupied cubic cell of the given size.</summary>
        public static List<PIPoint3d> grid_simplify_point_set(List<PIPoint3d> points, double cellSize)
        {
            var seen = new HashSet<(long, long, long)>();
            return points.Where(p => seen.Add(((long)Math.Floor(p.X / cellSize), (long)Math.Floor(p.Y / cellSize),
                (long)Math.Floor(p.Z / cellSize)))).Select(Copy).ToList();
        }

        /// <summary>Mean over the points of the mean distance to their k nearest neighbours.</summary>
        public static double averageSpacing(List<PIPoint3d> points, uint k)
        {
            return points.Average(p => Nearest(points, p, k).Average(q => Dist(p, q)));
        }

        /// <summary>Moves each point to the mean of itself and its k nearest neighbours.</summary>
        public static List<PIPoint3d> smoothPointSet(List<PIPoint3d> points, uint k)
        {
            return points.Select(p =>
            {
                List<PIPoint3d> n = Nearest(points, p, k).Append(p).ToList();
                return new PIPoint3d { X = n.Average(q => q.X), Y = n.Average(q => q.Y), Z = n.Average(q => q.Z) };
            }).ToList();
        }

        /// <summary>Drops the given percentage of points with the largest mean k-nearest-neighbour distance.</summary>
        public static List<PIPoint3d> outlierRemoval(List<PIPoint3d> points, uint k, double percentage)
        {
            int keep = points.Count - (int)(points.Count * percentage / 100.0);
            return points.Select((p, i) => (p, i, d: Nearest(points, p, k).Average(q => Dist(p, q))))
                .OrderBy(t => t.d).Take(keep).OrderBy(t => t.i).Select(t => Copy(t.p)).ToList();
        }

        /// <summary>Drops the given percentage of points at random.</summary>
        public static List<PIPoint3d> random_simplify_point_set(List<PIPoint3d> points, double percentage)
        {
            int keep = points.Count - (int)(points.Count * percentage / 100.0);
            return points.Select((p, i) => (p, i, r: Random.Shared.Next()))
                .OrderBy(t => t.r).Take(keep).OrderBy(t => t.i).Select(t => Copy(t.p)).ToList();
        }

        static List<PIPoint3d> Nearest(List<PIPoint3d> points, PIPoint3d p, uint k)
        {
            return points.Where(q => !ReferenceEquals(q, p)).OrderBy(q => Dist(p, q)).Take((int)k).ToList();
        }

        static double Dist(PIPoint3d a, PIPoint3d b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        static PIPoint3d Copy(PIPoint3d p) => new PIPoint3d { X = p.X, Y = p.Y, Z = p.Z };
    }
}
