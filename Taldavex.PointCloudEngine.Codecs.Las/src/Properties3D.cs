using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Core.Utilities;
using LeicaGeosystems.ApiFramework.Images;
using LeicaGeosystems.ApiFramework.Tuples;
using LeicaGeosystems.PointCloudEngine;
using LeicaGeosystems.PointCloudEngine.Images;
using LeicaGeosystems.PointCloudEngine.PointClouds;
using log4net;
namespace Taldavex.PointCloudEngine.Codecs.Las
{
    /// <summary>
    ///     This is an immutable core class. It maintains a read only reference to its file and its buffer.
    ///     It is responsible for reading and storing fields of a las point in its buffer.
    /// </summary>
    internal partial class Properties3D : MarshalByRefObject, IRProperties3D
    {
        private static readonly ILog SLog =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly Identifier _location;
        private readonly string _fileName;
        private bool _isDisposed;
        private bool _isColorAvailable;
        private byte _classificationMask;
        private byte _rgbPosition;

        //It stores the absolute starting position of classification part of the point record from the head of the file.  
        private byte _positionOfClassification;
        //It stores the number of points acorrding to the file header of LAS file.
        private long _noOfPoints;
        private NVBox3D _box;
        private readonly NVElementaryNamedValuesEx _intrinsicMetadata;
        //It stores the needed fields from the header.
        private HeaderFields _header;
        //This file's own copy of the record layout and of the record template, with color when the file has it.
        private readonly TypeInfo _propertyType;
        private readonly NVPrimitiveNamedValuesEx _template;

        /// <summary>
        /// Pairs how many records a read returns with how many bytes it produces, after the count
        /// has been capped to the points still left.
        /// </summary>
        private struct ReadSize
        {
            public int NumberOfRecords
            {
                get { return _numberOfRecords; }
            }

            public int NumberOfBytes
            {
                get { return _numberOfBytes; }
            }


            private readonly int _numberOfRecords;
            private readonly int _numberOfBytes;

            public ReadSize(int numberOfRecords, int numberOfBytes)
            {
                _numberOfRecords = numberOfRecords;
                _numberOfBytes = numberOfBytes;
            }
        }

        protected void CheckDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(_location.ToString());
        }

        private readonly object _lock = new object();
        /// <summary>
        /// Reads the header once, then takes its own copy of the shared property template, with a
        /// color field exactly when this file carries color. The shared template is left unchanged,
        /// so other open instances keep their own layouts.
        /// </summary>
        public Properties3D(Identifier location, string fileName)
        {
            _location = location;
            _fileName = fileName;
            //If file has xyz,I and class.(isColorAvailable is false), its copy of the template stays as it is.
            //If file has color also(isColorAvailable is true), color field is added to its copy.
            GatherMetadata();
            // Color presence comes from the point format that GatherMetadata read, so this step
            // has to come after that call.
            _propertyType = (TypeInfo)LasConstants.PropertyType.Clone();
            if (_isColorAvailable)
                _propertyType.Fields.Add(WellKnownFields.ColorProperty);
            _template = (NVPrimitiveNamedValuesEx)NamedValuesBuilder.CreateDefaultPrimitiveNamedValues(_propertyType);
            // The record count has already been capped to what the file can hold, and the box is
            // taken from the header without scanning the points.
            _intrinsicMetadata = new NVElementaryNamedValuesEx(TypeInfoFactory.GetTypeInfo(typeof(NVElementaryNamedValuesEx)));
            _intrinsicMetadata.AddField("Standard.Metadata.RecordCount",
                                                       TypeInfoFactory.GetTypeInfo(typeof(long)), _noOfPoints);
            _intrinsicMetadata.AddField("PointCloudEngine.Metadata.BoundingBox",
                                                       TypeInfoFactory.GetTypeInfo(typeof(NVBox3D)), _box);
        }

