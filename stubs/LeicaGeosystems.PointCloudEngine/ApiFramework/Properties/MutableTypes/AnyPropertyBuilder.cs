// Stand-in for the point cloud engine (not available here): single typed values, written from their callers.
using LeicaGeosystems.ApiFramework.Core;

namespace LeicaGeosystems.ApiFramework.Properties.MutableTypes
{
    public static class AnyPropertyBuilder
    {
        public static IAnyProperty CreateAnyProperty(object value, TypeInfo type) { return new AnyProperty(value, type); }
    }

    /// <summary>A value with its type; as named values it is a record of one field "Value".</summary>
    internal class AnyProperty : IAnyProperty
    {
        internal AnyProperty(object value, TypeInfo type)
        {
            Value = value;
            TypeInfo = type;
        }

        internal object Value { get; private set; }

        public TypeInfo TypeInfo { get; private set; }

        public NVPrimitiveNamedValues GetNamedValues()
        {
            var type = TypeInfoFactory.GetTypeInfo(typeof(NVPrimitiveNamedValuesEx));
            type.AddField(new FieldDescription(new Identifier("Value"), TypeInfo, false));
            var values = NamedValuesBuilder.CreateDefaultPrimitiveNamedValues(type);
            values.SetValueByIndex(0, Value);
            return values;
        }
    }
}
