// Stand-in for the native host's progress indicator (not available here): an unmanaged struct
// that keeps the last fraction and text it was given, so the host's side can show progress.
using System;

namespace Taldavex.CloudWorks.ProgressIndicator
{
    public unsafe struct IProgressIndicator
    {
        public float Fraction;
        fixed char text[256];

        public void Update(float fractionDone)
        {
            Fraction = fractionDone;
        }

        public void Update(float fractionDone, string message)
        {
            Fraction = fractionDone;
            int n = Math.Min(message.Length, 255);
            fixed (char* t = text)
            {
                message.AsSpan(0, n).CopyTo(new Span<char>(t, 256));
                t[n] = '\0';
            }
        }

        public string Text
        {
            get { fixed (char* t = text) return new string(t); }
        }
    }
}
