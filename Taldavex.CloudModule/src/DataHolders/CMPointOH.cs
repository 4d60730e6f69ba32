/*
 * Provides a mutable cross-section point given by side offset and height, with component-wise
 * arithmetic, exact equality and Euclidean distance. It converts to and from CMPoint2D, with
 * SideOffset as X and Height as Y.
 */
using System;

namespace Taldavex.CloudModule.DataHolders
{
    public struct CMPointOH
    {
        public CMPointOH(double sideOffset, double height)
        {
            _sideOffset = sideOffset;
            _height = height;
        }

        /// <summary>
        /// Inverse of the CMPoint2D constructor that takes a CMPointOH, so converting there and
        /// back returns the same numbers.
        /// </summary>
        public CMPointOH(CMPoint2D point)
        {
            _sideOffset = point.X;
            _height = point.Y;
        }

        private double _sideOffset;

        public double SideOffset
        {
            get { return _sideOffset; }
            set { _sideOffset = value; }
        }

        private double _height;

        public double Height
        {
            get { return _height; }
            set { _height = value; }
        }

        /// <summary>
        /// Operators return new points and leave operands unchanged: (1,2)+(3,4) is (4,6), and
        /// (4,6)*0.5 is (2,3). Division by 0 follows double rules and yields infinity or NaN.
        /// </summary>
        public static CMPointOH operator +(CMPointOH firstPoint, CMPointOH secondPoint)
        {
            return new CMPointOH(firstPoint.SideOffset + secondPoint.SideOffset, firstPoint.Height + secondPoint.Height);
        }

        public static CMPointOH operator -(CMPointOH firstPoint, CMPointOH secondPoint)
        {
            return new CMPointOH(firstPoint.SideOffset - secondPoint.SideOffset, firstPoint.Height - secondPoint.Height);
        }

        public static CMPointOH operator /(CMPointOH point, double constant)
        {
            return new CMPointOH(point.SideOffset / constant, point.Height / constant);
        }

        public static CMPointOH operator *(CMPointOH point, double constant)
        {
            return new CMPointOH(point.SideOffset * constant, point.Height * constant);
        }

        public static bool operator ==(CMPointOH firstPoint, CMPointOH secondPoint)
        {
            return firstPoint.Equals(secondPoint);
        }

        public static bool operator !=(CMPointOH firstPoint, CMPointOH secondPoint)
        {
            return !firstPoint.Equals(secondPoint);
        }

        /// <summary>
        /// Distance in the offset-height plane: (0,0) to (3,4) gives 5.
        /// </summary>
        public static double Distance(CMPointOH firstPoint, CMPointOH secondPoint)
        {
            double x = firstPoint.SideOffset - secondPoint.SideOffset;
            double y = firstPoint.Height - secondPoint.Height;
            return Math.Sqrt(x * x + y * y);
        }

        /// <summary>
        /// Equal only for another boxed CMPointOH with exactly the same offset and height. No
        /// tolerance is applied, and a NaN component never matches.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (obj.GetType() != GetType())
                return false;

            CMPointOH point = (CMPointOH)obj;
            return (point.SideOffset == SideOffset) && (point.Height == Height);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
