using System;

namespace GDocNET
{
    public static class Module1
    {
        // Reports an exception caught where no logger is at hand.
        public static void hr(Exception ex)
        {
            Console.Error.WriteLine(String.Format("Exception of type {0} occurred: {1}", ex.GetType(), ex.Message));
        }

        // Grows an array to newSize, keeping its items.
        public static Array gr(Array array, int newSize)
        {
            Array grown = Array.CreateInstance(array.GetType().GetElementType(), newSize);
            Array.Copy(array, grown, Math.Min(array.Length, newSize));
            return grown;
        }
    }
}
