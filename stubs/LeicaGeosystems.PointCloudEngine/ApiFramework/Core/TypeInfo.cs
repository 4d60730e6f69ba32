// Stand-in for the point cloud engine (not available here), written from its callers: type descriptions and their packing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LeicaGeosystems.ApiFramework.Core
{
    /// <summary>A 32-bit enumeration value; packs as 4 bytes.</summary>
    public struct ApiEnum
    {
        public ApiEnum(int value) { Value = value; }
        public int Value { get; }
        public override string ToString() { return Value.ToString(); }
    }

    /// <summary>A named field of a record type; compares by value.</summary>
    public class FieldDescription : IEquatable<FieldDescription>
    {
        public FieldDescription(Identifier name, TypeInfo type, bool isOptional)
        {
            Name = name;
            Type = type;
        }

        public Identifier Name { get; }
        public TypeInfo Type { get; }

        public bool Equals(FieldDescription other) { return other != null && Equals(Name, other.Name) && Equals(Type, other.Type); }
        public override bool Equals(object obj) { return Equals(obj as FieldDescription); }
        public override int GetHashCode() { return Name == null ? 0 : Name.GetHashCode(); }
        public override string ToString() { return Name + " : " + Type; }
    }

    /// <summary>
    /// Describes a value type: its .NET type, its fields (records pack them in order, no padding),
    /// the element type of a collection (Parameter) and the range of an enumeration. Compares by value.
    /// </summary>
    public class TypeInfo : ICloneable, IEquatable<TypeInfo>
    {
        private static readonly Dictionary<Type, int> SPrimitiveSizes = new Dictionary<Type, int>
        {
            { typeof(bool), 1 }, { typeof(byte), 1 }, { typeof(sbyte), 1 }, { typeof(short), 2 }, { typeof(ushort), 2 },
            { typeof(int), 4 }, { typeof(uint), 4 }, { typeof(long), 8 }, { typeof(ulong), 8 }, { typeof(float), 4 },
            { typeof(double), 8 }, { typeof(ApiEnum), 4 }
        };

        public TypeInfo(Type dotNetType)
        {
            DotNetType = dotNetType;
            Fields = new List<FieldDescription>();
        }

        public Type DotNetType { get; set; }
        public IList<FieldDescription> Fields { get; set; }
        public string TypeName { get { return ToString(); } }
        public TypeInfo Parameter { get; set; }
        public long MaxValue { get; set; }

        public void AddField(FieldDescription field) { Fields.Add(field); }

        public int GetIndexOfName(Identifier name)
        {
            for (int i = 0; i < Fields.Count; i++)
            {
                if (Fields[i].Name.Equals(name)) return i;
            }
            return -1;
        }

        public int GetBytePackingSize()
        {
            int size;
            if (SPrimitiveSizes.TryGetValue(DotNetType, out size)) return size;
            return Fields.Sum(f => f.Type.GetBytePackingSize());
        }

        public int GetBytePackingOffsetByIndex(int index)
        {
            if (index < 0 || index >= Fields.Count) throw new ArgumentOutOfRangeException("index");
            return Fields.Take(index).Sum(f => f.Type.GetBytePackingSize());
        }

        public object Clone()
        {
            var clone = (TypeInfo)MemberwiseClone();
            clone.Fields = new List<FieldDescription>(Fields);
            return clone;
        }

        public bool Equals(TypeInfo other)
        {
            return other != null && DotNetType == other.DotNetType && MaxValue == other.MaxValue &&
                   Equals(Parameter, other.Parameter) && Fields.SequenceEqual(other.Fields);
        }

        public override bool Equals(object obj) { return Equals(obj as TypeInfo); }
        public override int GetHashCode() { return DotNetType == null ? 0 : DotNetType.GetHashCode(); }
        public override string ToString() { return DotNetType == null ? "?" : DotNetType.Name; }
    }

    public static class TypeInfoFactory
    {
        /// <summary>
        /// Returns a new, mutable description on each call. Fixed named values (NVDouble3D, NVRgb ...) get
        /// their settable properties as fields, in declaration order; a generic collection gets its
        /// element type as Parameter; an enumeration gets the full int range.
        /// </summary>
        public static TypeInfo GetTypeInfo(Type type)
        {
            var info = new TypeInfo(type);
            if (type == typeof(ApiEnum))
            {
                info.MaxValue = int.MaxValue;
            }
            if (type.IsGenericType && type.GetGenericArguments().Length == 1 && !type.GetGenericArguments()[0].IsGenericParameter)
            {
                info.Parameter = GetTypeInfo(type.GetGenericArguments()[0]);
            }
            if (typeof(NVNamedValues).IsAssignableFrom(type) && !NVNamedValues.HasOpenFields(type))
            {
                foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                                             .Where(p => p.CanWrite && p.GetIndexParameters().Length == 0).OrderBy(p => p.MetadataToken))
                {
                    info.Fields.Add(new FieldDescription(new Identifier(property.Name), GetTypeInfo(property.PropertyType), false));
                }
            }
            return info;
        }
    }
}
