// Stand-in for the point cloud engine (not available here): an opened point cloud (file, extension, augmented cloud or group), written from its callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Core.Utilities;
using LeicaGeosystems.ApiFramework.Properties;
using LeicaGeosystems.ApiFramework.Tuples;

namespace LeicaGeosystems.PointCloudEngine.PointClouds.Data
{
    /// <summary>
    /// A point cloud held as a PointTable. It remembers which records the visualization and cache-loading queries
    /// brought into memory (the cache), and writes changes of a field back to the file that owns the field.
    /// </summary>
    internal class PointContainer : MarshalByRefObject, IRProperties3D, IRMutablePropertyContainer
    {
        private static readonly ConditionalWeakTable<object, PointContainer> SForeign = new ConditionalWeakTable<object, PointContainer>();
        private readonly Func<PointTable> _load;
        private PointTable _table;
        private int[] _cached;
        private NVElementaryNamedValuesEx _metadata;

        internal PointContainer(Identifier location, Func<PointTable> load)
        {
            Location = location;
            _load = load;
        }

        internal readonly object Lock = new object();

        /// <summary>Writes the table back to the container's file after a change (null: kept in memory).</summary>
        internal Action<PointContainer> Save { get; set; }

        /// <summary>The containers whose columns this one joins (an augmented cloud); changes go on to them.</summary>
        internal IList<PointContainer> Members { get; set; }

        internal PointTable Table
        {
            get
            {
                lock (Lock)
                {
                    if (_table == null)
                    {
                        _table = _load();
                        _cached = new int[_table.Count];
                    }
                    return _table;
                }
            }
        }

        /// <summary>Our container, or one reading the records of another engine's container (e.g. a codec's) once.</summary>
        internal static PointContainer Of(IRPropertyContainer container)
        {
            var own = container as PointContainer;
            return own ?? SForeign.GetValue(container, c => new PointContainer(((IRLocated)c).Location, () => ReadAll((IRPropertyContainer)c)));
        }

        private static PointTable ReadAll(IRPropertyContainer container)
        {
            var type = container.PropertyType;
            var data = new System.IO.MemoryStream();
            using (var iterator = container.GetProperties())
            using (var stream = iterator.GetStream())
            {
                var buffer = new byte[1 << 16];
                for (int n; (n = stream.Read(buffer, 0, buffer.Length)) > 0;)
                {
                    data.Write(buffer, 0, n);
                }
            }
            return new PointTable(type.Fields, data.ToArray());
        }

        internal bool IsCached(long row) { return Volatile.Read(ref _cached[row]) > 0; }

        /// <summary>Counts the rows into the cache (or, with -1, out of it); a row stays cached while any holder keeps it.</summary>
        internal void MarkCached(IEnumerable<long> rows, int change = 1)
        {
            var cached = _cached;
            foreach (var row in rows)
            {
                Interlocked.Add(ref cached[row], change);
            }
        }

        /// <summary>Sets the field of the rows to the packed value and keeps the change.</summary>
        internal void Mutate(IList<long> rows, FieldDescription field, byte[] value)
        {
            lock (Lock)
            {
                var table = Table;
                var offset = table.OffsetOf(field);
                if (offset < 0)
                {
                    throw new ArgumentException("No field " + field.Name + " in " + Location, "field");
                }
                foreach (var row in rows)
                {
                    Buffer.BlockCopy(value, 0, table.Data, (int)(row * table.RecordSize) + offset, value.Length);
                }
            }
            foreach (var member in (Members ?? new PointContainer[0]).Where(m => m.Table.OffsetOf(field) >= 0))
            {
                member.Mutate(rows, field, value);
            }
            if (Save != null)
            {
                Save(this);
            }
        }

        /// <summary>Record count, bounding box and (with an intensity field) intensity bounds.</summary>
        private NVElementaryNamedValuesEx ComputeMetadata()
        {
            var table = Table;
            var metadata = new NVElementaryNamedValuesEx(TypeInfoFactory.GetTypeInfo(typeof(NVElementaryNamedValuesEx)));
            metadata.AddField("Standard.Metadata.RecordCount", TypeInfoFactory.GetTypeInfo(typeof(long)), table.Count);
            var location = table.LocationOffset;
            if (location >= 0 && table.Count > 0)
            {
                var min = new double[] { double.MaxValue, double.MaxValue, double.MaxValue };
                var max = new double[] { double.MinValue, double.MinValue, double.MinValue };
                for (long row = 0; row < table.Count; row++)
                {
                    for (var axis = 0; axis < 3; axis++)
                    {
                        var value = table.Coordinate(row, location, axis);
                        min[axis] = Math.Min(min[axis], value);
                        max[axis] = Math.Max(max[axis], value);
                    }
                }
                var box = new NVBox3D
                {
                    Min = new NVDouble3D { X = min[0], Y = min[1], Z = min[2] },
                    Max = new NVDouble3D { X = max[0], Y = max[1], Z = max[2] }
                };
                metadata.AddField("PointCloudEngine.Metadata.BoundingBox", TypeInfoFactory.GetTypeInfo(typeof(NVBox3D)), box);
            }
            var intensity = table.OffsetOf(WellKnownFields.IntensityProperty);
            if (intensity >= 0 && table.Count > 0)
            {
                long low = long.MaxValue, high = long.MinValue;
                for (long row = 0; row < table.Count; row++)
                {
                    var value = PointTable.ReadInteger(table.Data, (int)(row * table.RecordSize) + intensity, 2);
                    low = Math.Min(low, value);
                    high = Math.Max(high, value);
                }
                metadata.AddField("PointCloudEngine.Metadata.IntensityBounds", TypeInfoFactory.GetTypeInfo(typeof(NVBounds)), new NVBounds((short)low, (short)high));
            }
            return metadata;
        }

