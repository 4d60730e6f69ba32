/*
 * Computes, once in the static constructor, the byte packing sizes of the location, intensity and
 * color fields and the record sizes built from them. It also builds the ASPRS classification
 * field, a named-values type holding location, intensity and classification, a default template of
 * that type, and a stored type that lists the required and optional fields. Fixed header byte
 * offsets and sizes sit beside these as constants.
 */
using System.Collections.Generic;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Properties.MutableTypes;
using LeicaGeosystems.PointCloudEngine;

namespace Taldavex.PointCloudEngine.Codecs.Las
{
    /// <summary>
    /// Header offsets, field sizes and the point record layout shared by the reader and writer;
    /// all are fixed once the static constructor has run (each open file copies the layout).
    /// </summary>
    internal static class LasConstants
    {
        /// <summary>
        /// Assigned only in the static constructor; each read-only getter below just returns one of
        /// these.
        /// </summary>
        private static readonly TypeInfo SPropertyType;
        private static readonly FieldDescription SClassificationProperty;
        private static readonly NVPrimitiveNamedValuesEx STemplate;
        private static readonly int SClassificationSize;
        private static readonly int SLocation3DSize;
        private static readonly int SColorSize;
        private static readonly int SIntensitySize;
        private static readonly int SLocationAndIntensitySize;
        private static readonly int SFieldsSize;

        private static readonly NVStoredType SStoredType;

        public const byte SizeofFileSignature = 4;
        public const byte MajorVersion = 1;
        public const byte PositionOfMajorVersion = 24;
        /// <summary>
        /// Byte offsets counted from the start of the file header.
        /// </summary>
        public const byte PositionOfOffsetToPointData = 96;
        public const byte PositionOfPointDataFormat = 104;
        public const byte PositionOfXScaleFactor = 131;
        public const byte PositionOfNoOfPointRecords = 247;
        public const byte SizeofTwoDoubles = 16;
        public const byte SizeofThreeInts = 12;
        public const ushort ColorChannelValue = 256;
        public const string LasExtension = "las";

        public const string ClassificationPropertyName = "ASPRSClassification";

        public static TypeInfo PropertyType { get { return SPropertyType; } }

        public static FieldDescription ClassificationProperty { get { return SClassificationProperty; } }

        public static NVPrimitiveNamedValuesEx Template { get { return STemplate; } }

        public static int Location3DSize { get { return SLocation3DSize; } }

        public static int ColorSize { get { return SColorSize; } }

        public static int IntensitySize { get { return SIntensitySize; } }

        public static int ClassificationSize { get { return SClassificationSize; } }

        public static int LocationAndIntensitySize { get { return SLocationAndIntensitySize; } }

        public static int FieldsSize { get { return SFieldsSize; } }

        /// <summary>
        /// The packing size of the layout without color; a file with color takes its size from
        /// its own copy of the layout.
        /// </summary>
        private static int _bytePackingSize;

        /// <summary>
        /// The public setter lets other code replace the value computed in the static constructor,
        /// after which it can differ from FieldsSize, which has no setter.
        /// </summary>
        public static int BytePackingSize
        {
            get { return _bytePackingSize; }
            set { _bytePackingSize = value; }
        }

        public static NVStoredType StoredType { get { return SStoredType; } }

        static LasConstants()
        {
            // Sizes come from the well-known field types, so the record layout follows whatever
            // packing those types report.
            SLocation3DSize = WellKnownFields.Location3DProperty.Type.GetBytePackingSize();
            SColorSize = WellKnownFields.ColorProperty.Type.GetBytePackingSize();
            SIntensitySize = WellKnownFields.IntensityProperty.Type.GetBytePackingSize();
            SLocationAndIntensitySize = SLocation3DSize + SIntensitySize;
            // FieldsSize is location plus intensity plus 4 bytes; the same sum goes into
            // BytePackingSize next, so both start out equal.
            SFieldsSize = SLocationAndIntensitySize + 4;

            BytePackingSize = SLocation3DSize + SIntensitySize + 4;

            TypeInfo asprsElementType = TypeInfoFactory.GetTypeInfo(typeof (ApiEnum));
            // The cap is set before the field is created so that ClassificationSize is measured on
            // the capped type.
            asprsElementType.MaxValue = 255;
            SClassificationProperty = new FieldDescription(new Identifier(LasConstants.ClassificationPropertyName), asprsElementType, false);
            SClassificationSize = SClassificationProperty.Type.GetBytePackingSize();

            // SPropertyType must be assigned before the PropertyType getter is used on the
            // following lines, and ClassificationProperty must already exist for the third
            // AddField.
            SPropertyType = TypeInfoFactory.GetTypeInfo(typeof(NVPrimitiveNamedValuesEx));
            PropertyType.AddField(WellKnownFields.Location3DProperty);
            PropertyType.AddField(WellKnownFields.IntensityProperty);
            PropertyType.AddField(ClassificationProperty);

            // The template is built only after all three fields are added, so its defaults cover
            // location, intensity and classification but not color.
            STemplate = (NVPrimitiveNamedValuesEx)NamedValuesBuilder.CreateDefaultPrimitiveNamedValues(PropertyType);

            SStoredType = new NVStoredType();
            // Only location is required; intensity, classification and color are optional, so
            // color is known to the stored type even though the property type above lacks it.
            StoredType.RequiredFields = (IList<FieldDescription>)ValueTypeCollectionBuilder.CreateCollection(TypeInfoFactory.GetTypeInfo(typeof(IList<FieldDescription>)));
            StoredType.RequiredFields.Add(WellKnownFields.Location3DProperty);
            // Created from the same IList<FieldDescription> type info as RequiredFields, then cast
            // to ICollection to match the property's type.
            StoredType.KnownOptionalFields = (ICollection<FieldDescription>)ValueTypeCollectionBuilder.CreateCollection(TypeInfoFactory.GetTypeInfo(typeof(IList<FieldDescription>)));
            StoredType.KnownOptionalFields.Add(WellKnownFields.IntensityProperty);
            StoredType.KnownOptionalFields.Add(ClassificationProperty);
            StoredType.KnownOptionalFields.Add(WellKnownFields.ColorProperty);
        }
    }
}
