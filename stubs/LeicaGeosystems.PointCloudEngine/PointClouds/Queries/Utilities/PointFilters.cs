// Stand-in for the point cloud engine (not available here): spatial filters and the query constraint, written from their callers.
using System;
using System.Collections.Generic;
using System.Linq;
using LeicaGeosystems.ApiFramework.Properties.Queries.Utilities;
using LeicaGeosystems.ApiFramework.Tuples;
using LeicaGeosystems.PointCloudEngine.PointClouds.Data;

namespace LeicaGeosystems.PointCloudEngine.PointClouds.Queries.Utilities
{
    /// <summary>Keeps a point p when n·p + offset >= 0 for every plane; compares by value.</summary>
    public class FilterHalfspaces : IFilterBuilder
    {
        private readonly List<NVPlane> _planes = new List<NVPlane>();

        public void Add(NVPlane plane) { _planes.Add(plane); }

        public Func<long, bool> Compile(PointTable table)
        {
            var planes = _planes.Select(p => new[] { p.Normal.X, p.Normal.Y, p.Normal.Z, p.Offset }).ToArray();
            var location = table.LocationOffset;
            return row =>
            {
                var offset = (int)(row * table.RecordSize) + location;
                double x = BitConverter.ToDouble(table.Data, offset), y = BitConverter.ToDouble(table.Data, offset + 8), z = BitConverter.ToDouble(table.Data, offset + 16);
                return planes.All(p => p[0] * x + p[1] * y + p[2] * z + p[3] >= 0);
            };
        }

        public override bool Equals(object obj)
        {
            var other = obj as FilterHalfspaces;
            return other != null && other._planes.SequenceEqual(_planes);
        }

        public override int GetHashCode() { return _planes.Count; }
    }

    /// <summary>Keeps the points inside a truncated cone (origin, unit axis, height, radius growing from the origin to the end).</summary>
    public class FilterCone : IFilterBuilder
    {
        private readonly NVCone _cone;

        public FilterCone(NVCone cone) { _cone = cone; }

        public Func<long, bool> Compile(PointTable table)
        {
            var c = _cone;
            var length = Math.Sqrt(c.Axis.X * c.Axis.X + c.Axis.Y * c.Axis.Y + c.Axis.Z * c.Axis.Z);
            double ax = c.Axis.X / length, ay = c.Axis.Y / length, az = c.Axis.Z / length;
            var location = table.LocationOffset;
            return row =>
            {
                var offset = (int)(row * table.RecordSize) + location;
                double x = BitConverter.ToDouble(table.Data, offset) - c.Origin.X, y = BitConverter.ToDouble(table.Data, offset + 8) - c.Origin.Y, z = BitConverter.ToDouble(table.Data, offset + 16) - c.Origin.Z;
                var t = x * ax + y * ay + z * az;
                if (t < 0 || t > c.Height)
                {
                    return false;
                }
                var radius = c.RadiusOrigin + (c.Height > 0 ? (c.RadiusEnd - c.RadiusOrigin) * t / c.Height : 0);
                return x * x + y * y + z * z - t * t <= radius * radius;
            };
        }
    }

    /// <summary>What a query reads: records kept by all its filters, from the cache only when IsCacheLimited, at most PointLimit (0: no limit).</summary>
    public class PointCloudQueryConstraint : IFilterBuilder
    {
        private readonly List<IFilterBuilder> _filters = new List<IFilterBuilder>();

        public bool IsCacheLimited { get; set; }
        public long PointLimit { get; set; }

        public void AddFilter(IFilterBuilder filter) { _filters.Add(filter); }

        public Func<long, bool> Compile(PointTable table)
        {
            var all = _filters.Select(f => f.Compile(table)).ToArray();
            return row => all.All(f => f(row));
        }
    }
}
