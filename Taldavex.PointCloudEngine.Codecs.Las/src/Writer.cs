/*
 * Writes a stream of point records to a LAS file on disk. The constructor creates the file at once
 * and writes a provisional public header with zero counts and bounds. SetTypes then maps the
 * caller's record type onto the location, intensity, classification and color fields, and Begin or
 * SyncBegin opens writing. AddItem, AddItems, StreamItems and StreamFields each pass every point
 * to Write, which fixes the offset at the first point, widens the bounds, counts points and
 * appends one fixed-size record. End or SyncEnd seeks back to patch the count, point format and
 * bounds into the header and closes the file, while Cancel, a write failure or disposing an
 * unfinished writer closes and deletes it.
 */
using System;
using System.IO;
using System.Reflection;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Properties.MutableTypes;
using LeicaGeosystems.Exceptions;
using LeicaGeosystems.ApiFramework.Tuples;
using LeicaGeosystems.PointCloudEngine;
using System.Collections;
using LeicaGeosystems.PointCloudEngine.Images;
using log4net;
using System.Collections.Generic;
using Taldavex.PointCloudEngine.Codecs.Las;
using LeicaGeosystems.ApiFramework.Core.Utilities;

namespace Taldavex.PointCloudEngine.Codecs.Las
{
    /// <summary>
    /// Implements the batched writer interfaces over one output file. The _state field gates the
    /// public calls, and the BinaryWriter is set to null once the file is closed, which is how
    /// cleanup tells a finished file from an unfinished one.
    /// </summary>
    class Writer : MarshalByRefObject, IRPropertyWriter, IRPropertyBuilder, IRMetadataContainer, IRLocated, IRRemotableInterface, IRBatcher, IRSyncBatcher, IRDisposable, IDisposable
    {
        private static readonly ILog SLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Lifecycle of the writer: NotStarted until Begin or SyncBegin, then Writing or
        /// SyncWriting, ending in Done, Canceled, Failed or Disposed. No code here moves the state
        /// back to NotStarted.
        /// </summary>
        enum WriterState
        {
            NotStarted,
            Writing,
            Canceled,
            Done,
            Disposed,
            Failed,
            SyncWriting
        };

        WriterState _state;
        /// <summary>
        /// Null once the file has been closed by End, SyncEnd, Cancel or a failure. Dispose and the
        /// finalizer delete the file only while this is still non-null.
        /// </summary>
        BinaryWriter _binaryWriter;
        readonly Identifier _location;
        readonly string _fileName;
        ushort _defaultIntensity;
        byte _defaultClassification;

        /// <summary>
        /// Record type given to SetTypes. AddItem and AddItems compare incoming data against it, so
        /// points can only be added after SetTypes has run.
        /// </summary>
        TypeInfo _sourceType;
        /// <summary>
        /// Packed byte size of one source record, which is the stride StreamItems steps by.
        /// </summary>
        int _sourceSize;
        /// <summary>
        /// Size of one integer step in the stored coordinates, written to the header for all three
        /// axes.
        /// </summary>
        double _scaleFactor;
        /// <summary>
        /// True until the first point arrives; that point sets the offsets and seeds the min and
        /// max values.
        /// </summary>
        bool _firstPointRecord;
        double _offsetX;
        double _offsetY;
        double _offsetZ;
        double _minX;
        double _minY;
        double _minZ;
        double _maxX;
        double _maxY;
        double _maxZ;
        /// <summary>
        /// Stream position of the X offset in the header, recorded by WriteHeaderInformation so
        /// UpdateHeader can rewrite offsets and bounds in place.
        /// </summary>
        long _posOffsetX;

        /// <summary>
        /// Count of records appended by Write, written into the header by UpdateHeader as a 32-bit
        /// value.
        /// </summary>
        uint _numberOfPoints;
        long _posNumberOfPoints;

