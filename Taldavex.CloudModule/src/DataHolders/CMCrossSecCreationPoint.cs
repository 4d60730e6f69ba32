using Taldavex.CloudModule.DataHolders;
using System.Collections.Generic;

namespace Taldavex.CloudModule.DataHolders
{
    /// <summary>
    /// Parameters for cutting one cross section at a located, directed point.
    /// </summary>
    public struct CMCrossSecCreationPoint
    {
        /// <summary>
        /// The constructor parameter order differs from the property order; section fills
        /// SectionKey.
        /// </summary>
        public CMCrossSecCreationPoint(CMPointXYZD PointXYZD, double corridorWidth, double maxLeft, double maxRight, double minHeight,
            List<CMExclusionBounds> exclusionBounds, double section)
        {
            _PointXYZD = PointXYZD;
            _exclusionBounds = exclusionBounds;
            _sectionKey = section;
            _corridWidth = corridorWidth;
            _maxLeft = maxLeft;
            _maxRight = maxRight;
            _minHeight = minHeight;

        }

        private CMPointXYZD _PointXYZD;

        public CMPointXYZD PointXYZD
        {
            get { return _PointXYZD; }
            set { _PointXYZD = value; }
        }
        private double _sectionKey;

        public double SectionKey
        {
            get { return _sectionKey; }
            set { _sectionKey = value; }
        }
        private double _corridWidth;

        public double CorridorWidth
        {
            get { return _corridWidth; }
            set { _corridWidth = value; }
        }

        /// <summary>
        /// Stored by reference, and may be null when no exclusions are given.
        /// </summary>
        private List<CMExclusionBounds> _exclusionBounds;

        public List<CMExclusionBounds> ExclusionBounds
        {
            get { return _exclusionBounds; }
            set { _exclusionBounds = value; }
        }
        private double _maxRight;

        public double MaxRight
        {
            get { return _maxRight; }
            set { _maxRight = value; }
        }
        private double _maxLeft;

        public double MaxLeft
        {
            get { return _maxLeft; }
            set { _maxLeft = value; }
        }
        private double _minHeight;

        public double MinHeight
        {
            get { return _minHeight; }
            set { _minHeight = value; }
        }
    }
}
