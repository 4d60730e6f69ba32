/*
 * Holds a box given by a Min and a Max corner; the default constructor puts both corners at the
 * origin, and nothing checks that Min lies below Max.
 */
namespace Taldavex.CloudModule.DataHolders
{
    public class CMBoundingBox
    {
        public CMPoint3D Min;
        public CMPoint3D Max;

        public CMBoundingBox()
        {
            Min = new CMPoint3D() { X = 0, Y = 0, Z = 0 };
            Max = new CMPoint3D() { X = 0, Y = 0, Z = 0 };
        }

        public CMBoundingBox(CMPoint3D min, CMPoint3D max)
        {
            Min = min;
            Max = max;
        }
    }
}