        /// <summary>
        /// Field index within _sourceType and byte offset within a packed record for each LAS
        /// field; -1 means the field was not found, so a default or nothing is written for it.
        /// </summary>
        int _locationInputIndex = -1;
        int _locationInputOffset = -1;
        int _intensityInputIndex = -1;
        int _intensityInputOffset = -1;
        int _classificationInputIndex = -1;
        int _classificationInputOffset = -1;
        int _colorInputIndex = -1;
        int _colorInputOffset = -1;

        /// <summary>
        /// Creates or truncates the file and writes the provisional header, so the file exists on
        /// disk from construction onward, even before SetTypes or Begin.
        /// </summary>
        public Writer(Identifier location, string fileName)
        {
            _location = location;
            _fileName = fileName;

            _scaleFactor = 0.00001;
            _defaultIntensity = 2047;
            _defaultClassification = 0;
            _firstPointRecord = true;

            // FileShare.None keeps other openers out until the stream is closed.
            _binaryWriter = new BinaryWriter(new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None));

            WriteHeaderInformation();
        }

        /// <summary>
        /// Raises only in the Disposed state. Callers add their own state checks after it.
        /// </summary>
        protected void CheckClosed()
        {
            if (_state == WriterState.Disposed)
            {
                throw new ObjectDisposedException("The object writing to " + _location + " is closed.");
            }
        }

        /// <summary>
        /// Guard used by all four add methods: rejects disposed, canceled, not yet begun and
        /// completed writers.
        /// </summary>
        protected void CheckAdd()
        {
            CheckClosed();
            if (_state == WriterState.Canceled)
            {
                throw new InvalidOperationException("Writing to location " + _location + " has been canceled.");
            }
            else if (_state == WriterState.NotStarted)
            {
                throw new InvalidOperationException("Writing to location " + _location + " has been initialized with a Begin() call.");
            }
            else if (_state == WriterState.Done)
            {
                throw new InvalidOperationException("Writing to location " + _location + " has already been completed.");
            }
        }

        /// <summary>
        /// The null check and reset let Cancel, a failure and Dispose all reach this after the file
        /// has already been closed.
        /// </summary>
        private void CautiousClose()
        {
            if (_binaryWriter != null)
            {
                _binaryWriter.Close();
                _binaryWriter = null;
            }
        }

        /// <summary>
        /// Closes before deleting so that the handle opened with FileShare.None does not block the
        /// delete; any delete error is swallowed.
        /// </summary>
        private void CautiousCleanup()
        {
            CautiousClose();
            try
            {
                File.Delete(_fileName);
            }
            catch
            {
                //Only cleaning up: all failures are okay
            }
        }

        /// <summary>
        /// Marks the writer Failed and removes the partial file; Write calls this before it
        /// rethrows.
        /// </summary>
        private void WriteFailure()
        {
            _state = WriterState.Failed;
            CautiousCleanup();
        }

        /// <summary>
        /// Accepts one record whose TypeInfo equals the type from SetTypes and writes its named
        /// values as one point.
        /// </summary>
        public void AddItem(IAnyProperty toAdd)
        {
            CheckAdd();

            if (toAdd == null)
            {
                throw new IllegalArgumentException("No data to write");
            }

            if (toAdd == null || !_sourceType.Equals(toAdd.TypeInfo))
            {
                throw new IllegalArgumentException("The IAnyProperty does not contain the right type of object");
            }

            Write(toAdd.GetNamedValues());
        }

        /// <summary>
        /// Builds the TypeInfo of IUniformValuesList over the source .NET type and checks both the
        /// runtime type and the list's member type. Only then does it write each element in order.
        /// </summary>
        public void AddItems(IEnumerable toAdd)
        {
            CheckAdd();

            if (toAdd == null)
            {
                throw new IllegalArgumentException("No data to write");
            }

            TypeInfo expectedListType = TypeInfoFactory.GetTypeInfo(typeof(IUniformValuesList<>).MakeGenericType(_sourceType.DotNetType));
            expectedListType.Parameter = _sourceType;
            if (!expectedListType.DotNetType.IsInstanceOfType(toAdd))
            {
                throw new IllegalArgumentException("The toAdd parameter is not an IUniformValuesList of the expected source type");
            }
            if (!_sourceType.Equals(((IUniformValuesListBase)toAdd).MemberType))
            {
                throw new IllegalArgumentException("The toAdd parameter is not an IUniformValuesList of the expected source type");
            }
            foreach (NVPrimitiveNamedValues toWrite in toAdd)
            {
                Write(toWrite);
            }
        }

