/*
 * Holds, as an immutable value, the header values that the point iterators need to find and decode
 * each point record: where the point data starts, how long each record is, and the scale and
 * offset for each axis. GatherMetadata fills it once from the file header, and each iterator
 * copies the fields into its own members when it is built.
 */
namespace Taldavex.PointCloudEngine.Codecs.Las
{
    internal partial class Properties3D
    {
        private struct HeaderFields
        {
            public uint OffsetToPointData
            {
                get { return _offsetToPointData; }
            }

            public ushort PointDataRecordLength
            {
                get { return _pointDataRecordLength; }
            }

            public double XScale
            {
                get { return _xScale; }
            }

            public double YScale
            {
                get { return _yScale; }
            }

            public double ZScale
            {
                get { return _zScale; }
            }

            public double XOffset
            {
                get { return _xOffset; }
            }

            public double YOffset
            {
                get { return _yOffset; }
            }

            public double ZOffset
            {
                get { return _zOffset; }
            }

            private readonly uint _offsetToPointData;
            private readonly ushort _pointDataRecordLength;
            private readonly double _xScale;
            private readonly double _yScale;
            private readonly double _zScale;
            private readonly double _xOffset;
            private readonly double _yOffset;
            private readonly double _zOffset;

            /// <summary>
            /// Stores the values as given with no checks, so a zero record length has to be
            /// rejected before the struct is built, as GatherMetadata does.
            /// </summary>
            public HeaderFields(uint offset, ushort pointLength, double scaleX, double scaleY, double scaleZ,
                                double offsetX, double offsetY, double offsetZ)
            {
                _offsetToPointData = offset;
                _pointDataRecordLength = pointLength;
                _xScale = scaleX;
                _yScale = scaleY;
                _zScale = scaleZ;
                _xOffset = offsetX;
                _yOffset = offsetY;
                _zOffset = offsetZ;
            }


        }
    }
}
