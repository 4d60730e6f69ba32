namespace Taldavex.CloudModule.DataHolders
{
    /// <summary>
    /// A value type: default(SimplificationParameters) leaves simplification off with a CellSize of
    /// 0. CellSize is stored as given, with no check for zero or negative values.
    /// </summary>
    public struct SimplificationParameters
    {
        private bool _isSimplify;

        /// <summary>
        /// Gets or sets the size of the cell.
        /// </summary>
        public double CellSize
        {
            get { return _cellSize; }
            set { _cellSize = value; }
        }
        private double _cellSize;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is simplify.
        /// </summary>
        public bool IsSimplify
        {
            get { return _isSimplify; }
            set { _isSimplify = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SimplificationParameters"/> struct.
        /// </summary>
        /// <param name="isSimplify">if set to <c>true</c> [is simplify].</param>
        /// <param name="cellSize">Size of the cell.</param>
        public SimplificationParameters(bool isSimplify, double cellSize)
        {
            // A struct constructor must assign every field before returning, hence both
            // assignments.
            this._isSimplify = isSimplify;
            this._cellSize = cellSize;
        }
    }
}
