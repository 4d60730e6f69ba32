/*
 * Reads only the x, y and z coordinates of each point record and turns the stored integers into
 * doubles with the header's scale and offset. It walks the file in sequence instead of seeking by
 * index: every method reads the three coordinates from the current stream position and then jumps
 * over the rest of the record. Each call therefore leaves the stream at the next record's start,
 * and the next call depends on that.
 */
using System;
using System.Collections;
using System.Reflection;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Tuples;
using LeicaGeosystems.PointCloudEngine;
using log4net;

namespace Taldavex.PointCloudEngine.Codecs.Las
{
    internal partial class Properties3D
    {

        private class Location3DIterator : InnerIterator
        {
            private static readonly ILog log =
                LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            private uint _offsetToPointRecord;

            /// <summary>
            /// Record length from the header, used to skip the fields that follow the coordinates.
            /// </summary>
            private readonly ushort _pointRecordLength;
            private readonly double _scaleX;
            private readonly double _scaleY;
            private readonly double _scaleZ;
            private readonly double _offsetX;
            private readonly double _offsetY;
            private readonly double _offsetZ;


            public Location3DIterator(Properties3D parent,
                                      long noOfPoints, HeaderFields header)
                : base(parent, noOfPoints, header.OffsetToPointData)
            {
                _offsetToPointRecord = header.OffsetToPointData;
                _pointRecordLength = header.PointDataRecordLength;
                _scaleX = header.XScale;
                _scaleY = header.YScale;
                _scaleZ = header.ZScale;
                _offsetX = header.XOffset;
                _offsetY = header.YOffset;
                _offsetZ = header.ZOffset;
            }

            protected override void FillNext(IUniformValuesListBase blanksToFill, int count)
            {
                // Coordinates are written into the existing values of the list, which must hold
                // NVDouble3D values or the cast throws.
                IUniformValuesList<NVDouble3D> points = (IUniformValuesList<NVDouble3D>)blanksToFill;
                for (int i = 0; i < count; i++)
                {
                    double x = Deserializer.ReadInt32() * _scaleX + _offsetX;
                    double y = Deserializer.ReadInt32() * _scaleY + _offsetY;
                    double z = Deserializer.ReadInt32() * _scaleZ + _offsetZ;
                    points[i].X = x;
                    points[i].Y = y;
                    points[i].Z = z;
                    NoOfPointsRead++;
                    // Example: with 34-byte records and the three Int32 coordinates taking 12
                    // bytes, this jump adds 22 and lands on the next record's first coordinate.
                    Deserializer.BaseStream.Position += _pointRecordLength - LasConstants.SizeofThreeInts; //Jump to next record

                }
            }

            protected override byte[] GetNextBytes(ReadSize size)
            {
                // Sized from NumberOfRecords times Location3DSize rather than from NumberOfBytes,
                // because NumberOfBytes comes from the packing size of the full property record,
                // not just the location.
                byte[] reqRecord = new byte[size.NumberOfRecords * LasConstants.Location3DSize];
                int arrayPosition = 0;
                //The below code is checked by the calling code for valid sizes.
                int count = size.NumberOfRecords;
                byte[] point = new byte[LasConstants.Location3DSize];
                for (int i = 0; i < count; i++)
                {
                    double x = Deserializer.ReadInt32() * _scaleX + _offsetX;
                    double y = Deserializer.ReadInt32() * _scaleY + _offsetY;
                    double z = Deserializer.ReadInt32() * _scaleZ + _offsetZ;
                    // The doubles are packed as x, y, z at offsets 0, 8 and 16 of each point's
                    // slot.
                    BitConverter.GetBytes(x).CopyTo(point, 0);
                    BitConverter.GetBytes(y).CopyTo(point, 8);
                    BitConverter.GetBytes(z).CopyTo(point, 16);
                    point.CopyTo(reqRecord, arrayPosition);
                    arrayPosition += LasConstants.Location3DSize;
                    NoOfPointsRead++;
                    Deserializer.BaseStream.Position += _pointRecordLength - LasConstants.SizeofThreeInts; //Jump to next record

                }
                return reqRecord;
            }

            protected override IEnumerable GetMulti(int numberOfRecords)
            {
                // numberOfRecords has already been capped at the points remaining, so each GetOne
                // call below reads an existing record.
                IUniformValuesList<NVDouble3D> chunk = (IUniformValuesList<NVDouble3D>)(ValueTypeCollectionBuilder.CreateCollection(TypeInfoFactory.GetTypeInfo(typeof(IUniformValuesList<NVDouble3D>)), numberOfRecords));
                for (int i = 0; i < numberOfRecords; i++)
                {
                    chunk.Add((NVDouble3D)GetOne());
                }
                return chunk;
            }

            protected override object GetOne()
            {
                // Cloned from the first field of the shared template, so each returned point is a
                // separate value with the template's type.
                NVDouble3D point = (NVDouble3D)((NVNamedValues)((NVDouble3D)((NVNamedValues)LasConstants.Template).GetValueByIndex(0))).Clone();
                point.X = Deserializer.ReadInt32() * _scaleX + _offsetX;
                point.Y = Deserializer.ReadInt32() * _scaleY + _offsetY;
                point.Z = Deserializer.ReadInt32() * _scaleZ + _offsetZ;
                NoOfPointsRead++;
                Deserializer.BaseStream.Position += _pointRecordLength - LasConstants.SizeofThreeInts; //Jump to next record
                return point;
            }
        }
    }
}
