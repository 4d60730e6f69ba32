/*
 * Reads every supported field of each point record (location, intensity, classification and, when
 * the file has it, color) and returns them as named values, as a packed byte buffer or one value
 * at a time. Unlike the location-only iterator, each method seeks to the record's start from
 * NoOfPointsRead, so the stream position left by an earlier call does not matter. Coordinates are
 * turned from stored integers into doubles with the header's scale and offset, classification is
 * read from a format-dependent byte and masked, and 16-bit colors are brought down to 8 bits.
 */
using System;
using System.Collections;
using System.Reflection;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Tuples;
using LeicaGeosystems.PointCloudEngine;
using LeicaGeosystems.PointCloudEngine.Images;
using log4net;

namespace Taldavex.PointCloudEngine.Codecs.Las
{
    internal partial class Properties3D
    {
        private class AllPropertiesIterator : InnerIterator
        {
            private static readonly ILog log =
                LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            /// <summary>
            /// These four values come from the point data format chosen by the parent; the two
            /// positions are byte offsets from the start of a record.
            /// </summary>
            private readonly bool _isColorAvailable;

            private readonly byte _rgbPosition;

            private readonly byte _classificationPosition;
            private readonly byte _classificationMask;
            /// <summary>
            /// Start of the first point record in the file; each record's start is this plus
            /// NoOfPointsRead times _pointRecordLength.
            /// </summary>
            private uint _offsetToPointRecord;

            private readonly ushort _pointRecordLength;

            private readonly double _scaleX;
            private readonly double _scaleY;
            private readonly double _scaleZ;
            private readonly double _offsetX;
            private readonly double _offsetY;
            private readonly double _offsetZ;

            public AllPropertiesIterator(Properties3D parent,
                                                 long noOfPoints,
                                                 HeaderFields header,
                                                 bool isColorAvailable,
                                                 byte rgbPosition,
                                                 byte classificationPosition,
                                                 byte classificationMask)
                : base(parent, noOfPoints, header.OffsetToPointData)
            {
                _isColorAvailable = isColorAvailable;
                _rgbPosition = rgbPosition;
                _classificationPosition = classificationPosition;
                _classificationMask = classificationMask;
                _offsetToPointRecord = header.OffsetToPointData;
                _pointRecordLength = header.PointDataRecordLength;
                _scaleX = header.XScale;
                _scaleY = header.YScale;
                _scaleZ = header.ZScale;
                _offsetX = header.XOffset;
                _offsetY = header.YOffset;
                _offsetZ = header.ZOffset;
            }

            /// <summary>
            /// The list must hold NVPrimitiveNamedValuesEx values or the cast throws; count has
            /// already been capped at the points remaining and at the list size.
            /// </summary>
            protected override void FillNext(IUniformValuesListBase blanksToFill, int count)
            {
                IUniformValuesList<NVPrimitiveNamedValuesEx> records = (IUniformValuesList<NVPrimitiveNamedValuesEx>)blanksToFill;
                for (int i = 0; i < count; i++)
                {
                    // Example: point data at offset 1,000, 34-byte records and 3 points already
                    // read put this record at 1,000 + 3 × 34 = 1,102.
                    long currentRecordPosition = _offsetToPointRecord + NoOfPointsRead * _pointRecordLength;
                    Deserializer.BaseStream.Position = currentRecordPosition;

                    //Read locatoin3Ds.
                    double x = Deserializer.ReadInt32() * _scaleX + _offsetX;
                    // Like x, each coordinate is the stored Int32 times the axis scale plus the
                    // axis offset: a stored 123456 with scale 0.01 and offset 1000 gives 2234.56.
                    double y = Deserializer.ReadInt32() * _scaleY + _offsetY;
                    double z = Deserializer.ReadInt32() * _scaleZ + _offsetZ;

                    //Read Intensities.
                    UInt16 intensity = (UInt16)Deserializer.ReadInt16();

                    //Read classifications.
                    Deserializer.BaseStream.Position = currentRecordPosition + _classificationPosition;
                    // The mask keeps only the bits that hold the class: with mask 31, a stored
                    // byte of 165 gives 5, while mask 255 keeps the whole byte.
                    int classification = Deserializer.ReadByte() & _classificationMask;

                    // Field indexes are looked up by name for each record, so the list's field
                    // order need not match this file's template order.
                    int location3DAttributeIndex = records[i].GetIndexByName("PointCloudEngine.Property.Location3D");
                    int intensityAttributeIndex = records[i].GetIndexByName("PointCloudEngine.Property.Intensity");
                    int classificationAttributeIndex = records[i].GetIndexByName(LasConstants.ClassificationPropertyName);

                
                    records[i].SetValueByIndex(location3DAttributeIndex, new NVDouble3D { X = x, Y = y, Z = z });
                    records[i].SetValueByIndex(intensityAttributeIndex, intensity);
                    records[i].SetValueByIndex(classificationAttributeIndex, classification);
                    //Read Rgbs
                    if (records[i].HasNamedField("PointCloudEngine.Property.Color"))
                    {
                        if (_isColorAvailable)
                        {
                            Deserializer.BaseStream.Position = currentRecordPosition + _rgbPosition;
                            UInt16 red = Deserializer.ReadUInt16();
                            UInt16 green = Deserializer.ReadUInt16();
                            UInt16 blue = Deserializer.ReadUInt16();
                            byte red8Bit, green8Bit, blue8Bit;
                            // One channel above 255 makes all three be divided by
                            // LasConstants.ColorChannelValue, so a color of 300, 100, 50 has its
                            // 100 and 50 divided as well; when all are 255 or less they are taken
                            // as 8-bit values unchanged.
                            if (red > 255 || green > 255 || blue > 255)
                            {
                                red8Bit = (byte)(red / LasConstants.ColorChannelValue);
                                green8Bit = (byte)(green / LasConstants.ColorChannelValue);
                                blue8Bit = (byte)(blue / LasConstants.ColorChannelValue);
                            }
                            else
                            {
                                red8Bit = (byte)red;
                                green8Bit = (byte)green;
                                blue8Bit = (byte)blue;
                            }
                            int colorAttributeIndex = records[i].GetIndexByName("PointCloudEngine.Property.Color");
                            records[i].SetValueByIndex(colorAttributeIndex, new NVRgb() { Red = red8Bit, Green = green8Bit, Blue = blue8Bit });
                        }
                    }
                    // Advanced per record so the next record's position and the iterator's
                    // remaining count both stay correct.
                    NoOfPointsRead++;
                }
            }

