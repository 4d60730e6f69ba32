/*
 * Provides a mutable 3D point with component-wise arithmetic, exact equality, plain and squared
 * Euclidean distance, and per-component rounding. Its ordering looks only at X.
 */
using System;

namespace Taldavex.CloudModule.DataHolders
{
    public struct CMPoint3D : IComparable<CMPoint3D>
    {
        public CMPoint3D(double x, double y, double z)
        {
            _x = x;
            _y = y;
            _z = z;
        }
        private double _x;
        public double X
        {
            get { return _x; }
            set { _x = value; }
        }
        private double _y;
        public double Y
        {
            get { return _y; }
            set { _y = value; }
        }
        private double _z;
        public double Z
        {
            get { return _z; }
            set { _z = value; }
        }
        /// <summary>
        /// Operators return new points and leave operands unchanged: (1,2,3)*2 is (2,4,6). Division
        /// by 0 yields infinity or NaN under double rules.
        /// </summary>
        public static CMPoint3D operator +(CMPoint3D firstPoint, CMPoint3D secondPoint)
        {
            return new CMPoint3D(firstPoint.X + secondPoint.X, firstPoint.Y + secondPoint.Y, firstPoint.Z + secondPoint.Z);
        }
        public static CMPoint3D operator -(CMPoint3D firstPoint, CMPoint3D secondPoint)
        {
            return new CMPoint3D(firstPoint.X - secondPoint.X, firstPoint.Y - secondPoint.Y, firstPoint.Z - secondPoint.Z);
        }
        public static CMPoint3D operator /(CMPoint3D point, double constant)
        {
            return new CMPoint3D(point.X / constant, point.Y / constant, point.Z / constant);
        }
        public static CMPoint3D operator *(CMPoint3D point, double constant)
        {
            return new CMPoint3D(point.X * constant, point.Y * constant, point.Z * constant);
        }
        public static bool operator ==(CMPoint3D firstPoint, CMPoint3D secondPoint)
        {
            return firstPoint.Equals(secondPoint);
        }
        public static bool operator !=(CMPoint3D firstPoint, CMPoint3D secondPoint)
        {
            return !firstPoint.Equals(secondPoint);
        }
        /// <summary>
        /// Euclidean distance: (0,0,0) to (1,2,2) gives sqrt(1+4+4) = 3.
        /// </summary>
        public static double Distance(CMPoint3D firstPoint, CMPoint3D secondPoint)
        {
            double x = firstPoint.X - secondPoint.X;
            double y = firstPoint.Y - secondPoint.Y;
            double z = firstPoint.Z - secondPoint.Z;
            return Math.Sqrt(x * x + y * y + z * z);
        }
        /// <summary>
        /// Same sum as Distance without the square root, so (0,0,0) to (1,2,2) gives 9. It ranks
        /// points by distance in the same order as Distance.
        /// </summary>
        public static double SquaredDistance(CMPoint3D firstPoint, CMPoint3D secondPoint)
        {
            double x = firstPoint.X - secondPoint.X;
            double y = firstPoint.Y - secondPoint.Y;
            double z = firstPoint.Z - secondPoint.Z;
            return x * x + y * y + z * z;
        }
        /// <summary>
        /// Rounds each component with Math.Round's default midpoint-to-even rule, so 2.5 at 0
        /// digits becomes 2 and 3.5 becomes 4. Digits outside 0 to 15 make Math.Round throw.
        /// </summary>
        public static CMPoint3D Round(CMPoint3D point, int digits)
        {
            return new CMPoint3D()
            {
                X = Math.Round(point.X, digits),
                Y = Math.Round(point.Y, digits),
                Z = Math.Round(point.Z, digits)
            };
        }
        /// <summary>
        /// Orders by X alone and in descending order: X 5 against X 3 returns -1, so List.Sort puts
        /// 5 first. Y and Z are ignored, so points with equal X compare as 0 even when Equals is
        /// false.
        /// </summary>
        public int CompareTo(CMPoint3D other)
        {
            if (this.X > other.X)
            {
                return -1;
            }
            else if (this.X < other.X)
            {
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// Equal only for another boxed CMPoint3D with exactly the same three doubles; no tolerance
        /// is applied, and NaN never matches.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (null == obj)
                return false;

            if (obj.GetType() != GetType())
                return false;

            CMPoint3D point = (CMPoint3D)obj;
            return (point.X == X) && (point.Y == Y) && (point.Z == Z);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
