/*
 * Holds the inputs for one cross-section point. These are a position with a direction, the section
 * key it belongs to, a corridor width, left, right and height limits, and a list of exclusion
 * regions. Every property just reads or writes its backing field, with no checks.
 */
using Taldavex.CloudModule.DataHolders;
using System.Collections.Generic;

namespace Taldavex.CloudModule.DataHolders
{
    public struct CMCrossSecCreationPoint
    {
        /// <summary>
        /// Arguments are stored unchecked; maxLeft comes before maxRight, and the last argument,
        /// section, becomes SectionKey.
        /// </summary>
        public CMCrossSecCreationPoint(CMPointXYZD pointXYZD, double corridorWidth, double maxLeft, double maxRight, double minHeight,
            List<CMExclusionBounds> exclusionBounds, double section)
        {
            _pointXYZD = pointXYZD;
            _exclusionBounds = exclusionBounds;
            _sectionKey = section;
            _corridorWidth = corridorWidth;
            _maxLeft = maxLeft;
            _maxRight = maxRight;
            _minHeight = minHeight;

        }

        private CMPointXYZD _pointXYZD;

        public CMPointXYZD PointXYZD
        {
            get { return _pointXYZD; }
            set { _pointXYZD = value; }
        }
        private double _sectionKey;

        public double SectionKey
        {
            get { return _sectionKey; }
            set { _sectionKey = value; }
        }
        private double _corridorWidth;

        public double CorridorWidth
        {
            get { return _corridorWidth; }
            set { _corridorWidth = value; }
        }

        /// <summary>
        /// The list is held by reference, so copies of this struct share it: adding to
        /// ExclusionBounds through one copy shows in the others. A default-constructed value has a
        /// null list.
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