        /// <summary>
        /// One record reused for every packed point, created on first use with the default values
        /// of _sourceType. Fields that WritePacked never sets keep those defaults.
        /// </summary>
        private NVPrimitiveNamedValues _streamRecord;

        /// <summary>
        /// Decodes one packed source record, each field at the position given for it, and writes it
        /// as Write does. Fields that SetTypes did not find are not read.
        /// </summary>
        private void WritePacked(byte[] location, int locationAt, byte[] intensity, int intensityAt, byte[] classification, int classificationAt, byte[] color, int colorAt)
        {
            if (_streamRecord == null)
            {
                _streamRecord = NamedValuesBuilder.CreateDefaultPrimitiveNamedValues(_sourceType);
            }
            // Location is three consecutive doubles at +0, +8 and +16 from locationAt, read in
            // machine byte order by BitConverter.
            _streamRecord.SetValueByIndex(_locationInputIndex, new NVDouble3D { X = BitConverter.ToDouble(location, locationAt), Y = BitConverter.ToDouble(location, locationAt + 8), Z = BitConverter.ToDouble(location, locationAt + 16) });
            if (-1 != _intensityInputIndex)
            {
                _streamRecord.SetValueByIndex(_intensityInputIndex, BitConverter.ToUInt16(intensity, intensityAt));
            }
            if (-1 != _classificationInputIndex)
            {
                _streamRecord.SetValueByIndex(_classificationInputIndex, BitConverter.ToInt32(classification, classificationAt));
            }
            if (-1 != _colorInputIndex)
            {
                // Color is three consecutive bytes: red, then green, then blue.
                _streamRecord.SetValueByIndex(_colorInputIndex, new NVRgb { Red = color[colorAt], Green = color[colorAt + 1], Blue = color[colorAt + 2] });
            }
            Write(_streamRecord);
        }

        /// <summary>
        /// Writes the whole records packed in count bytes from offset on, in the layout of the type
        /// given to SetTypes (_sourceSize bytes each, fields at the offsets SetTypes recorded).
        /// </summary>
        public void StreamItems(byte[] buffer, int offset, int count)
        {
            CheckAdd();
            // Steps one record at a time and stops when a whole record no longer fits. For
            // example, with _sourceSize 32, offset 0 and count 100, records start at 0, 32 and 64,
            // and the last 4 bytes are ignored.
            for (int record = offset; record + _sourceSize <= offset + count; record += _sourceSize)
            {
                /// <summary>
                /// Each field's position is the record start plus the offset SetTypes recorded.
                /// Offsets of absent fields stay -1, but WritePacked does not read those fields.
                /// </summary>
                WritePacked(buffer, record + _locationInputOffset, buffer, record + _intensityInputOffset,
                            buffer, record + _classificationInputOffset, buffer, record + _colorInputOffset);
            }
        }

        /// <summary>
        /// Writes count points given as one buffer per field of the type given to SetTypes, in its
        /// field order, each holding that field's packed values one after another.
        /// </summary>
        public void StreamFields(IList<FieldBuffer> fieldBuffers, int count)
        {
            CheckAdd();
            // Position of point i in a field's buffer is that buffer's Offset plus i times the
            // field's packed size; Offset 8, size 2 and i 3 give 14. Absent fields (index -1) map
            // to position 0 and a null buffer, which WritePacked skips. The list is indexed by
            // field index, so it must follow the field order of the source type.
            Func<int, int, int> at = (field, i) => field < 0 ? 0 : fieldBuffers[field].Offset + i * _sourceType.Fields[field].Type.GetBytePackingSize();
            Func<int, byte[]> of = field => field < 0 ? null : fieldBuffers[field].Buffer;
            for (int i = 0; i < count; i++)
            {
                WritePacked(of(_locationInputIndex), at(_locationInputIndex, i), of(_intensityInputIndex), at(_intensityInputIndex, i),
                            of(_classificationInputIndex), at(_classificationInputIndex, i), of(_colorInputIndex), at(_colorInputIndex, i));
            }
        }

