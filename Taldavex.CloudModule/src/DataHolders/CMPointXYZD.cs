/*
 * Holds a 3D position with a direction value, each stored as given and settable. A default value
 * is all zeros, and no component is normalised or converted.
 */
namespace Taldavex.CloudModule.DataHolders
{
    public struct CMPointXYZD
    {
        /// <summary>
        /// Arguments are stored in the order x, y, z, dir with no checks.
        /// </summary>
        public CMPointXYZD(double x, double y, double z, double dir)
        {
            _x = x;
            _y = y;
            _z = z;
            _direction = dir;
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

        private double _direction;

        public double Direction
        {
            get { return _direction; }
            set { _direction = value; }
        }
    }
}
