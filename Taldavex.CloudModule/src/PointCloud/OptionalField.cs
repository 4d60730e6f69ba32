/*
 * Combined values are sums: ColorIntensity 3 = Color 1 + Intensity 2, and ClassificationColor 5 =
 * 4 + 1.
 */
using Taldavex.CloudModule.DataHolders;

namespace Taldavex.CloudModule.PointCloud
{
    enum OptionalField
    {
        None = 0,
        Color = 1,
        Intensity = 2,
        ColorIntensity = 3,
        Classification = 4,
        ClassificationColor = 5
    }
}