        /// <summary>
        /// Turns one record into a LAS point record. It writes three scaled int32 coordinates,
        /// intensity, a zero return byte, classification, a one-byte scan angle, user data and a
        /// two-byte zero, which is 20 bytes in all. Six bytes of color follow when a color field
        /// was found. Any exception marks the writer Failed, deletes the file, is logged and is
        /// rethrown.
        /// </summary>
        private void Write(NVPrimitiveNamedValues toAdd)
        {
            try
            {

                NVDouble3D loc3d = (NVDouble3D)toAdd.GetValueByIndex(_locationInputIndex);

                double x = loc3d.X;
                double y = loc3d.Y;
                double z = loc3d.Z;

                // The first point becomes the offset on all three axes, so it is stored as 0, 0, 0
                // and later points as distances from it.
                if (_firstPointRecord)
                {
                    _minX = x;
                    _maxX = x;
                    _offsetX = x;

                    _minY = y;
                    _maxY = y;
                    _offsetY = y;

                    _minZ = z;
                    _maxZ = z;
                    _offsetZ = z;

                    _firstPointRecord = false;
                }

                Update3DBounds(x, y, z);

                // Example: with offset 100.0, x = 100.123456 gives 0.123456 / 0.00001 = 12345.6,
                // rounded to 12346. At this scale an int32 spans about ±21474.8 units from the
                // first point.
                int iX = (int)Math.Round((x - _offsetX) / _scaleFactor);
                int iY = (int)Math.Round((y - _offsetY) / _scaleFactor);
                int iZ = (int)Math.Round((z - _offsetZ) / _scaleFactor);


                _binaryWriter.Write(iX);
                _binaryWriter.Write(iY);
                _binaryWriter.Write(iZ);

                if (-1 != _intensityInputIndex)
                {
                    ushort intensity = (ushort)toAdd.GetValueByIndex(_intensityInputIndex);
                    _binaryWriter.Write(intensity);
                }
                else
                {
                    // Without an intensity field, every point gets the constructor's default of
                    // 2047.
                    _binaryWriter.Write(_defaultIntensity);
                }

                _binaryWriter.Write((byte)0);               //return number and attributs

                if (-1 != _classificationInputIndex)
                {
                    object value = toAdd.GetValueByIndex(_classificationInputIndex);
                    // Classification may arrive as an ApiEnum, whose Value is used, or as any
                    // value Convert.ToByte accepts.
                    byte classification = Convert.ToByte(value is ApiEnum ? ((ApiEnum)value).Value : value);
                    _binaryWriter.Write(classification);
                }
                else
                {
                    _binaryWriter.Write(_defaultClassification);
                }

                // BinaryWriter's default UTF-8 encoding writes this character as a single zero
                // byte, which keeps the record at 20 bytes.
                char scanAngle = '\0';
                _binaryWriter.Write(scanAngle);             //scan angle rank

                _binaryWriter.Write((byte)0);               //user data, not used

                _binaryWriter.Write((ushort)0);             //unused

                if (-1 != _colorInputIndex)
                {
                    //Attention: RGB values are only 0 - 255 range, short should be somehow normalized to the LAS rgb
                    NVRgb rgb = (NVRgb)toAdd.GetValueByIndex(_colorInputIndex);
                    _binaryWriter.Write((ushort)rgb.Red);
                    _binaryWriter.Write((ushort)rgb.Green);
                    _binaryWriter.Write((ushort)rgb.Blue);
                }

                // Counted only after the full record is written, so a point that throws midway is
                // not counted.
                _numberOfPoints++;
            }
            catch (Exception ex)
            {
                WriteFailure();
                SLog.Fatal(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Writes the public header from the start of the file with zero point count, offsets and
        /// bounds. It then patches the header size and data offset and leaves the stream at the
        /// first point record. Byte positions: system name at 58, day and year at 90, header size
        /// at 94, point count at 107, scale at 131, offsets at 155, and the end at 227.
        /// </summary>
        private void WriteHeaderInformation()
        {
            _binaryWriter.Seek(0, SeekOrigin.Begin);

            //public header block (LAS 1.1, LAS 1.2 and LAS 1.3)
            _binaryWriter.Write(new char[] { 'L', 'A', 'S', 'F' });                         //0
            _binaryWriter.Write((ushort)0);                                                 //4
            _binaryWriter.Write((ushort)0);                                                 //6
            _binaryWriter.Write((uint)0);                                                   //8
            _binaryWriter.Write((ushort)0);                                                 //12
            _binaryWriter.Write((ushort)0);                                                 //14
            _binaryWriter.Write(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 });                     //16

            // Major and minor version bytes: 1 and 2.
            _binaryWriter.Write((byte)1);                                                   //24
            _binaryWriter.Write((byte)2);                                                   //25

            // Two 32-character fields; each char takes one byte under the writer's UTF-8 encoding,
            // so together they span 64 bytes.
            _binaryWriter.Write(new char[32]);
            char[] sysName = new char[32]; sysName[0] = 'p'; sysName[1] = 'c'; sysName[2] = 'E';
            _binaryWriter.Write(sysName);

            // Creation day of year and year come from local time when the file is created.
            _binaryWriter.Write((ushort)DateTime.Now.DayOfYear);
            _binaryWriter.Write((ushort)DateTime.Now.Year);

            long headerSizeStartPos = _binaryWriter.BaseStream.Position;
            // Header size and point-data offset are placeholders patched below. They are followed
            // by zero variable-length records, point format 0 and a record length of 20.
            _binaryWriter.Write((ushort)0);
            _binaryWriter.Write((uint)0);
            _binaryWriter.Write((uint)0);
            _binaryWriter.Write((byte)0);
            _binaryWriter.Write((ushort)20);

            _posNumberOfPoints = _binaryWriter.BaseStream.Position;
            _binaryWriter.Write((uint)0);

            int i = 0;
            while (i++ < 5)
            {
                _binaryWriter.Write((uint)0);      //number of 1st return (ext.) - number of 5th return (ext.)
            }

            _binaryWriter.Write(_scaleFactor);    //x-scale
            _binaryWriter.Write(_scaleFactor);    //y-scale
            _binaryWriter.Write(_scaleFactor);    //z-scale
            _posOffsetX = _binaryWriter.BaseStream.Position;

            _binaryWriter.Write(_offsetX);
            _binaryWriter.Write(_offsetY);
            _binaryWriter.Write(_offsetZ);

            _binaryWriter.Write(_maxX);           //max X
            _binaryWriter.Write(_minX);           //min X
            _binaryWriter.Write(_maxY);           //max Y
            _binaryWriter.Write(_minY);           //min Y
            _binaryWriter.Write(_maxZ);           //max Z
            _binaryWriter.Write(_minZ);           //min Z

            long dataOffsetPos = _binaryWriter.BaseStream.Position;

            // Goes back and writes the end position, 227, as both the header size and the offset
            // to point data, because no variable-length records follow.
            _binaryWriter.BaseStream.Position = headerSizeStartPos;

            _binaryWriter.Write((ushort)dataOffsetPos);
            _binaryWriter.Write((uint)dataOffsetPos);

            // Returns to the end so the first Write appends directly after the header.
            _binaryWriter.BaseStream.Position = dataOffsetPos;
        }

        /// <summary>
        /// Called by End and SyncEnd after the last point. It seeks back into the header to write
        /// the final count, the format change for color, and the offsets and bounds gathered by
        /// Write. With no points, offsets and bounds stay zero. It leaves the stream inside the
        /// header; the state set right after it makes CheckAdd refuse further points.
        /// </summary>
        private void UpdateHeader()
        {
            _binaryWriter.BaseStream.Position = _posNumberOfPoints;
            _binaryWriter.Write(_numberOfPoints);         //number of point records

            //Change data to las 1.2 for using colors, cause unsafe cast to less secure data
            if (-1 != _colorInputIndex)
            {
                // Format 2 adds the 6 color bytes, so the record length becomes 26.
                _binaryWriter.BaseStream.Position = LasConstants.PositionOfPointDataFormat;
                _binaryWriter.Write((byte)2);                   //point data format ID
                _binaryWriter.Write((ushort)26);                //point data record length
            }

            _binaryWriter.BaseStream.Position = _posOffsetX;

            _binaryWriter.Write(_offsetX);
            _binaryWriter.Write(_offsetY);
            _binaryWriter.Write(_offsetZ);

            _binaryWriter.Write(_maxX);           //max X
            _binaryWriter.Write(_minX);           //min X
            _binaryWriter.Write(_maxY);           //max Y
            _binaryWriter.Write(_minY);           //min Y
            _binaryWriter.Write(_maxZ);           //max Z
            _binaryWriter.Write(_minZ);           //min Z
        }

        public TypeInfo InputType
        {
            get
            {
                CheckClosed();
                return (TypeInfo)_sourceType.Clone();
            }
        }

        /// <summary>
        /// Must run while the state is still NotStarted. Color is included when either field list
        /// names it, and the source type must then carry a color field as well; the location field
        /// is always required. Indices and packed offsets are looked up by field name, and absent
        /// intensity, classification or color stay at -1. The return value is
        /// LasConstants.PropertyType, describing what the file stores.
        /// </summary>
        public TypeInfo SetTypes(TypeInfo sourceType, ICollection<FieldDescription> requiredFields,
                                 ICollection<FieldDescription> optionalFields, NVPrimitiveNamedValues defaultValue)
        {
            CheckClosed();
            if (_state != WriterState.NotStarted)
            {
                throw new InvalidOperationException("Types can only be set prior to the stat of writing.");
            }
            ICollection<FieldDescription> allFields = new List<FieldDescription>() { WellKnownFields.Location3DProperty, WellKnownFields.IntensityProperty, LasConstants.ClassificationProperty };
            if (requiredFields != null && requiredFields.Contains(WellKnownFields.ColorProperty))
            {
                allFields.Add(WellKnownFields.ColorProperty);
            }
            if (optionalFields != null && optionalFields.Contains(WellKnownFields.ColorProperty) && !allFields.Contains(WellKnownFields.ColorProperty))
            {
                allFields.Add(WellKnownFields.ColorProperty);
            }
            if (allFields != null && (allFields.Count < 3 || allFields.Count > 4))
            {
                throw new IllegalArgumentException("This writer can only store minimum of three fields and maximum of four fields.");
            }
            if (!allFields.Contains(WellKnownFields.IntensityProperty) && !allFields.Contains(LasConstants.ClassificationProperty))
            {
                throw new IllegalArgumentException("This writer can only store the standard location 3D, intensity and classification fields.");
            }
            if (4 == allFields.Count && !allFields.Contains(WellKnownFields.ColorProperty))
            {
                throw new IllegalArgumentException("This writer can only store the standard location 3D, intensity, classification and color fields.");
            }
            if (sourceType == null)
            {
                throw new ArgumentNullException("souceType");
            }
            if (sourceType.Fields == null)
            {
                throw new IllegalArgumentException("The sourceType parameter must contain field specifiers.");
            }
            if (!sourceType.Fields.Contains(WellKnownFields.Location3DProperty))
            {
                throw new IllegalArgumentException("This writer requires that sourceType parameter contain the standard location field.");
            }
            if (allFields.Contains(WellKnownFields.ColorProperty) && !sourceType.Fields.Contains(WellKnownFields.ColorProperty))
            {
                throw new IllegalArgumentException("The source data must contain the standard intensity, classification and color field");
            }

            //Determine the offsets/indices of the fields
            _locationInputIndex = sourceType.GetIndexOfName((Identifier)"PointCloudEngine.Property.Location3D");
            _locationInputOffset = sourceType.GetBytePackingOffsetByIndex(_locationInputIndex);
            _intensityInputIndex = sourceType.GetIndexOfName((Identifier)"PointCloudEngine.Property.Intensity");
            if (-1 != _intensityInputIndex)
            {
                _intensityInputOffset = sourceType.GetBytePackingOffsetByIndex(_intensityInputIndex);
            }
            _classificationInputIndex = sourceType.GetIndexOfName((Identifier)LasConstants.ClassificationPropertyName);
            if (-1 != _classificationInputIndex)
            {
                _classificationInputOffset = sourceType.GetBytePackingOffsetByIndex(_classificationInputIndex);
            }
            _colorInputIndex = sourceType.GetIndexOfName((Identifier)"PointCloudEngine.Property.Color");
            if (-1 != _colorInputIndex)
            {
                _colorInputOffset = sourceType.GetBytePackingOffsetByIndex(_colorInputIndex);
            }
            _sourceType = sourceType;
            _sourceSize = sourceType.GetBytePackingSize();
            return (TypeInfo)LasConstants.PropertyType.Clone();
        }

        public NVStoredType StoredType
        {
            get
            {
                CheckClosed();
                return (NVStoredType)LasConstants.StoredType.Clone();
            }
        }

        /// <summary>
        /// Widens the running bounds. Because the first point seeds them, min and max bracket every
        /// point written.
        /// </summary>
        private void Update3DBounds(double x, double y, double z)
        {
            if (x < _minX)
            {
                _minX = x;
            }
            if (x > _maxX)
            {
                _maxX = x;
            }

            if (y < _minY)
            {
                _minY = y;
            }
            if (y > _maxY)
            {
                _maxY = y;
            }

            if (z < _minZ)
            {
                _minZ = z;
            }
            if (z > _maxZ)
            {
                _maxZ = z;
            }
        }

        /// <summary>
        /// User metadata is not supported. Creating, reading or setting a field raises after the
        /// closed check, and the metadata properties return empty collections.
        /// </summary>
        public void CreateUserMetadataField(Identifier fieldName, TypeInfo fieldType, object fieldValue)
        {
            CheckClosed();
            throw new OperationNotDefinedException("This object does not support user metadata");
        }

        public object GetUserMetadataField(Identifier field)
        {
            CheckClosed();
            throw new NoSuchIdentifierException("This object does not support user metadata");
        }

        public bool HasMutableUserMetadata
        {
            get
            {
                CheckClosed();
                return false;
            }
        }

        public NVElementaryNamedValues IntrinsicMetadata
        {
            get
            {
                CheckClosed();
                return new NVElementaryNamedValues();
            }
        }

        public void SetUserMetadataField(Identifier field, object fieldValue)
        {
            CheckClosed();
            throw new OperationNotDefinedException("This object does not support user metadata");
        }

        public NVElementaryNamedValues UserMetadata
        {
            get
            {
                CheckClosed();
                return new NVElementaryNamedValues();
            }
        }

        public Identifier Location
        {
            get
            {
                CheckClosed();
                return _location;
            }
        }

        public TransactionSupportType TransactionSupportType
        {
            get
            {
                CheckClosed();
                return TransactionSupportType.STS_BATCHED;
            }
        }

        /// <summary>
        /// Valid only in NotStarted, so SetTypes and SetOptions must come before it; a second call
        /// raises.
        /// </summary>
        public void Begin()
        {
            CheckClosed();
            if (_state != WriterState.NotStarted)
            {
                throw new InvalidOperationException("Begin can only be called once and must be called before Dispose().");
            }
            _state = WriterState.Writing;
        }

        /// <summary>
        /// Allowed only while writing in either mode. It moves to Canceled and closes and deletes
        /// the partial file, after which CheckAdd refuses more points.
        /// </summary>
        public void Cancel()
        {
            CheckClosed();
            if (_state != WriterState.Writing && _state != WriterState.SyncWriting)
            {
                throw new InvalidOperationException("Cancel can only be called after [Sync]Begin() and before [Sync]End() or Dispose().");
            }
            if (_state == WriterState.Failed)
            {
                throw new InvalidOperationException("The write process has failed.");
            }
            _state = WriterState.Canceled;
            CautiousCleanup();
        }

        /// <summary>
        /// Finishes a batch opened by Begin: patches the header, marks Done and closes the file. A
        /// close failure is not thrown but reported through the returned monitor; otherwise the
        /// monitor is set done with the file's location and name.
        /// </summary>
        public IVProgressMonitor End()
        {
            CheckClosed();
            if (_state != WriterState.Writing)
            {
                throw new InvalidOperationException("End can only be called after Begin() and before Cancel() or Dispose().");
            }
            if (_state == WriterState.Failed)
            {
                throw new InvalidOperationException("The write process has failed.");
            }
            UpdateHeader();
            _state = WriterState.Done;
            ProgressMonitor progressMonitor = new ProgressMonitor();
            try
            {
                _binaryWriter.Close();
                progressMonitor.SetDone(new Properties3D(_location, _fileName));
            }
            catch (Exception ex)
            {
                progressMonitor.SetFailed(ex);
            }
            // Set to null whether or not Close threw, so Dispose will not delete the ended file.
            _binaryWriter = null;
            return new LocalProgressMonitor(progressMonitor);
        }

        /// <summary>
        /// Accepts options only before writing starts; the options themselves are not read.
        /// </summary>
        public void SetOptions(NVNamedValues options)
        {
            CheckClosed();
            if (_state != WriterState.NotStarted)
            {
                throw new InvalidOperationException("Options can only be set prior to the stat of writing.");
            }
        }

        /// <summary>
        /// Runs only if Dispose was not called, and deletes the file when it is still open, as
        /// Dispose does.
        /// </summary>
        ~Writer()
        {
            if (_state != WriterState.Disposed)
            {
                _state = WriterState.Disposed;
                Dispose(false);
            }
        }

        /// <summary>
        /// Deletes the output only while the BinaryWriter is still open, that is for a writer that
        /// was never ended, canceled or failed; an ended file is kept.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (_binaryWriter != null)
            {
                CautiousCleanup();
            }
        }

        /// <summary>
        /// After the first call, repeated calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_state != WriterState.Disposed)
            {
                _state = WriterState.Disposed;
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// No intrinsic metadata can be computed, so this list is empty and
        /// ComputeIntrinsicMetadata always throws.
        /// </summary>
        public ICollection<FieldDescription> ComputableIntrinsicMetadataFields
        {
            get { return new FieldDescription[0]; }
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
        /// <summary>
        /// Monitor handed out by SyncBegin and completed by SyncEnd.
        /// </summary>
        private ProgressMonitor _syncProgressMonitor;

        /// <summary>
        /// Alternative to Begin: enters SyncWriting and returns a monitor that SyncEnd later marks
        /// done or failed.
        /// </summary>
        public IVProgressMonitor SyncBegin()
        {
            CheckClosed();
            if (_state != WriterState.NotStarted)
            {
                throw new InvalidOperationException("Begin can only be called once and must be called before Dispose().");
            }
            _state = WriterState.SyncWriting;
            _syncProgressMonitor = new ProgressMonitor();
            return new LocalProgressMonitor(_syncProgressMonitor);
        }

        /// <summary>
        /// Same finishing steps as End, but it reports through the monitor from SyncBegin and
        /// returns nothing. End cannot finish a SyncBegin batch because End requires the Writing
        /// state.
        /// </summary>
        public void SyncEnd()
        {
            CheckClosed();
            if (_state != WriterState.SyncWriting)
            {
                throw new InvalidOperationException("End can only be called after SyncBegin() and before Cancel() or Dispose().");
            }
            if (_state == WriterState.Failed)
            {
                throw new InvalidOperationException("The write process has failed.");
            }
            UpdateHeader();
            _state = WriterState.Done;

            try
            {
                _binaryWriter.Close();
                _syncProgressMonitor.SetDone(new Properties3D(_location, _fileName));
            }
            catch (Exception ex)
            {
                _syncProgressMonitor.SetFailed(ex);
            }
            _binaryWriter = null;

        }
    }
}
