// Stand-in for the point cloud engine (not available here), written from its callers: named values (records of fields).
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace LeicaGeosystems.ApiFramework.Core
{
    public interface INamedValues
    {
        TypeInfo TypeInfo { get; }
        object GetValueByIndex(int index);
        void SetValueByIndex(int index, object value);
        int GetIndexByName(Identifier name);
        bool HasNamedField(Identifier name);
        object GetValueByName(Identifier name);
    }

    /// <summary>
    /// A record: one value per field of its TypeInfo, by index. Fixed kinds (NVDouble3D ...) take their
    /// settable properties as fields; the "Ex" kinds have the fields they are given or added. When the
    /// fields of a shared TypeInfo grow, the new values start at their defaults.
    /// </summary>
    public abstract class NVNamedValues : INamedValues, ICloneable
    {
        private static readonly ConcurrentDictionary<Type, TypeInfo> SFixedTypes = new ConcurrentDictionary<Type, TypeInfo>();
        private object[] _values;

        protected NVNamedValues(TypeInfo typeInfo)
        {
            TypeInfo = typeInfo ?? (HasOpenFields(GetType()) ? TypeInfoFactory.GetTypeInfo(GetType()) : SFixedTypes.GetOrAdd(GetType(), TypeInfoFactory.GetTypeInfo));
            _values = TypeInfo.Fields.Select(f => DefaultValue(f.Type)).ToArray();
        }

        public TypeInfo TypeInfo { get; private set; }

        internal static bool HasOpenFields(Type type)
        {
            return typeof(NVElementaryNamedValuesEx).IsAssignableFrom(type) || typeof(NVPrimitiveNamedValuesEx).IsAssignableFrom(type)
                   || type == typeof(NVElementaryNamedValues) || type == typeof(NVPrimitiveNamedValues);
        }

        private static object DefaultValue(TypeInfo type)
        {
            Type t = type.DotNetType;
            if (t.IsValueType) return Activator.CreateInstance(t);
            if (typeof(NVNamedValues).IsAssignableFrom(t) && !t.IsAbstract && !HasOpenFields(t) && t.GetConstructor(Type.EmptyTypes) != null)
                return Activator.CreateInstance(t);
            return null;
        }

        private int CheckIndex(int index)
        {
            if (index < 0 || index >= TypeInfo.Fields.Count)
                throw new ArgumentOutOfRangeException("index", index, "No field " + index + " in " + TypeInfo);
            Sync();
            return index;
        }

        private void Sync()
        {
            if (_values.Length < TypeInfo.Fields.Count)
                _values = _values.Concat(TypeInfo.Fields.Skip(_values.Length).Select(f => DefaultValue(f.Type))).ToArray();
        }

        public object GetValueByIndex(int index) { int i = CheckIndex(index); return _values[i]; }

        public void SetValueByIndex(int index, object value) { int i = CheckIndex(index); _values[i] = value; }

        public int GetIndexByName(Identifier name) { return TypeInfo.GetIndexOfName(name); }

        public bool HasNamedField(Identifier name) { return GetIndexByName(name) >= 0; }

        public object GetValueByName(Identifier name)
        {
            int index = GetIndexByName(name);
            if (index < 0) throw new NoSuchIdentifierException("No field " + name + " in " + TypeInfo);
            return GetValueByIndex(index);
        }

        /// <summary>The named number, or defaultValue when there is no such field.</summary>
        public long GetLongByName(Identifier name, long defaultValue) { return HasNamedField(name) ? Number(GetValueByName(name)) : defaultValue; }

        public int GetIntByName(Identifier name) { return unchecked((int)Number(GetValueByName(name))); }

        public short GetShortByName(Identifier name) { return unchecked((short)Number(GetValueByName(name))); }

        private static long Number(object value) { return value is ApiEnum ? ((ApiEnum)value).Value : Convert.ToInt64(value); }

        protected void AddFieldValue(FieldDescription field, object value)
        {
            Sync();
            TypeInfo.Fields.Add(field);
            _values = _values.Take(TypeInfo.Fields.Count - 1).Concat(new[] { value }).ToArray();
        }

        /// <summary>A deep copy: nested named values are copied too; open kinds get their own TypeInfo.</summary>
        public virtual object Clone()
        {
            var clone = (NVNamedValues)MemberwiseClone();
            if (HasOpenFields(GetType())) clone.TypeInfo = (TypeInfo)TypeInfo.Clone();
            clone._values = _values.Select(v => v is NVNamedValues ? ((NVNamedValues)v).Clone() : v).ToArray();
            return clone;
        }
    }

    public class NVElementaryNamedValues : NVNamedValues
    {
        public NVElementaryNamedValues() : base(null) { }
        public NVElementaryNamedValues(TypeInfo typeInfo) : base(typeInfo) { }
    }

    /// <summary>Elementary named values to which fields can be added.</summary>
    public class NVElementaryNamedValuesEx : NVElementaryNamedValues
    {
        public NVElementaryNamedValuesEx() : base(null) { }
        public NVElementaryNamedValuesEx(TypeInfo typeInfo) : base(typeInfo) { }

        public void AddField(Identifier name, TypeInfo type, object value) { AddField(new FieldDescription(name, type, false), value); }

        public void AddField(FieldDescription field, object value) { AddFieldValue(field, value); }
    }

    public class NVPrimitiveNamedValues : NVNamedValues
    {
        public NVPrimitiveNamedValues() : base(null) { }
        public NVPrimitiveNamedValues(TypeInfo typeInfo) : base(typeInfo) { }
    }

    /// <summary>A packable record whose fields are those of the TypeInfo it is made from.</summary>
    public class NVPrimitiveNamedValuesEx : NVPrimitiveNamedValues
    {
        public NVPrimitiveNamedValuesEx(TypeInfo typeInfo) : base(typeInfo) { }
    }

    public static class NamedValuesBuilder
    {
        /// <summary>A record of the given type with every field at its default value.</summary>
        public static NVPrimitiveNamedValues CreateDefaultPrimitiveNamedValues(TypeInfo type) { return new NVPrimitiveNamedValuesEx(type); }
    }
}
