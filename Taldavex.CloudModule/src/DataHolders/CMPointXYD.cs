/*
 * Holds a 2D position with a direction value, stored as given with no normalisation or unit
 * conversion. All three are settable, and a default value is all zeros.
 */
namespace Taldavex.CloudModule.DataHolders
{
    public struct CMPointXYD
    {
        public CMPointXYD(double x, double y, double dir)
        {
            _x = x;
            _y = y;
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

        private double _direction;

        public double Direction
        {
            get { return _direction; }
            set { _direction = value; }
        }
    }
}
