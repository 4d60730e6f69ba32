// Stand-in for the point cloud engine (not available here), written from its callers: 3-D point and box values.
using LeicaGeosystems.ApiFramework.Core;

namespace LeicaGeosystems.ApiFramework.Tuples
{
    /// <summary>Three doubles X, Y, Z (packs as 24 bytes).</summary>
    public class NVDouble3D : NVPrimitiveNamedValues
    {
        public NVDouble3D() { }
        public NVDouble3D(TypeInfo typeInfo) : base(typeInfo) { }

        public double X { get { return (double)GetValueByIndex(0); } set { SetValueByIndex(0, value); } }
        public double Y { get { return (double)GetValueByIndex(1); } set { SetValueByIndex(1, value); } }
        public double Z { get { return (double)GetValueByIndex(2); } set { SetValueByIndex(2, value); } }

        public override string ToString() { return "(" + X + ", " + Y + ", " + Z + ")"; }
    }

    /// <summary>An axis-aligned box from Min to Max.</summary>
    public class NVBox3D : NVPrimitiveNamedValues
    {
        public NVBox3D() { }
        public NVBox3D(TypeInfo typeInfo) : base(typeInfo) { }

        public NVDouble3D Min { get { return (NVDouble3D)GetValueByIndex(0); } set { SetValueByIndex(0, value); } }
        public NVDouble3D Max { get { return (NVDouble3D)GetValueByIndex(1); } set { SetValueByIndex(1, value); } }

        public override string ToString() { return "Min " + Min + ", Max " + Max; }
    }
}
