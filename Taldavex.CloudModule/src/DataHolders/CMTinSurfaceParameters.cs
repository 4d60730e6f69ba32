/*
 * Holds a surface offset and a vertical side, Below or Above, marked for exclusion; both are
 * settable.
 */
namespace Taldavex.CloudModule.DataHolders
{
    public struct CMTinSurfaceParameters
    {
        /// <summary>
        /// Below is 0, so a default value has VerticalExcludeSide Below and offset 0.
        /// </summary>
        public enum CMVerticalExcludeSide { Below = 0, Above };

        public CMTinSurfaceParameters(double offset, CMVerticalExcludeSide verticalExcludeSide)
        {
            _offset = offset;
            _verticalExcludeSide = verticalExcludeSide;
        }

        private double _offset;

        public double Offset
        {
            get { return _offset; }
            set { _offset = value; }
        }

        private CMVerticalExcludeSide _verticalExcludeSide;

        public CMVerticalExcludeSide VerticalExcludeSide
        {
            get { return _verticalExcludeSide; }
            set { _verticalExcludeSide = value; }
        }
    }
}
