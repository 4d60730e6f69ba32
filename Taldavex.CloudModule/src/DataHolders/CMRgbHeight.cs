/*
 * Pairs a colour with a height and orders values by height ascending, ignoring the colour. Equal
 * heights compare as 0.
 */
using System;

namespace Taldavex.CloudModule.DataHolders
{
    public struct CMRgbHeight : IComparable<CMRgbHeight>
    {
        public CMRgb Rgb;

        public double Height;

        public int CompareTo(CMRgbHeight other)
        {
            if (Height > other.Height)
            {
                return 1;
            }
            else if (Height < other.Height)
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }
    }
}
