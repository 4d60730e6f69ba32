using System;

namespace Taldavex.CloudModule.XSectionGenAlgorithms.CurveFittingAlgorithms
{
    /// <summary>
    /// Enumeration of the directions to look in.
    /// </summary>
    enum Direction
    {
        /// <summary>
        /// None marks a cell with no gradient direction; zero is also the default for a new Field.
        /// </summary>
        None = 0,
        Left = 1,
        Right = 2,
        Top = 3,
        Bottom = 4,
        TopLeft = 5,
        BottomRight = 6,
        BottomLeft = 7,
        TopRight = 8
    }

    /// <summary>
    /// Structure for each pixel on the grid.
    /// </summary>
    struct Field
	{
        /// <summary>
        /// Gets or sets the x of the Field.
        /// </summary>
        /// <value>
        /// X value.
        /// </value>
        public double X;

        /// <summary>
        /// Gets or sets the y of the Field.
        /// </summary>
        /// <value>
        /// Y value.
        /// </value>
        public double Y;

        /// <summary>
        /// Gets or sets the vertical elevation of the Field.
        /// </summary>
        /// <value>
        /// Elevation value.
        /// </value>
        public double Elevation;

        /// <summary>
        /// Gets or sets the gradient direction of the Field.
        /// </summary>
        /// <value>
        /// Gradient direction.
        /// </value>
        public Direction GradientDirection;

        /// <summary>
        /// Gets or sets the gradient magnitude of the Field.
        /// </summary>
        /// <value>
        /// Gradient Magnitude.
        /// </value>
        public double GradientMagnitude;

        /// <summary>
        /// Gets or sets a value indicating whether the Field is a minor ridge point.
        /// </summary>
        /// <value>
        ///   <c>true</c> if is a minor ridge point; otherwise, <c>false</c>.
        /// </value>
        public bool IsMinorRidgePoint;

        /// <summary>
        /// Gets or sets a value indicating whether the Field is a major ridge point.
        /// </summary>
        /// <value>
        ///   <c>true</c> if is a major ridge point; otherwise, <c>false</c>.
        /// </value>
        public bool IsMajorRidgePoint;

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="Field"/> is traversed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if visited; otherwise, <c>false</c>.
        /// </value>
        public bool Traversed;
    }

    /// <summary>
    /// Structure for pixel.
    /// </summary>
    struct Pixel
    {
        /// <summary>
        /// Gets or sets the row of the pixel.
        /// </summary>
        /// <value>
        /// Row value.
        /// </value>
        public int Row;

        /// <summary>
        /// Gets or sets the col of the pixel.
        /// </summary>
        /// <value>
        /// Col value.
        /// </value>
        public int Col;
    }

    /// <summary>
    /// Structure for segments.
    /// </summary>
    struct Segment
    {
        /// <summary>
        /// Gets or sets the distance of the segment.
        /// </summary>
        /// <value>
        /// Distance value.
        /// </value>
        public double Distance;

        /// <summary>
        /// Gets or sets the index of the segment.
        /// </summary>
        /// <value>
        /// Index value.
        /// </value>
        public int Index;

        /// <summary>
        /// Gets or sets a value indicating whether the segment is joined at its end.
        /// </summary>
        /// <value>
        ///   <c>true</c> if toEnd; otherwise, <c>false</c>.
        /// </value>
        public bool ToEnd;

        /// <summary>
        /// Gets or sets a value indicating whether the segment is joined from its end.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [from end]; otherwise, <c>false</c>.
        /// </value>
        public bool FromEnd;
    }
}
