using System;
using System.Collections.Generic;
using Taldavex.CloudModule.DataHolders;

namespace Taldavex.CloudModule.PointCloud
{
    /// <summary>
    /// The readers that turn the field buffers filled by a block stream into coloured points. Buffer 0 holds the
    /// packed locations (three doubles), buffer 1 the one colour-related field that SetColorMapping requested.
    /// </summary>
    public sealed partial class PointCloudRenderer
    {
        /// <summary>
        /// Colour field: three bytes R, G, B; in grayscale mode their luminance.
        /// </summary>
        private void ReadPointsWithColor(int offset, int records, List<double> transform)
        {
            ReadPointsWithField(offset, records, transform, 3, (field, i, location) =>
            {
                var color = new CMRgb { Red = field[i], Green = field[i + 1], Blue = field[i + 2] };
                if (IsGrayscale)
                {
                    var gray = (byte)(0.299 * color.Red + 0.587 * color.Green + 0.114 * color.Blue);
                    color = new CMRgb { Red = gray, Green = gray, Blue = gray };
                }
                return color;
            });
        }

        /// <summary>
        /// Intensity field: a short, mapped through the HSV colour map; in grayscale mode onto a grey ramp.
        /// </summary>
        private void ReadPointsWithIntensity(int offset, int records, List<double> transform)
        {
            ReadPointsWithField(offset, records, transform, 2, (field, i, location) =>
            {
                var intensity = BitConverter.ToInt16(field, i);
                if (IsGrayscale && 0 != _scale)
                {
                    var gray = (byte)(255.0 * _scale * (intensity - _minIntensity) / 4.0);
                    return new CMRgb { Red = gray, Green = gray, Blue = gray };
                }
                return GetRgbFromIntensity(intensity, _minIntensity, _scale);
            });
        }

        /// <summary>
        /// ASPRS classification field: an int32 class number indexing the colour table.
        /// </summary>
        private void ReadPointsWithASPRSClassification(int offset, int records, List<double> transform)
        {
            ReadPointsWithField(offset, records, transform, 4, (field, i, location) =>
            {
                var classification = BitConverter.ToInt32(field, i);
                return classification >= 0 && classification < ASPRSClassificationColors.Count
                           ? ASPRSClassificationColors[classification]
                           : _defaultColor;
            });
        }

        /// <summary>
        /// No field: the colour comes from the height bands of the transformed point.
        /// </summary>
        private void ReadPointsWithHeight(int offset, int records, List<double> transform)
        {
            ReadPointsWithField(offset, records, transform, 0, (field, i, location) =>
                ColorRanges != null ? GetColorBasedOnHeight(location.Z) : _defaultColor);
        }

        /// <summary>
        /// Filename field: an int32 file index, coloured as GetColorSchemeForSourceMode maps the files.
        /// </summary>
        private void ReadPointsWithSource(int offset, int records, List<double> transform)
        {
            ReadPointsWithField(offset, records, transform, 4, (field, i, location) =>
                ColorsForSourceMode[Math.Abs(BitConverter.ToInt32(field, i)) % ColorsForSourceMode.Count]);
        }

        /// <summary>
        /// No field: every point gets the default colour.
        /// </summary>
        private void ReadPointsWithDefaultColor(int offset, int records, List<double> transform)
        {
            ReadPointsWithField(offset, records, transform, 0, (field, i, location) => _defaultColor);
        }

        /// <summary>
        /// Decodes and transforms each location, colours it from the field's bytes at index i and adds it to the
        /// points that the renderer sends.
        /// </summary>
        private void ReadPointsWithField(int offset, int records, List<double> transform, int fieldSize,
                                         Func<byte[], int, CMPoint3D, CMRgb> color)
        {
            var locations = _pointCloudInstance.FieldBuffers[0].Buffer;
            var field = fieldSize > 0 ? _pointCloudInstance.FieldBuffers[1].Buffer : null;
            for (var record = offset; record < offset + records; record++)
            {
                var l = record * 24;
                var location = GetTransformedLocation(BitConverter.ToDouble(locations, l),
                                                      BitConverter.ToDouble(locations, l + 8),
                                                      BitConverter.ToDouble(locations, l + 16), transform);
                PointCloudPoints.Add(new CMPointData { Location = location, Rgb = color(field, record * fieldSize, location) });
            }
        }
    }
}
