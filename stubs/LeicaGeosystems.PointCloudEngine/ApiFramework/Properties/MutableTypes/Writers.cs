// Stand-in for the point cloud engine (not available here), written from its callers: writers of records and the stored type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LeicaGeosystems.ApiFramework.Core;

namespace LeicaGeosystems.ApiFramework.Properties.MutableTypes
{
    /// <summary>
    /// Builds records: SetTypes (source type, fields to store) before Begin, then AddItem(s), packed
    /// records (StreamItems) or one buffer per source field (StreamFields), then End or Cancel.
    /// </summary>
    public interface IRPropertyBuilder : IRBatcher
    {
        TypeInfo InputType { get; }
        NVStoredType StoredType { get; }
        TypeInfo SetTypes(TypeInfo sourceType, ICollection<FieldDescription> requiredFields, ICollection<FieldDescription> optionalFields, NVPrimitiveNamedValues defaultValue);
        void SetOptions(NVNamedValues options);
        void AddItem(IAnyProperty toAdd);
        void AddItems(IEnumerable toAdd);
        void StreamItems(byte[] buffer, int offset, int count);
        void StreamFields(IList<FieldBuffer> fieldBuffers, int count);
    }

    public interface IRPropertyWriter : IRPropertyBuilder, IRLocated
    {
    }

    /// <summary>The fields a format must and may store.</summary>
    public class NVStoredType : ICloneable
    {
        public IList<FieldDescription> RequiredFields { get; set; }
        public ICollection<FieldDescription> KnownOptionalFields { get; set; }

        public object Clone()
        {
            return new NVStoredType
            {
                RequiredFields = RequiredFields == null ? null : RequiredFields.ToList(),
                KnownOptionalFields = KnownOptionalFields == null ? null : KnownOptionalFields.ToList()
            };
        }
    }
}
