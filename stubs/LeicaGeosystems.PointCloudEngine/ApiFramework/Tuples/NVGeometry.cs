// Stand-in for the point cloud engine (not available here): geometric named-value tuples, written from their callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Properties;

namespace LeicaGeosystems.ApiFramework.Tuples
{
    public class NVDouble2D : ICloneable
    {
        public double X { get; set; }
        public double Y { get; set; }
        public object Clone() { return MemberwiseClone(); }
    }

    /// <summary>Plane n·p + Offset = 0; filters keep the side where it is >= 0.</summary>
    public class NVPlane : ICloneable
    {
        public NVDouble3D Normal { get; set; }
        public double Offset { get; set; }
        public object Clone() { return new NVPlane { Normal = (NVDouble3D)Normal.Clone(), Offset = Offset }; }
        public override bool Equals(object obj)
        {
            var p = obj as NVPlane;
            return p != null && p.Offset == Offset && p.Normal.X == Normal.X && p.Normal.Y == Normal.Y && p.Normal.Z == Normal.Z;
        }
        public override int GetHashCode() { return HashCode.Combine(Normal.X, Normal.Y, Normal.Z, Offset); }
    }

    public class NVCone
    {
        public NVDouble3D Origin { get; set; }
        public NVDouble3D Axis { get; set; }
        public double Height { get; set; }
        public double RadiusOrigin { get; set; }
        public double RadiusEnd { get; set; }
    }

    /// <summary>Quaternion S + Ui + Vj + Wk.</summary>
    public class NVQuaternion
    {
        public double S { get; set; }
        public double U { get; set; }
        public double V { get; set; }
        public double W { get; set; }
    }

    /// <summary>Lower and upper bound of a metadata value (e.g. the intensity bounds).</summary>
    public class NVBounds
    {
        public NVBounds(object min, object max) { Min = min; Max = max; }
        public object Min { get; private set; }
        public object Max { get; private set; }
        public short GetShortByIndex(int index) { return Convert.ToInt16(index == 0 ? Min : Max, CultureInfo.InvariantCulture); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "[Min:{0},Max:{1}]", Min, Max); }
    }

    /// <summary>A transform of a group member: scale, then rotation, then translation.</summary>
    public class NVTransform
    {
        protected readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        /// <summary>Column-major 4x4 matrix (x' = m0 x + m4 y + m8 z + m12 ...).</summary>
        public double[] ToMatrix()
        {
            object value;
            var s = Values.TryGetValue(PointCloudEngine.WellKnownFields.ScaleTransform.Name.Id, out value) ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : 1.0;
            var q = Values.TryGetValue(PointCloudEngine.WellKnownFields.RotationQuaternionTransform.Name.Id, out value) ? (NVQuaternion)value : new NVQuaternion { S = 1 };
            var t = Values.TryGetValue(PointCloudEngine.WellKnownFields.TranslationTransform.Name.Id, out value) ? (NVDouble3D)value : new NVDouble3D();
            double w = q.S, x = q.U, y = q.V, z = q.W;
            return new[]
            {
                s * (1 - 2 * (y * y + z * z)), s * 2 * (x * y + w * z), s * 2 * (x * z - w * y), 0,
                s * 2 * (x * y - w * z), s * (1 - 2 * (x * x + z * z)), s * 2 * (y * z + w * x), 0,
                s * 2 * (x * z + w * y), s * 2 * (y * z - w * x), s * (1 - 2 * (x * x + y * y)), 0,
                t.X, t.Y, t.Z, 1
            };
        }
    }

    public class NVTransformEx : NVTransform
    {
        public void AddField(FieldDescription field, object value) { Values[field.Name.Id] = value; }
    }
}

namespace LeicaGeosystems.ApiFramework.Properties
{
    /// <summary>One member of an aggregate (augmented container or group) and its per-member properties (e.g. a transform).</summary>
    public class NVAggregateMemberSpecification
    {
        public IRPropertyContainer Container { get; set; }
        public NVElementaryNamedValues AggregatedProperties { get; set; }
    }
}
