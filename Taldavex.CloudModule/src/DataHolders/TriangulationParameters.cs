namespace Taldavex.CloudModule.DataHolders
{
    /// <summary>
    /// A value type with no validation: zero, negative or NaN limits are stored unchanged, and
    /// default(TriangulationParameters) has all three set to 0.
    /// </summary>
    public struct TriangulationParameters
    {
        /// <summary>
        /// Gets or sets the maximum edge length.
        /// </summary>
        public double MaxEdgeLength
        {
            get { return _maxEdgeLength; }
            set { _maxEdgeLength = value; }
        }
        private double _maxEdgeLength;

        /// <summary>
        /// Gets or sets the radius.
        /// </summary>
        public double Radius
        {
            get { return _radius; }
            set { _radius = value; }
        }
        private double _radius;

        /// <summary>
        /// Gets or sets the maximum distance.
        /// </summary>
        public double MaxDistance
        {
            get { return _maxDistance; }
            set { _maxDistance = value; }
        }

        private double _maxDistance;
        /// <summary>
        /// Initializes a new instance of the <see cref="TriangulationParameters"/> struct.
        /// </summary>
        /// <param name="maxEdgeLength">Max length of the edge.</param>
        /// <param name="radius">The radius.</param>
        /// <param name="maxDistance">The max distance.</param>
        public TriangulationParameters(double maxEdgeLength, double radius, double maxDistance)
        {
            // All three backing fields must be assigned here because a struct constructor may not
            // leave any field unset.
            this._maxEdgeLength = maxEdgeLength;
            this._radius = radius;
            this._maxDistance = maxDistance;
        }
    }
}
