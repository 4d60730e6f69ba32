/*
 * Bundles a point location with intensity, classification and source; an intensity of 0 and a
 * classification of -1 count as absent.
 */
namespace Taldavex.CloudModule.DataHolders
{
    public struct CMPointInfo
    {
        public CMPoint3D Location;
        public short Intensity;
        public int Classification;
        public string Source;
        public bool HasIntensity()
        {
            return (0 == Intensity ? false : true);
        }
        public bool HasClassification()
        {
            return (-1 == Classification ? false : true);
        }
    }
}
