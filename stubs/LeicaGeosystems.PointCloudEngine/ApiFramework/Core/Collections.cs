// Stand-in for the point cloud engine (not available here), written from its callers: typed value collections.
using System;
using System.Collections;
using System.Collections.Generic;

namespace LeicaGeosystems.ApiFramework.Core
{
    public interface IUniformValuesListBase : IEnumerable
    {
        TypeInfo MemberType { get; }
        int Count { get; }
    }

    /// <summary>A list whose members all have one TypeInfo (MemberType).</summary>
    public interface IUniformValuesList<T> : IUniformValuesListBase, IList<T>
    {
        new int Count { get; }
    }

    internal class UniformValuesList<T> : List<T>, IUniformValuesList<T>
    {
        public UniformValuesList(TypeInfo memberType, int capacity) : base(capacity) { MemberType = memberType; }
        public TypeInfo MemberType { get; }
    }

    public static class ValueTypeCollectionBuilder
    {
        /// <summary>
        /// An empty collection for a collection type: an IUniformValuesList&lt;T&gt; (members of type
        /// Parameter) or a list for ICollection&lt;T&gt;/IList&lt;T&gt;.
        /// </summary>
        public static dynamic CreateCollection(TypeInfo collectionType, int capacity = 0)
        {
            Type type = collectionType.DotNetType;
            if (!type.IsGenericType || type.GetGenericArguments().Length != 1)
                throw new ArgumentException("Not a collection type: " + collectionType, "collectionType");
            Type element = type.GetGenericArguments()[0];
            if (type.GetGenericTypeDefinition() == typeof(IUniformValuesList<>))
            {
                TypeInfo memberType = collectionType.Parameter ?? TypeInfoFactory.GetTypeInfo(element);
                return Activator.CreateInstance(typeof(UniformValuesList<>).MakeGenericType(element), memberType, capacity);
            }
            return Activator.CreateInstance(typeof(List<>).MakeGenericType(element), capacity);
        }
    }
}
