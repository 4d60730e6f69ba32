/*
 * Carries settings for an image processing step: an integer offset, a field strength, a
 * lowest-bound fraction, a maximum distance, a delta and a quick-mode flag.
 */
namespace Taldavex.CloudModule.DataHolders
{
    public struct ImageProcessParameters
    {
        private int _offset;
        public int Offset
        {
            get { return _offset; }
            set { _offset = value; }
        }

        private double _fieldStrength;
        public double FieldStrength
        {
            get { return _fieldStrength; }
            set { _fieldStrength = value; }
        }
        private double _lowestBoundFraction;
        public double LowestBoundFraction
        {
            get { return _lowestBoundFraction; }
            set { _lowestBoundFraction = value; }
        }
        private double _maxDistance;

        public double MaxDistance
        {
            get { return _maxDistance; }
            set { _maxDistance = value; }
        }
        private double _delta;

        public double Delta
        {
            get { return _delta; }
            set { _delta = value; }
        }
        private bool _isQuick;

        public bool IsQuick
        {
            get { return _isQuick; }
            set { _isQuick = value; }
        }

        /// <summary>
        /// The argument order (delta, maxDistance, fieldStrength, isQuick, offset,
        /// lowerBoundFraction) differs from the property order, so positional calls must follow
        /// this list. The last argument fills LowestBoundFraction, and nothing is range-checked.
        /// </summary>
        public ImageProcessParameters(double delta, double maxDistance, double fieldStrength, bool isQuick, int offset, double lowerBoundFraction)
        {
            _delta = delta;
            _maxDistance = maxDistance;
            _fieldStrength = fieldStrength;
            _isQuick = isQuick;
            _offset = offset;
            _lowestBoundFraction = lowerBoundFraction;
        }
    }
}
