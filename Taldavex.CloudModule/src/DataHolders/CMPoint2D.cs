/*
 * Provides a mutable 2D point with component-wise arithmetic, exact equality and Euclidean
 * distance. It converts from CMPointOH by taking SideOffset as X and Height as Y.
 */
using System;

namespace Taldavex.CloudModule.DataHolders
{
    public struct CMPoint2D
    {
        public CMPoint2D(double x, double y)
        {
            _x = x;
            _y = y;
        }

        public CMPoint2D(CMPointOH point)
        {
            _x = point.SideOffset;
            _y = point.Height;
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

        /// <summary>
        /// Operators build new points and never change their operands: (1,2)+(3,4) is (4,6).
        /// Dividing by 0 gives infinity or NaN, as with any double, rather than an exception.
        /// </summary>
        public static CMPoint2D operator +(CMPoint2D firstPoint, CMPoint2D secondPoint)
        {
            return new CMPoint2D(firstPoint.X + secondPoint.X, firstPoint.Y + secondPoint.Y);
        }

        public static CMPoint2D operator -(CMPoint2D firstPoint, CMPoint2D secondPoint)
        {
            return new CMPoint2D(firstPoint.X - secondPoint.X, firstPoint.Y - secondPoint.Y);
        }

        public static CMPoint2D operator /(CMPoint2D point, double constant)
        {
            return new CMPoint2D(point.X / constant, point.Y / constant);
        }

        public static CMPoint2D operator *(CMPoint2D point, double constant)
        {
            return new CMPoint2D(point.X * constant, point.Y * constant);
        }

        public static bool operator ==(CMPoint2D firstPoint, CMPoint2D secondPoint)
        {
            return firstPoint.Equals(secondPoint);
        }

        public static bool operator !=(CMPoint2D firstPoint, CMPoint2D secondPoint)
        {
            return !firstPoint.Equals(secondPoint);
        }

        /// <summary>
        /// Straight-line distance: (0,0) to (3,4) gives sqrt(9+16) = 5.
        /// </summary>
        public static double Distance(CMPoint2D firstPoint, CMPoint2D secondPoint)
        {
            double x = firstPoint.X - secondPoint.X;
            double y = firstPoint.Y - secondPoint.Y;
            return Math.Sqrt(x * x + y * y);
        }

        /// <summary>
        /// Needs the same runtime type and exactly equal doubles, with no tolerance, so 0.1+0.2 and
        /// 0.3 differ. A NaN component never matches, and a boxed CMPointOH with the same numbers
        /// is not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (obj.GetType() != GetType())
                return false;

            CMPoint2D point = (CMPoint2D)obj;
            return (point.X == X) && (point.Y == Y);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
