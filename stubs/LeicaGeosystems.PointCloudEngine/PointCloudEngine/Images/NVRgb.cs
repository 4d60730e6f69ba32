// Stand-in for the point cloud engine (not available here), written from its callers: a colour value.
using LeicaGeosystems.ApiFramework.Core;

namespace LeicaGeosystems.PointCloudEngine.Images
{
    /// <summary>Red, green and blue bytes (packs as 3 bytes).</summary>
    public class NVRgb : NVPrimitiveNamedValues
    {
        public NVRgb() { }
        public NVRgb(TypeInfo typeInfo) : base(typeInfo) { }

        public byte Red { get { return (byte)GetValueByIndex(0); } set { SetValueByIndex(0, value); } }
        public byte Green { get { return (byte)GetValueByIndex(1); } set { SetValueByIndex(1, value); } }
        public byte Blue { get { return (byte)GetValueByIndex(2); } set { SetValueByIndex(2, value); } }
    }
}
