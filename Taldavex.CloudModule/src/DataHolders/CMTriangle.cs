/*
 * Holds three triangle corner points as public fields, all at the origin by default.
 */
namespace Taldavex.CloudModule.DataHolders
{
    public class CMTriangle
    {
        public CMPoint3D Point1;
        public CMPoint3D Point2;
        public CMPoint3D Point3;
        public CMTriangle()
        { }
    }
}