        private enum PointDataRecordFormat
        {
            Format_0 = 0,
            Format_1 = 1,
            Format_2 = 2,
            Format_3 = 3,
            Format_4 = 4,
            Format_5 = 5,
            Format_6 = 6,
            Format_7 = 7,
            Format_8 = 8,
            Format_9 = 9,
            Format_10 = 10
        }

        /// <summary>
        /// Sets the byte offset of the classification inside a point record, the mask applied to
        /// that byte, and the byte offset of the RGB values. It also sets _isColorAvailable for
        /// formats that carry color. Formats 0 to 5 keep classification in the low 5 bits of byte
        /// 15, so the mask is 31. Formats 6 to 10 use the whole byte at offset 16, so the mask is
        /// 255.
        /// </summary>
        private void SetClassificationRGBPosition(PointDataRecordFormat pointFormat)
        {
            // Default values are for LAS 1.1 version-- classification available only in Flag buyte
            // Some these default values will get overwritten if the file is LAS 1.4 or above

            switch (pointFormat)
            {
                case PointDataRecordFormat.Format_0:
                case PointDataRecordFormat.Format_1:
                case PointDataRecordFormat.Format_4:
                    _positionOfClassification = 15;
                    _classificationMask = 31;
                    break;
                case PointDataRecordFormat.Format_2:
                    _isColorAvailable = true;
                    _positionOfClassification = 15;
                    _classificationMask = 31;
                    // In format 2 the color follows the 20-byte core record directly.
                    _rgbPosition = 20;
                    break;
                case PointDataRecordFormat.Format_3:
                case PointDataRecordFormat.Format_5:
                    _isColorAvailable = true;
                    _positionOfClassification = 15;
                    _classificationMask = 31;
                    // Formats 3 and 5 place an 8-byte GPS time before the color, which puts it at
                    // 20 + 8 = 28.
                    _rgbPosition = 28;
                    break;
                //This is 1.4 version
                case PointDataRecordFormat.Format_6:
                // Format 9 is handled like format 6: no color is read for it.
                case PointDataRecordFormat.Format_9:
                    _positionOfClassification = 16;
                    _classificationMask = 255;
                    break;
                case PointDataRecordFormat.Format_7:
                case PointDataRecordFormat.Format_8:
                case PointDataRecordFormat.Format_10:
                    _isColorAvailable = true;
                    _classificationMask = 255;
                    _positionOfClassification = 16;
                    _rgbPosition = 30;
                    break;
                // A format number above 10 gets here, and construction fails.
                default:
                    throw new InvalidDataException(string.Format("Invalid LAS file: {0}. {1}", _fileName,
                                                                 "Invalid Point Data FormatID."));
            }
        }

