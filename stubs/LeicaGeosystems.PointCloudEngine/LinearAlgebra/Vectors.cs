// Stand-in for the point cloud engine (not available here): points and vectors of its linear algebra, written from their callers.
using System;

namespace LeicaGeosystems.LinearAlgebra
{
    public struct Point2D
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Vector2D
    {
        public Vector2D(double x, double y) : this() { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Point3D : ICloneable
    {
        public Point3D(double x, double y, double z) : this() { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public object Clone() { return this; }
        public static Vector3D operator -(Point3D a, Point3D b) { return new Vector3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Point3D operator +(Point3D a, Vector3D b) { return new Point3D(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Point3D operator -(Point3D a, Vector3D b) { return new Point3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
    }

    public struct Vector3D : ICloneable
    {
        public Vector3D(double x, double y, double z) : this() { X = x; Y = y; Z = z; }
        public static Vector3D XAxis { get { return new Vector3D(1, 0, 0); } }
        public static Vector3D YAxis { get { return new Vector3D(0, 1, 0); } }
        public static Vector3D ZAxis { get { return new Vector3D(0, 0, 1); } }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double LengthSquared { get { return Dot(this); } }
        public double Length { get { return Math.Sqrt(LengthSquared); } }
        public object Clone() { return this; }
        public double Dot(Vector3D v) { return X * v.X + Y * v.Y + Z * v.Z; }
        public Vector3D Cross(Vector3D v) { return new Vector3D(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X); }
        public Vector3D Normalized() { return this * (1.0 / Length); }
        public static Vector3D operator *(Vector3D v, double s) { return new Vector3D(v.X * s, v.Y * s, v.Z * s); }
        public static Vector3D operator +(Vector3D a, Vector3D b) { return new Vector3D(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3D operator -(Vector3D a) { return a * -1; }
    }
}
