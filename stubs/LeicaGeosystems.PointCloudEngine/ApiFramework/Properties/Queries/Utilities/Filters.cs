// Stand-in for the point cloud engine (not available here): query filters on record fields, written from their callers.
using System;
using System.Collections.Generic;
using System.Linq;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.PointCloudEngine.PointClouds.Data;

namespace LeicaGeosystems.ApiFramework.Properties.Queries.Utilities
{
    /// <summary>A filter: tells for each record of a table whether a query keeps it.</summary>
    public interface IFilterBuilder
    {
        Func<long, bool> Compile(PointTable table);
    }

    /// <summary>A filter in the form a batch mutator takes.</summary>
    public sealed class NVFilter
    {
        internal NVFilter(IFilterBuilder filter) { Filter = filter; }
        internal IFilterBuilder Filter { get; private set; }
    }

    /// <summary>A list of filters combined by the subclass; compares by value.</summary>
    public abstract class FilterListBase : IFilterBuilder
    {
        protected readonly List<IFilterBuilder> Filters = new List<IFilterBuilder>();

        public void Add(IFilterBuilder filter) { Filters.Add(filter); }

        public NVFilter ToNVFilter() { return new NVFilter(this); }

        public abstract Func<long, bool> Compile(PointTable table);

        protected Func<long, bool>[] CompileAll(PointTable table) { return Filters.Select(f => f.Compile(table)).ToArray(); }

        public override bool Equals(object obj)
        {
            var other = obj as FilterListBase;
            return other != null && other.GetType() == GetType() && other.Filters.SequenceEqual(Filters);
        }

        public override int GetHashCode() { return Filters.Count; }
    }

    /// <summary>Keeps a record that any of its filters keeps.</summary>
    public class FilterBooleanUnion : FilterListBase
    {
        public override Func<long, bool> Compile(PointTable table)
        {
            var all = CompileAll(table);
            return row => all.Any(f => f(row));
        }
    }

    /// <summary>Keeps a record that all of its filters keep.</summary>
    public class FilterBooleanIntersection : FilterListBase
    {
        public FilterBooleanIntersection() { }
        public FilterBooleanIntersection(IFilterBuilder filter) { Add(filter); }

        public override Func<long, bool> Compile(PointTable table)
        {
            var all = CompileAll(table);
            return row => all.All(f => f(row));
        }
    }

    /// <summary>Keeps a record that its filter drops.</summary>
    public class FilterBooleanNegation : IFilterBuilder
    {
        private readonly IFilterBuilder _filter;

        public FilterBooleanNegation(IFilterBuilder filter) { _filter = filter; }

        public Func<long, bool> Compile(PointTable table)
        {
            var inner = _filter.Compile(table);
            return row => !inner(row);
        }

        public override bool Equals(object obj)
        {
            var other = obj as FilterBooleanNegation;
            return other != null && Equals(other._filter, _filter);
        }

        public override int GetHashCode() { return _filter.GetHashCode() ^ 1; }
    }

    /// <summary>Base of the filters on one integer-packed field (short, ApiEnum ...); a record without the field is dropped.</summary>
    public abstract class FieldFilter<T> : IFilterBuilder
    {
        private readonly FieldDescription _field;

        protected FieldFilter(FieldDescription field) { _field = field; }

        protected static long Key(T value) { return value is ApiEnum ? ((ApiEnum)(object)value).Value : Convert.ToInt64(value); }

        protected abstract bool Keeps(long value);

        public Func<long, bool> Compile(PointTable table)
        {
            var offset = table.OffsetOf(_field);
            var size = _field.Type.GetBytePackingSize();
            if (offset < 0)
            {
                return row => false;
            }
            return row => Keeps(PointTable.ReadInteger(table.Data, (int)(row * table.RecordSize) + offset, size));
        }
    }

    /// <summary>Keeps min &lt;= value &lt;= max.</summary>
    public class FilterByRange<T> : FieldFilter<T>
    {
        private readonly long _min;
        private readonly long _max;

        public FilterByRange(FieldDescription field, T min, T max) : base(field)
        {
            _min = Key(min);
            _max = Key(max);
        }

        protected override bool Keeps(long value) { return value >= _min && value <= _max; }
    }

    /// <summary>Keeps records whose field equals the value.</summary>
    public class FilterByValue<T> : FieldFilter<T>
    {
        private readonly long _value;

        public FilterByValue(FieldDescription field, T value) : base(field) { _value = Key(value); }

        protected override bool Keeps(long value) { return value == _value; }
    }

    /// <summary>Keeps records whose field is one of the values.</summary>
    public class FilterByValueSet<T> : FieldFilter<T>
    {
        private readonly HashSet<long> _values;

        public FilterByValueSet(FieldDescription field, IEnumerable<T> values) : base(field) { _values = new HashSet<long>(values.Select(Key)); }

        protected override bool Keeps(long value) { return _values.Contains(value); }
    }
}