        /// <summary>
        /// Reads the fixed header fields at their absolute offsets: the version at 24, the point
        /// data offset at 96, the format at 104 followed by the record length and the legacy count,
        /// the 64-bit count at 247 for version 1.4, and the scales, offsets and extents from 131
        /// on. Throws if the signature is wrong, if the version is unsupported, if the file holds
        /// no points, or if the header is cut short.
        /// </summary>
        private void GatherMetadata()
        {
            _box = new NVBox3D(TypeInfoFactory.GetTypeInfo(typeof(NVBox3D)));
            using (BinaryReader reader = new BinaryReader(new FileStream(_fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)))
            {
                try
                {
                    //Reading the Field signature
                    string fileSignature = new string(reader.ReadChars(LasConstants.SizeofFileSignature));
                    if (fileSignature.Equals("LASF") )
                    {
                        reader.BaseStream.Position = LasConstants.PositionOfMajorVersion;
                        byte versionMajor = reader.ReadByte();
                        if (versionMajor == LasConstants.MajorVersion)
                        {
                            byte versionMinor = reader.ReadByte();
                            if (versionMinor <= 4)
                            {
                                //Reads header data.
                                reader.BaseStream.Position = LasConstants.PositionOfOffsetToPointData;
                                uint offsetToPoint = reader.ReadUInt32();

                                //Reads specific data with respect to format.
                                reader.BaseStream.Position = LasConstants.PositionOfPointDataFormat;
                                byte format = reader.ReadByte();

                                SetClassificationRGBPosition((PointDataRecordFormat)format);

                                //Reads record length.
                                ushort recordLength = reader.ReadUInt16();
                                //Reads no of points
                                _noOfPoints = reader.ReadUInt32();

                                // Version 1.4 files can hold more points than a 32-bit count
                                // allows, so the 64-bit count replaces the legacy one.
                                if (versionMinor == 4)
                                {
                                    reader.BaseStream.Position = LasConstants.PositionOfNoOfPointRecords;
                                    _noOfPoints = reader.ReadInt64();
                                }

                                // Example: a file of 10,000 bytes with point data at offset 1,000
                                // and 34-byte records holds at most 9,000 / 34 = 264 whole
                                // records. A record length of zero is rejected before this division.
                                if (recordLength == 0)
                                    throw new InvalidDataException(string.Format("Invalid LAS file: {0}. {1}", _fileName, "Invalid point data record length."));
                                long estNoPoint = (reader.BaseStream.Length - offsetToPoint) / recordLength;
                                // The number of points in the header may exceed what the file holds,
                                // so it is capped at the number computed from the file size
                                if (_noOfPoints > estNoPoint)
                                    _noOfPoints = estNoPoint;

                                // This also fires when the file is no bigger than the point data
                                // offset, because the capped count then drops to zero or below.
                                if (_noOfPoints <= 0)
                                    throw new InvalidDataException(string.Format("Invalid LAS file: {0}. {1}", _fileName, "File does not have any points"));

                                //Reads scale factors and offsets.
                                reader.BaseStream.Position = LasConstants.PositionOfXScaleFactor;
                                double xScale = reader.ReadDouble();
                                double yScale = reader.ReadDouble();
                                double zScale = reader.ReadDouble();
                                double xOffset = reader.ReadDouble();
                                double yOffset = reader.ReadDouble();
                                double zOffset = reader.ReadDouble();
                                _header = new HeaderFields(offsetToPoint, recordLength, xScale, yScale, zScale,
                                                           xOffset, yOffset, zOffset);
                                //Read max x,min x,max y,min y,max z,min z from header.
                                //Not calculating bounding box by iterating file since its case additional reading operations. 
                                double maxX = reader.ReadDouble();
                                double minX = reader.ReadDouble();
                                double maxY = reader.ReadDouble();
                                double minY = reader.ReadDouble();
                                double maxZ = reader.ReadDouble();
                                double minZ = reader.ReadDouble();

                                NVDouble3D max = new NVDouble3D(TypeInfoFactory.GetTypeInfo(typeof(NVDouble3D)))
                                                     {
                                                         X = maxX,
                                                         Y = maxY,
                                                         Z = maxZ
                                                     };

                                NVDouble3D min = new NVDouble3D(TypeInfoFactory.GetTypeInfo(typeof(NVDouble3D)))
                                                     {
                                                         X = minX,
                                                         Y = minY,
                                                         Z = minZ
                                                     };
                                _box.Max = max;
                                _box.Min = min;
                            }
                            else
                            {
                                throw new NotSupportedException("File with version greater than 1.4 cannot be read.");
                            }
                        }
                        else
                        {
                            throw new NotSupportedException("File with Major version greater than 1 cannot be read.");
                        }
                    }
                    else
                    {
                        throw new InvalidDataException(string.Format("{0} {1}", "Invalid FileSignature in the LAS file:", _fileName));
                    }
                }
                catch (EndOfStreamException)
                {
                    throw new EndOfStreamException(string.Format("Invalid LAS file: {0}. {1}", _fileName,
                                                                 "While reading header part itself end of the file reached."));
                }
            }
        }

        #region IRProperties