            /// <summary>
            /// Output layout per point: the x, y and z doubles, then the intensity, then the
            /// classification, each at the offsets LasConstants defines, followed by 3 color bytes
            /// when the file has color. The buffer size comes from the file's packing size, so this layout
            /// has to match it.
            /// </summary>
            protected override byte[] GetNextBytes(ReadSize size)
            {
                byte[] reqRecord = new byte[size.NumberOfBytes];
                int arrayPosition = 0;
                //The below code is checked by the calling code for valid sizes.
                int count = size.NumberOfRecords;
                byte[] fieldData = new byte[LasConstants.FieldsSize];
                for (int i = 0; i < count; i++)
                {
                    // Seeks to each record the same way FillNext does, so the bytes returned
                    // follow file order from the current point.
                    long currentRecordPosition = _offsetToPointRecord + NoOfPointsRead * _pointRecordLength;
                    Deserializer.BaseStream.Position = currentRecordPosition;

                    //Reads locations
                    double x = Deserializer.ReadInt32() * _scaleX + _offsetX;

                    double y = Deserializer.ReadInt32() * _scaleY + _offsetY;

                    double z = Deserializer.ReadInt32() * _scaleZ + _offsetZ;

                    //Read Intensities
                    UInt16 intensity = Deserializer.ReadUInt16();


                    //Read classification
                    Deserializer.BaseStream.Position = currentRecordPosition + _classificationPosition;
                    int classification = Deserializer.ReadByte() & _classificationMask;

                    BitConverter.GetBytes(x).CopyTo(fieldData, 0);
                    BitConverter.GetBytes(y).CopyTo(fieldData, 8);
                    BitConverter.GetBytes(z).CopyTo(fieldData, 16);
                    BitConverter.GetBytes(intensity).CopyTo(fieldData, LasConstants.Location3DSize);
                    // Classification is an int here, so BitConverter writes its 4 bytes starting
                    // at LocationAndIntensitySize.
                    BitConverter.GetBytes(classification).CopyTo(fieldData, LasConstants.LocationAndIntensitySize);

                    fieldData.CopyTo(reqRecord, arrayPosition);
                    arrayPosition += LasConstants.FieldsSize;
                    // The color bytes follow directly after the fixed fields, so a file without
                    // color gives FieldsSize bytes per point and one with color gives 3 more.
                    if (_isColorAvailable)
                    {
                        Deserializer.BaseStream.Position = currentRecordPosition + _rgbPosition;
                        UInt16 red = Deserializer.ReadUInt16();
                        UInt16 green = Deserializer.ReadUInt16();
                        UInt16 blue = Deserializer.ReadUInt16();
                        byte red8Bit, green8Bit, blue8Bit;
                        if (red > 255 || green > 255 || blue > 255)
                        {
                            red8Bit = (byte)(red / LasConstants.ColorChannelValue);
                            green8Bit = (byte)(green / LasConstants.ColorChannelValue);
                            blue8Bit = (byte)(blue / LasConstants.ColorChannelValue);
                        }
                        else
                        {
                            red8Bit = (byte)red;
                            green8Bit = (byte)green;
                            blue8Bit = (byte)blue;
                        }

                        // Written in red, green, blue order while advancing arrayPosition, so the
                        // next record starts right after this record's blue byte.
                        reqRecord[arrayPosition++] = red8Bit;
                        reqRecord[arrayPosition++] = green8Bit;
                        reqRecord[arrayPosition++] = blue8Bit;
                    }
                    NoOfPointsRead++;
                }
                return reqRecord;
            }

