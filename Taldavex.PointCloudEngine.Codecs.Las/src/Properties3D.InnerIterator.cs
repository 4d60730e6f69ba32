/*
 * Provides the shared cursor logic for iterators over a LAS file's point records, each reading
 * through its own read-only file stream opened at the start of the point data. Every public batch
 * read goes through ReadPreamble, which rejects use after Close or after the parent is disposed
 * and caps the request at the points left. The subclass then reads that many records and must
 * advance NoOfPointsRead once per record, since capping and HasNext both compare it with the point
 * count.
 */
using System;
using System.Collections;
using System.IO;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Core.Utilities;

namespace Taldavex.PointCloudEngine.Codecs.Las
{
    internal partial class Properties3D
    {
        private abstract class InnerIterator : IRemoteUniformIterator
        {
            private readonly long _noOfPoints;
            private long _noOfPointsRead;
            protected readonly Properties3D _parent;
            private readonly BinaryReader _binaryReader;
            private bool _isClosed;

            protected abstract void FillNext(IUniformValuesListBase blanksToFill, int count);
            protected abstract byte[] GetNextBytes(ReadSize size);
            protected abstract object GetOne();
            protected abstract IEnumerable GetMulti(int numberOfRecords);

            private long NoOfPoints
            {
                get { return _noOfPoints; }
            }

            protected long NoOfPointsRead
            {
                get { return _noOfPointsRead; }
                set { _noOfPointsRead = value; }
            }

            protected BinaryReader Deserializer
            {
                get { return _binaryReader; }
            }

            /// <summary>
            /// Closing the iterator is checked first, without locking; the parent's disposed flag
            /// is then read under the parent's lock, the same lock Dispose takes when it sets the
            /// flag.
            /// </summary>
            private void CheckStatus()
            {
                if (_isClosed)
                    throw new ObjectDisposedException("Iterator for " + _parent._location);
                lock (_parent._lock)
                {
                    _parent.CheckDisposed();
                }
            }

            /// <summary>
            /// Caps the request at the points remaining. Example: with 100 points, 95 already read
            /// and a request for 10, the result is 5 records and 5 × the record's packing size in bytes.
            /// </summary>
            private ReadSize GetReadSize(int count)
            {
                // The byte size is based on this file's packing size, so it includes color only
                // when the file has it.
                int totalSize = count * _parent._propertyType.GetBytePackingSize();
                if (NoOfPoints < (NoOfPointsRead + count))
                {
                    totalSize = (int)(NoOfPoints - NoOfPointsRead) * _parent._propertyType.GetBytePackingSize();
                    count = (int)(NoOfPoints - NoOfPointsRead);
                }
                return new ReadSize(count, totalSize);
            }

            private ReadSize ReadPreamble(int count)
            {
                CheckStatus();
                return GetReadSize(count);
            }

            protected InnerIterator(Properties3D parent, long noOfPoints, uint pointDataRecordPosition)
            {
                _isClosed = false;
                _parent = parent;
                // Each iterator has its own stream, so several iterators on one file keep separate
                // positions; FileShare.Read lets other readers open the file at the same time.
                _binaryReader = new BinaryReader(new FileStream(_parent._fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read));
                _noOfPoints = noOfPoints;
                // Later reads assume the stream starts at the first record; Location3DIterator
                // relies on this because it never seeks to a record by its index.
                _binaryReader.BaseStream.Position = pointDataRecordPosition;
            }

            #region IRemoteUniformIterator Members

            public int FillNext(IUniformValuesListBase blanksToFill)
            {
                // When no points remain the count is capped to zero, nothing is filled and 0 is
                // returned; a list of 10 with 4 points left fills only its first 4 entries.
                int numberOfRecords = ReadPreamble(blanksToFill.Count).NumberOfRecords;
                FillNext(blanksToFill, numberOfRecords);
                return numberOfRecords;
            }

            public byte[] GetNextBytes(int count)
            {
                return GetNextBytes(ReadPreamble(count));
            }

            public IEnumerable GetMultiNext(int count)
            {
                return GetMulti(ReadPreamble(count).NumberOfRecords);
            }

            #endregion

            #region IRemoteIterator Members

            public object GetNext()
            {
                // HasNext also runs the closed and disposed checks, so a single-value read fails
                // the same way as a batch read.
                if (HasNext)
                    return GetOne();
                throw new IteratorOutOfRangeException("Iterator for \"" + _parent.Location +
                                                      "\" has gone past the end of the available data.");
            }

            public bool HasNext
            {
                get
                {
                    CheckStatus();
                    return NoOfPointsRead < NoOfPoints;
                }
            }

            #endregion

            #region IRemoteCloseable Members

            public void Close()
            {
                _isClosed = true;
                _binaryReader.Close();
            }

            #endregion
        }
    }
}