        /// <summary>
        /// Each call opens its own file stream through the iterator, so the caller must Close the
        /// iterator to release the file.
        /// </summary>
        public IVUniformIterator<NVDouble3D> GetLocation3DIterator()
        {
            lock (_lock)
            {
                CheckDisposed();
                return new LocalUniformIterator<NVDouble3D>(LasConstants.PropertyType.Fields[0].Type, new Location3DIterator(this,
                                                                                                                              _noOfPoints, _header));
            }
        }

        public Identifier MasterLocation
        {
            get { return Location; }
        }

        public IVUniformIterator<NVPrimitiveNamedValuesEx> GetProperties()
        {
            lock (_lock)
            {
                CheckDisposed();
                return
                    new LocalUniformIterator<NVPrimitiveNamedValuesEx>(_propertyType, new AllPropertiesIterator(this,
                                                                                                                            _noOfPoints,
                                                                                                                            _header,
                                                                                                                            _isColorAvailable,
                                                                                                                            _rgbPosition,
                                                                                                                            _positionOfClassification,
                                                                                                                            _classificationMask));
            }
        }

        /// <summary>
        /// Returns a copy, so callers cannot change this file's template through this
        /// property.
        /// </summary>
        public TypeInfo PropertyType
        {
            get
            {
                lock (_lock)
                {
                    CheckDisposed();
                    return _propertyType.Clone() as TypeInfo;
                }
            }
        }
        #endregion



        #region public Methods

        public object Clone()
        {
            lock (_lock)
            {
                CheckDisposed();
                return MemberwiseClone(false) as IRReleasable;
            }
        }



        /// <summary>
        /// Leaves the shared template alone, so other open instances are not affected.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                _isDisposed = true;
            }
        }
        #endregion



        public void CreateUserMetadataField(Identifier field, TypeInfo fieldType, object fieldValue)
        {
            lock (_lock)
            {
                CheckDisposed();
                throw new OperationNotDefinedException("This object does not support user metadata");
            }
        }

        public object GetUserMetadataField(Identifier field)
        {
            lock (_lock)
            {
                CheckDisposed();
                throw new NoSuchIdentifierException("This object does not support user metadata");
            }
        }

        public bool HasMutableUserMetadata
        {
            get
            {
                lock (_lock)
                {
                    CheckDisposed();
                    return false;
                }
            }
        }

        /// <summary>
        /// This property does not check for disposal, so the metadata can still be read after
        /// Dispose.
        /// </summary>
        public NVElementaryNamedValues IntrinsicMetadata
        {
            get
            {
                lock (_lock)
                {
                    return _intrinsicMetadata;
                }
            }
        }

        public void SetUserMetadataField(Identifier field, object fieldValue)
        {
            lock (_lock)
            {
                CheckDisposed();
                throw new OperationNotDefinedException("This object does not support user metadata");
            }
        }

        public NVElementaryNamedValues UserMetadata
        {
            get
            {
                lock (_lock)
                {
                    CheckDisposed();
                    return new NVElementaryNamedValues();
                }
            }
        }

        public Identifier Location
        {
            get
            {
                lock (_lock)
                {
                    CheckDisposed();
                    return _location;
                }
            }
        }

        public TransactionSupportType TransactionSupportType
        {
            get
            {
                lock (_lock)
                {
                    CheckDisposed();
                    return TransactionSupportType.None;
                }
            }
        }

        public ICollection<FieldDescription> ComputableIntrinsicMetadataFields
        {
            get { return new FieldDescription[] {}; }
        }

        public void CreateUserMetadataField(FieldDescription fieldDescription, object fieldValue)
        {
            throw new NotSupportedException("This object does not support user metadata");
        }

        public void DeleteUserMetadataField(Identifier fieldName)
        {
            throw new NotSupportedException("This object does not support user metadata");
        }

        public IVProgressMonitor ComputeIntrinsicMetadata(FieldDescription field)
        {
            throw new ArgumentException("field");
        }
    }
}
