// Stand-in for the point cloud engine (not available here), written from its callers: the fields and hints every service knows.
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Tuples;
using LeicaGeosystems.PointCloudEngine.Images;

namespace LeicaGeosystems.PointCloudEngine
{
    public static class WellKnownFields
    {
        public static readonly FieldDescription Location3DProperty = Field("PointCloudEngine.Property.Location3D", typeof(NVDouble3D));
        public static readonly FieldDescription IntensityProperty = Field("PointCloudEngine.Property.Intensity", typeof(ushort));
        public static readonly FieldDescription ColorProperty = Field("PointCloudEngine.Property.Color", typeof(NVRgb));
        public static readonly FieldDescription SequentialAccessHint = Field("PointCloudEngine.Hint.SequentialAccess", typeof(bool));
        public static readonly FieldDescription TransformGeneral = Field("PointCloudEngine.Transform.General", typeof(NVNamedValues));
        public static readonly FieldDescription ScaleTransform = Field("PointCloudEngine.Transform.Scale", typeof(double));
        public static readonly FieldDescription RotationQuaternionTransform = Field("PointCloudEngine.Transform.RotationQuaternion", typeof(NVNamedValues));
        public static readonly FieldDescription TranslationTransform = Field("PointCloudEngine.Transform.Translation", typeof(NVDouble3D));

        private static FieldDescription Field(string name, System.Type type)
        {
            return new FieldDescription(new Identifier(name), TypeInfoFactory.GetTypeInfo(type), false);
        }
    }
}
