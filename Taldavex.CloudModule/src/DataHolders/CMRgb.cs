/*
 * Holds an 8-bit red, green and blue colour, each 0 to 255 by the byte type, and compares colours
 * by all three channels.
 */
namespace Taldavex.CloudModule.DataHolders
{
    public struct CMRgb
    {
        private byte _red;
        public byte Red
        {
            get { return _red; }
            set { _red = value; }
        }
        private byte _green;
        public byte Green
        {
            get { return _green; }
            set { _green = value; }
        }
        private byte _blue;
        public byte Blue
        {
            get { return _blue; }
            set { _blue = value; }
        }

        /// <summary>
        /// Equal only for another boxed CMRgb with the same three bytes. A default value is black
        /// (0,0,0), and a colour compared with any other type is never equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (obj.GetType() != GetType())
                return false;

            CMRgb rgb = (CMRgb)obj;
            return (rgb.Red == Red) && (rgb.Green == Green) && (rgb.Blue == Blue);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
