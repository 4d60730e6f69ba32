/*
 * Defines fixed byte layouts for point records, plus small enums and value types for colouring,
 * reduction and display limits. Each point record puts a CMPoint3D location at offset 0 and packs
 * its attributes from offset 24 with no padding. The composite records nest the attribute structs,
 * so their sizes add up: CMPoint 29 = 24 + CMIntensityRgb 5, CMLASPoint 30 = 24 + 6, and
 * CMLASPointData 33 = 24 + 9.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Taldavex.CloudModule.DataHolders
{
    /// <summary>
    /// Size 27 leaves 3 bytes after offset 24 for Rgb, the same room Rgb gets in CMIntensityRgb
    /// (offset 2 in a 5-byte struct).
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 27)]
    public struct CMPointData
    {
        [FieldOffset(0)]
        public CMPoint3D Location;

        [FieldOffset(24)]
        public CMRgb Rgb;
    };

    public enum CMReduceType
    {
        KeepHighest = 0,
        KeepLowest = 1,
    };

    [StructLayout(LayoutKind.Explicit, Size = 5)]
    internal struct CMIntensityRgb
    {
        [FieldOffset(0)]
        internal short Intensity;

        [FieldOffset(2)]
        internal CMRgb Rgb;
    };

    [StructLayout(LayoutKind.Explicit, Size = 6)]
    internal struct CMIClassification
    {
        [FieldOffset(0)]
        internal short Intensity;

        /// <summary>
        /// Classification starts at byte 2, right after the 2-byte short, so the int is not 4-byte
        /// aligned and the struct is 6 bytes with no padding.
        /// </summary>
        [FieldOffset(2)]
        internal int Classification;
    };

    /// <summary>
    /// 26 is the 24-byte location plus a 2-byte intensity.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 26)]
    internal struct CMPointIntensity
    {
        [FieldOffset(0)]
        internal CMPoint3D Location;

        [FieldOffset(24)]
        internal short Intensity;
    };

    [StructLayout(LayoutKind.Explicit, Size = 9)]
    internal struct CMICRgb
    {
        [FieldOffset(0)]
        internal short Intensity;

        [FieldOffset(2)]
        internal int Classification;

        /// <summary>
        /// Offsets follow the 2-byte Intensity and the 4-byte Classification, giving 2 + 4 + 3 = 9
        /// bytes.
        /// </summary>
        [FieldOffset(6)]
        internal CMRgb Rgb;
    };

    [StructLayout(LayoutKind.Explicit, Size = 29)]
    internal struct CMPoint
    {
        [FieldOffset(0)]
        internal CMPoint3D Location;

        [FieldOffset(24)]
        internal CMIntensityRgb IntensityRgb;

    };

    [StructLayout(LayoutKind.Explicit, Size = 30)]
    internal struct CMLASPoint
    {
        [FieldOffset(0)]
        internal CMPoint3D Location;

        [FieldOffset(24)]
        internal CMIClassification IClassification;

    };

    [StructLayout(LayoutKind.Explicit, Size = 33)]
    internal struct CMLASPointData
    {
        [FieldOffset(0)]
        internal CMPoint3D Location;

        [FieldOffset(24)]
        internal CMICRgb ICRgb;

    };

    public enum CMPointColorMode
    {
        Color = 0,
        Intensity = 1,
        Grayscale = 2,
        Source = 3,
        Height = 4,
        ASPRSClassification = 5,
    };

    public enum CMHeightType
    {
        Highest = 0,
        Lowest = 1,
    };

    /// <summary>
    /// Unlike the point records, this type has no StructLayout attribute and holds a List
    /// reference, so it has no fixed byte size. GradientColors can hold further ranges of the same
    /// type.
    /// </summary>
    internal struct CMRgbHeightRange
    {
        internal CMRgb Rgb;
        internal double MinHeight;
        internal double MaxHeight;
        internal List<CMRgbHeightRange> GradientColors;
    };

    /// <summary>
    /// Struct auto-properties, so a default instance has both limits at 0 and RenderError at 0.0.
    /// </summary>
    public struct CMVisualizationConstraints
    {
        /// <summary>
        ///  Gets or sets the maximum number of points to display
        /// </summary>
        public int MaxDisplayPointLimit
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the maximum number of points to load
        /// </summary>
        public int MaxLoadPointLimit
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the render error
        /// </summary>
        public double RenderError
        {
            get;
            set;
        }
    }
    /// <summary>
    /// Plain public fields, so a default CMFace has all three indices at 0.
    /// </summary>
    public struct CMFace
    {
        /// <summary>
        /// Gets or sets the index of the point1.
        /// </summary>
        public int PointIndex1;

        /// <summary>
        /// Gets or sets the index of the point2.
        /// </summary>
        public int PointIndex2;

        /// <summary>
        /// Gets or sets the index of the point3.
        /// </summary>
        public int PointIndex3;
    }
    public enum CMHorizontalExcludeSide
    {
        Outside = 0,
        Inside = 1,
    };
}
