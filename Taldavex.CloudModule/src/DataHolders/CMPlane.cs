/*
 * Describes a plane by normal, offset and thickness; the copy constructor copies all three values,
 * including the CMPoint3D struct normal.
 */
namespace Taldavex.CloudModule.DataHolders
{
    public class CMPlane
    {
        public CMPoint3D Normal { get; set; }
        public double Offset { get; set; }
        public double Thickness { get; set; }
        public CMPlane()
        { }
        public CMPlane(CMPlane plane)
        {
            Normal = plane.Normal;
            Offset = plane.Offset;
            Thickness = plane.Thickness;
        }
    }
}
