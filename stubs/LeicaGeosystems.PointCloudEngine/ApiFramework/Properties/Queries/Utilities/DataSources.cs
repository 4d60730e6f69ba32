// Stand-in for the point cloud engine (not available here): query results read as .NET value types, written from their callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using LeicaGeosystems.ApiFramework.Properties.Queries;
using LeicaGeosystems.PointCloudEngine.PointClouds.Queries.Utilities;

namespace LeicaGeosystems.ApiFramework.Properties.Queries.Utilities
{
    public abstract class ValueTypePropertyDataSource<T> : IEnumerable<T>, IDisposable where T : struct
    {
        public abstract IEnumerator<T> GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public virtual void Dispose() { }
    }

    /// <summary>The records of a query, each read as a T laid out like the packed record (fields in order, no padding).</summary>
    public class BasicValueTypePropertyDataSource<T> : ValueTypePropertyDataSource<T> where T : struct
    {
        private readonly IRQuery _query;

        public BasicValueTypePropertyDataSource(IRQuery query, int cacheSize) { _query = query; }

        public override IEnumerator<T> GetEnumerator()
        {
            var table = ((PointQuery)_query).Run();
            var value = new byte[Math.Max(Unsafe.SizeOf<T>(), table.RecordSize)];
            var size = Math.Min(Marshal.SizeOf<T>(), table.RecordSize);
            for (long row = 0; row < table.Count; row++)
            {
                Array.Clear(value, 0, value.Length);
                Buffer.BlockCopy(table.Data, (int)(row * table.RecordSize), value, 0, size);
                yield return MemoryMarshal.Read<T>(value);
            }
        }
    }
}
