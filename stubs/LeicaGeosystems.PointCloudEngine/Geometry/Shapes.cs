// Stand-in for the point cloud engine (not available here): planes, boxes and cones of its geometry, written from their callers.
using LeicaGeosystems.LinearAlgebra;

namespace LeicaGeosystems.Geometry
{
    /// <summary>Plane n·p + Offset = 0; Origin and MajorAxis give it a 2-D frame (an image plane).</summary>
    public class Plane
    {
        public Plane(Vector3D normal, Point3D origin, Vector3D majorAxis)
        {
            Normal = normal;
            Origin = origin;
            MajorAxis = majorAxis;
            Offset = -(normal.X * origin.X + normal.Y * origin.Y + normal.Z * origin.Z);
        }

        public Vector3D Normal { get; private set; }
        public double Offset { get; private set; }
        public Point3D Origin { get; private set; }
        public Vector3D MajorAxis { get; private set; }
    }

    public class Box3D
    {
        public Box3D(Point3D min, Point3D max) { Min = min; Max = max; }
        public Point3D Min { get; private set; }
        public Point3D Max { get; private set; }

        internal Point3D[] Corners()
        {
            var c = new Point3D[8];
            for (var i = 0; i < 8; i++)
            {
                c[i] = new Point3D((i & 1) == 0 ? Min.X : Max.X, (i & 2) == 0 ? Min.Y : Max.Y, (i & 4) == 0 ? Min.Z : Max.Z);
            }
            return c;
        }
    }

    /// <summary>Truncated cone from Origin along the unit Axis for Height, radius growing from RadiusOrigin to RadiusEnd.</summary>
    public class Cone
    {
        public Point3D Origin { get; set; }
        public Vector3D Axis { get; set; }
        public double Height { get; set; }
        public double RadiusOrigin { get; set; }
        public double RadiusEnd { get; set; }
    }
}
