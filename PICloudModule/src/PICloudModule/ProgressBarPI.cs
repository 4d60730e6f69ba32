/*
 * Adapts a native IProgressIndicator pointer to the managed ICMProgressIndicator interface,
 * forwarding both Update overloads; the pointer is stored as given, so it must stay valid while
 * this object is in use.
 */
using Taldavex.CloudModule.Interfaces;
using Taldavex.CloudWorks.ProgressIndicator;

namespace PICloudModule
{
    class ProgressBarPI : ICMProgressIndicator
    {
        unsafe IProgressIndicator* m_progress;
        public unsafe ProgressBarPI(IProgressIndicator* progress)
        {
            m_progress = progress;
        }

        public unsafe void Update(float fractionDone)
        {
            m_progress->Update(fractionDone);
        }

        public unsafe void Update(float fractionDone, string text)
        {
            m_progress->Update(fractionDone, text);
        }
    }
}