            protected override IEnumerable GetMulti(int numberOfRecords)
            {
                // The collection's type parameter is this file's own property type, so it has the
                // color field exactly when the file carries color.
                TypeInfo chunkTypeInfo = TypeInfoFactory.GetTypeInfo(typeof(IUniformValuesList<NVPrimitiveNamedValuesEx>));

                chunkTypeInfo.Parameter = _parent._propertyType;
                IUniformValuesList<NVPrimitiveNamedValuesEx> chunk = ValueTypeCollectionBuilder.CreateCollection(chunkTypeInfo, numberOfRecords);
                // numberOfRecords is already capped by the caller, and each GetOne call seeks and
                // advances the count itself, so the loop needs no position handling.
                for (int i = 0; i < numberOfRecords; i++)
                {
                    chunk.Add((NVPrimitiveNamedValuesEx)GetOne());
                }
                return chunk;
            }

            /// <summary>
            /// Builds one value by cloning this file's template. Indexes 0 to 3 follow the template
            /// field order: location, intensity, classification, color.
            /// </summary>
            protected override object GetOne()
            {
                // Cloning the template gives each returned value its own storage, so values kept
                // by the caller are not changed by later reads.
                NVPrimitiveNamedValues property = (NVPrimitiveNamedValues)((NVNamedValues)_parent._template).Clone();
                long currentRecordPosition = _offsetToPointRecord + NoOfPointsRead * _pointRecordLength;
                Deserializer.BaseStream.Position = currentRecordPosition;

                //Read Points
                double x = Deserializer.ReadInt32() * _scaleX + _offsetX;

                double y = Deserializer.ReadInt32() * _scaleY + _offsetY;

                double z = Deserializer.ReadInt32() * _scaleZ + _offsetZ;

                //Read Intensities
                UInt16 intensity = (UInt16)Deserializer.ReadInt16();

                //Skipping flag bytes
                // Read Classification
                Deserializer.BaseStream.Position = currentRecordPosition + _classificationPosition;
                int classification = Deserializer.ReadByte() & _classificationMask;
                property.SetValueByIndex(0, new NVDouble3D() { X = x, Y = y, Z = z });
                property.SetValueByIndex(1, intensity);
                property.SetValueByIndex(2, classification);

                // The parent adds the color field to this file's template only when the file
                // carries color, so for this template both tests pass or fail together.
                if (property.HasNamedField("PointCloudEngine.Property.Color"))
                {
                    if (_isColorAvailable)
                    {
                        Deserializer.BaseStream.Position = currentRecordPosition + _rgbPosition;

                        //read color - all 16 bits are captured ... changing to 8 bit
                        UInt16 red = Deserializer.ReadUInt16();
                        UInt16 green = Deserializer.ReadUInt16();
                        UInt16 blue = Deserializer.ReadUInt16();
                        byte red8Bit, green8Bit, blue8Bit;
                        if (red > 255 || green > 255 || blue > 255)
                        {
                            red8Bit = (byte)(red / LasConstants.ColorChannelValue);
                            green8Bit = (byte)(green / LasConstants.ColorChannelValue);
                            blue8Bit = (byte)(blue / LasConstants.ColorChannelValue);
                        }
                        else
                        {
                            red8Bit = (byte)red;
                            green8Bit = (byte)green;
                            blue8Bit = (byte)blue;
                        }
                        property.SetValueByIndex(3, new NVRgb { Red = red8Bit, Green = green8Bit, Blue = blue8Bit });
                    }
                }
                // Advanced here rather than by callers, so GetMulti and GetNext both move the
                // cursor by one per value.
                NoOfPointsRead++;
                return property;
            }
        }
    }
}