        #region The engine's container interfaces

        public Identifier Location { get; private set; }

        public Identifier MasterLocation { get { return Location; } }

        public TypeInfo PropertyType { get { return (TypeInfo)Table.Type.Clone(); } }

        public NVElementaryNamedValues IntrinsicMetadata
        {
            get
            {
                lock (Lock)
                {
                    return _metadata ?? (_metadata = ComputeMetadata());
                }
            }
        }

        public IVUniformIterator<NVPrimitiveNamedValuesEx> GetProperties()
        {
            var table = Table;
            return TableIterator.Create(table, table.AllRows(), table.GetNamedValues);
        }

        public IVUniformIterator<NVDouble3D> GetLocation3DIterator()
        {
            var table = Table.Select(new[] { WellKnownFields.Location3DProperty }, Table.AllRows());
            return TableIterator.Create(table, table.AllRows(), row => (NVDouble3D)PointTable.Unpack(WellKnownFields.Location3DProperty.Type, table.Data, (int)(row * table.RecordSize)));
        }

        public IRBatchPropertyMutator GetBatchPropertyMutator() { return new BatchPropertyMutator(this); }

        public object Clone() { return MemberwiseClone(); }

        public void Dispose() { }

        #endregion
    }

    /// <summary>Serves rows of a table as packed bytes or as objects, through the engine's iterator.</summary>
    internal static class TableIterator
    {
        internal static IVUniformIterator<T> Create<T>(PointTable table, IList<long> rows, Func<long, T> decode)
        {
            var memberType = typeof(T) == typeof(NVPrimitiveNamedValuesEx) ? table.Type : TypeInfoFactory.GetTypeInfo(typeof(T));
            return new LocalUniformIterator<T>(memberType, new TableIterator<T>(table, rows, decode, memberType));
        }
    }

    internal class TableIterator<T> : IRemoteUniformIterator
    {
        private readonly PointTable _table;
        private readonly IList<long> _rows;
        private readonly Func<long, T> _decode;
        private readonly TypeInfo _memberType;
        private int _next;

        internal TableIterator(PointTable table, IList<long> rows, Func<long, T> decode, TypeInfo memberType)
        {
            _table = table;
            _rows = rows;
            _decode = decode;
            _memberType = memberType;
        }

        public bool HasNext { get { return _next < _rows.Count; } }

        private IList<long> Take(int count)
        {
            var rows = _rows.Skip(_next).Take(Math.Max(0, Math.Min(count, _rows.Count - _next))).ToList();
            _next += rows.Count;
            return rows;
        }

        public object GetNext()
        {
            if (!HasNext)
            {
                throw new IteratorOutOfRangeException("The iterator has gone past the end of the available data.");
            }
            return _decode(_rows[_next++]);
        }

        public IEnumerable GetMultiNext(int count)
        {
            var rows = Take(count);
            var values = new UniformValuesList<T>(_memberType, rows.Count);
            values.AddRange(rows.Select(_decode));
            return values;
        }

        public int FillNext(IUniformValuesListBase blanksToFill)
        {
            var list = (IList)blanksToFill;
            var rows = Take(blanksToFill.Count);
            for (var i = 0; i < rows.Count; i++)
            {
                list[i] = _decode(rows[i]);
            }
            return rows.Count;
        }

        public byte[] GetNextBytes(int count)
        {
            var rows = Take(count);
            var bytes = new byte[rows.Count * _table.RecordSize];
            for (var i = 0; i < rows.Count; i++)
            {
                Buffer.BlockCopy(_table.Data, (int)(rows[i] * _table.RecordSize), bytes, i * _table.RecordSize, _table.RecordSize);
            }
            return bytes;
        }

        public void Close() { _next = _rows.Count; }
    }
}
