/*
 * Holds an ordered intensity range whose limits cannot change after construction.
 */
namespace Taldavex.CloudModule.DataHolders
{
    public struct CMIntensityBounds
    {
        private readonly short _minIntensity;
        private readonly short _maxIntensity;
        /// <summary>
        /// Arguments in either order give the same range: (10, 5) stores Min 5 and Max 10, and
        /// equal values give a one-value range.
        /// </summary>
        public CMIntensityBounds(short min, short max)
        {
            if (min <= max)
            {
                _minIntensity = min;
                _maxIntensity = max;
            }
            else
            {
                _minIntensity = max;
                _maxIntensity = min;
            }
        }

        public short MinIntensity
        {
            get { return _minIntensity; }
        }

        public short MaxIntensity
        {
            get { return _maxIntensity; }
        }
    }
}
