// Stand-in for the point cloud engine (not available here), written from its callers: property containers, writer factories, translators.
using System.Collections.Generic;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Properties.MutableTypes;
using LeicaGeosystems.ApiFramework.Properties.Utilities;

namespace LeicaGeosystems.ApiFramework.Properties
{
    /// <summary>Records of one type (PropertyType) at a location.</summary>
    public interface IRPropertyContainer : IRLocated, IRMetadataContainer
    {
        TypeInfo PropertyType { get; }
        IVUniformIterator<NVPrimitiveNamedValuesEx> GetProperties();
    }

    public interface IRPropertyWriterFactory
    {
        IRPropertyWriter CreatePropertyWriter(Identifier location);
        NVRunningTranslation CopyProperties(IRPropertyContainer source, Identifier location);
    }

    public interface IRPropertyTranslator
    {
        bool CanTranslate(IRLocated located, Identifier location);
        NVRunningTranslation Translate(IRPropertyContainer source, Identifier location, ICollection<FieldDescription> requiredFields,
                                       ICollection<FieldDescription> optionalFields, NVPrimitiveNamedValues defaultValues, NVNamedValues options);
    }
}
