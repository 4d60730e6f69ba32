/*
 * Callback contract for reporting progress as a fraction, optionally with status text.
 */
namespace Taldavex.CloudModule.Interfaces
{
    public interface ICMProgressIndicator
    {
        void Update(float fractionDone);
        void Update(float fractionDone, string text);
    }
}
