namespace Taldavex.CloudModule.DataHolders
{
    /// <summary>
    /// A value type, so copies are independent and default(SamplingParameters) has IsSampled false
    /// and SampleParameters 0. No range check is made on the sample value.
    /// </summary>
    public struct SamplingParameters
    {
        private bool _isSampled;

        /// <summary>
        /// Gets or sets the sample parameters.
        /// </summary>
        public double SampleParameters
        {
            get { return _sampleParameters; }
            set { _sampleParameters = value; }
        }
        private double _sampleParameters;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is sampled.
        /// </summary>
        public bool IsSampled
        {
            get { return _isSampled; }
            set { _isSampled = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SamplingParameters"/> struct.
        /// </summary>
        /// <param name="isSampled">if set to <c>true</c> [is sampled].</param>
        /// <param name="sampleParameter">The sample parameter.</param>
        public SamplingParameters(bool isSampled, double sampleParameter)
        {
            // Every field must be assigned in a struct constructor under C# of this framework
            // version, so both are set here.
            this._isSampled = isSampled;
            this._sampleParameters = sampleParameter;
        }

    }
}
