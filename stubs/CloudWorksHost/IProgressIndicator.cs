// Stand-in for the native host's progress indicator (not available here): an unmanaged struct
// that keeps the last fraction it was given, so the host's side can show progress.

namespace Taldavex.CloudWorks.ProgressIndicator
{
    public struct IProgressIndicator
    {
        public float Fraction;

        public void Update(float fractionDone)
        {
            Fraction = fractionDone;
        }

        public void Update(float fractionDone, string message)
        {
            Fraction = fractionDone;
        }
    }
}
