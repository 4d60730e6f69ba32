// Stand-in for the point cloud engine (not available here), written from its callers: iterators, packed streams, field buffers.
using System;
using System.Collections.Generic;
using LeicaGeosystems.ApiFramework.Core.Utilities;

namespace LeicaGeosystems.ApiFramework.Core
{
    public interface IVUniformIterator<T> : IDisposable
    {
        TypeInfo MemberType { get; }
        bool HasNext { get; }
        T GetNext();
        IUniformValuesList<T> GetMultiNext(int count);
        int FillNext(IUniformValuesListBase blanksToFill);
        byte[] GetNextBytes(int count);
        PropertyStream GetStream();
        void Close();
    }

    /// <summary>One field's values, packed one after another from Offset on.</summary>
    public class FieldBuffer
    {
        public FieldBuffer(byte[] buffer, int offset)
        {
            Buffer = buffer;
            Offset = offset;
        }

        public byte[] Buffer { get; }
        public int Offset { get; }
    }

    /// <summary>
    /// The packed records of an iterator as a stream of bytes. Records are fetched whole; Read may
    /// return fewer bytes than asked and returns 0 at the end. Disposing closes the iterator.
    /// </summary>
    public class PropertyStream : IDisposable
    {
        private readonly IRemoteUniformIterator _source;
        private readonly TypeInfo _recordType;
        private readonly int _recordSize;
        private byte[] _pending = new byte[0];
        private int _pendingPos;

        public PropertyStream(IRemoteUniformIterator source, TypeInfo recordType)
        {
            _source = source;
            _recordType = recordType;
            _recordSize = recordType.GetBytePackingSize();
        }

        private bool Fill(int records)
        {
            if (_pendingPos < _pending.Length) return true;
            _pending = _source.GetNextBytes(Math.Max(1, records));
            _pendingPos = 0;
            return _pending.Length > 0;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            if (count <= 0 || !Fill(count / _recordSize)) return 0;
            int n = Math.Min(count, _pending.Length - _pendingPos);
            Array.Copy(_pending, _pendingPos, buffer, offset, n);
            _pendingPos += n;
            return n;
        }

        /// <summary>
        /// Reads up to maxRecords whole records and splits them into one buffer per field of the record
        /// type, in field order. Returns the number of records read, 0 at the end.
        /// </summary>
        public int Read(IList<FieldBuffer> fieldBuffers, int maxRecords)
        {
            var record = new byte[_recordSize];
            int records = 0;
            for (; records < maxRecords; records++)
            {
                int got = 0;
                for (int n; got < _recordSize && (n = Read(record, got, _recordSize - got)) > 0;) got += n;
                if (got < _recordSize) break;
                for (int f = 0, fieldOffset = 0; f < _recordType.Fields.Count; f++)
                {
                    int size = _recordType.Fields[f].Type.GetBytePackingSize();
                    Array.Copy(record, fieldOffset, fieldBuffers[f].Buffer, fieldBuffers[f].Offset + records * size, size);
                    fieldOffset += size;
                }
            }
            return records;
        }

        public void Dispose() { _source.Close(); }
    }
}
