// Stand-in for the Windows event log (System.Diagnostics.EventLog, which throws PlatformNotSupportedException
// off Windows): the members 001 calls, writing each entry with its source to standard error.
namespace System.Diagnostics
{
    public class EventLog : IDisposable
    {
        public EventLog() { }

        public string Source { get; set; } = "";

        public void WriteEntry(string message)
        {
            Console.Error.WriteLine(Source + ": " + message);
        }

        public void Dispose() { }
    }
}
