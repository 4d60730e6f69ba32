// Stand-in for the point cloud engine (not available here): the packed point records behind every container, written from the callers' needs.
using System;
using System.Collections.Generic;
using System.Linq;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Tuples;
using LeicaGeosystems.PointCloudEngine.Images;

namespace LeicaGeosystems.PointCloudEngine.PointClouds.Data
{
    /// <summary>
    /// Records of one type packed back to back with no padding (Location3D 24 bytes, Intensity 2, Color 3, ApiEnum 4).
    /// </summary>
    public sealed class PointTable
    {
        public PointTable(IList<FieldDescription> fields, byte[] data)
        {
            Type = TypeInfoFactory.GetTypeInfo(typeof(NVPrimitiveNamedValuesEx));
            foreach (var field in fields)
            {
                Type.AddField(field);
            }
            RecordSize = Type.GetBytePackingSize();
            Data = data ?? new byte[0];
            Count = RecordSize == 0 ? 0 : Data.Length / RecordSize;
        }

        public TypeInfo Type { get; private set; }
        public int RecordSize { get; private set; }
        public long Count { get; private set; }
        public byte[] Data { get; private set; }

        /// <summary>Byte offset of the field inside a record, or -1.</summary>
        public int OffsetOf(FieldDescription field)
        {
            var index = Type.GetIndexOfName(field.Name);
            return index < 0 ? -1 : Type.GetBytePackingOffsetByIndex(index);
        }

        public int LocationOffset { get { return OffsetOf(WellKnownFields.Location3DProperty); } }

        public double Coordinate(long row, int locationOffset, int axis)
        {
            return BitConverter.ToDouble(Data, (int)(row * RecordSize) + locationOffset + 8 * axis);
        }

        /// <summary>A field packed as a 1, 2, 4 or 8 byte integer (2 bytes are signed, as the callers read intensity as short).</summary>
        public static long ReadInteger(byte[] data, int offset, int size)
        {
            switch (size)
            {
                case 1: return data[offset];
                case 2: return BitConverter.ToInt16(data, offset);
                case 4: return BitConverter.ToInt32(data, offset);
                default: return BitConverter.ToInt64(data, offset);
            }
        }

        public static void WriteInteger(byte[] data, int offset, int size, long value)
        {
            for (var i = 0; i < size; i++)
            {
                data[offset + i] = (byte)(value >> (8 * i));
            }
        }

        /// <summary>The packed bytes of one value of the field's type.</summary>
        public static byte[] Pack(TypeInfo type, object value)
        {
            var bytes = new byte[type.GetBytePackingSize()];
            var location = value as NVDouble3D;
            var color = value as NVRgb;
            if (location != null)
            {
                BitConverter.GetBytes(location.X).CopyTo(bytes, 0);
                BitConverter.GetBytes(location.Y).CopyTo(bytes, 8);
                BitConverter.GetBytes(location.Z).CopyTo(bytes, 16);
            }
            else if (color != null)
            {
                bytes[0] = color.Red;
                bytes[1] = color.Green;
                bytes[2] = color.Blue;
            }
            else if (value is double || value is float)
            {
                BitConverter.GetBytes(Convert.ToDouble(value)).CopyTo(bytes, 0);
            }
            else
            {
                WriteInteger(bytes, 0, bytes.Length, value is ApiEnum ? ((ApiEnum)value).Value : Convert.ToInt64(value));
            }
            return bytes;
        }

        /// <summary>One packed value as the object of the field's type.</summary>
        public static object Unpack(TypeInfo type, byte[] data, int offset)
        {
            var t = type.DotNetType;
            if (t == typeof(NVDouble3D))
            {
                return new NVDouble3D { X = BitConverter.ToDouble(data, offset), Y = BitConverter.ToDouble(data, offset + 8), Z = BitConverter.ToDouble(data, offset + 16) };
            }
            if (t == typeof(NVRgb))
            {
                return new NVRgb { Red = data[offset], Green = data[offset + 1], Blue = data[offset + 2] };
            }
            if (t == typeof(double))
            {
                return BitConverter.ToDouble(data, offset);
            }
            var size = type.GetBytePackingSize();
            var integer = ReadInteger(data, offset, size);
            if (integer < 0 && (t == typeof(ushort) || t == typeof(uint)))
            {
                integer += 1L << (8 * size);
            }
            return t == typeof(ApiEnum) ? (object)new ApiEnum((int)integer) : Convert.ChangeType(integer, t);
        }

        /// <summary>The record at the row as named values of the table's type.</summary>
        public NVPrimitiveNamedValuesEx GetNamedValues(long row)
        {
            var values = (NVPrimitiveNamedValuesEx)NamedValuesBuilder.CreateDefaultPrimitiveNamedValues(Type);
            var offset = (int)(row * RecordSize);
            for (var i = 0; i < Type.Fields.Count; i++)
            {
                values.SetValueByIndex(i, Unpack(Type.Fields[i].Type, Data, offset + Type.GetBytePackingOffsetByIndex(i)));
            }
            return values;
        }

        /// <summary>The given rows with the given fields, in that order; a field the table lacks is zero.</summary>
        public PointTable Select(IList<FieldDescription> fields, IList<long> rows)
        {
            var offsets = fields.Select(OffsetOf).ToArray();
            var sizes = fields.Select(f => f.Type.GetBytePackingSize()).ToArray();
            var size = sizes.Sum();
            var data = new byte[rows.Count * size];
            for (var r = 0; r < rows.Count; r++)
            {
                var source = (int)(rows[r] * RecordSize);
                var target = r * size;
                for (var f = 0; f < offsets.Length; target += sizes[f], f++)
                {
                    if (offsets[f] >= 0)
                    {
                        Buffer.BlockCopy(Data, source + offsets[f], data, target, sizes[f]);
                    }
                }
            }
            return new PointTable(fields, data);
        }

        public IList<long> AllRows()
        {
            var rows = new long[Count];
            for (long i = 0; i < Count; i++)
            {
                rows[i] = i;
            }
            return rows;
        }
    }
}
