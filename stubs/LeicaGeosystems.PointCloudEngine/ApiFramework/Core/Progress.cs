// Stand-in for the point cloud engine (not available here), written from its callers: progress of long jobs.
using System;
using System.Threading;

namespace LeicaGeosystems.ApiFramework.Core
{
    public enum ProgressState
    {
        Running,
        Done,
        Failed,
        Canceled
    }

    /// <summary>
    /// Watches a job. GetResult waits for the end and gives the result, or throws the failure
    /// (wrapped) or a CanceledException. Disposing closes the monitor.
    /// </summary>
    public interface IVProgressMonitor : IDisposable
    {
        ProgressState GetState();
        float GetFractionDone();
        bool IsCompleted { get; }
        WaitHandle AsyncWaitHandle { get; }
        object GetResult();
        void Cancel();
    }
}
