// Stand-in for the point cloud engine (not available here), written from its callers: the job's side of a progress monitor.
using System;
using System.Threading;

namespace LeicaGeosystems.ApiFramework.Core.Utilities.ServerSide
{
    /// <summary>
    /// The job reports progress, then SetDone(result) or SetFailed(error); the first end wins. After
    /// Cancel, the job's next SetFractionDone throws CanceledException. GetResult waits for the end
    /// and goes through InnerGetResult.
    /// </summary>
    public class BasicRemoteProgressMonitor : IVProgressMonitor
    {
        private readonly ManualResetEvent _done = new ManualResetEvent(false);
        private ProgressState _state = ProgressState.Running;
        private float _fraction;
        private object _result;
        private Exception _failure;

        protected object Lock { get; } = new object();

        public bool IsClosed { get; private set; }

        public ProgressState GetState() { lock (Lock) return _state; }
        public float GetFractionDone() { lock (Lock) return _fraction; }
        public bool IsCompleted { get { return GetState() != ProgressState.Running; } }
        public WaitHandle AsyncWaitHandle { get { return _done; } }

        public virtual void SetFractionDone(float fraction)
        {
            lock (Lock)
            {
                if (_state == ProgressState.Canceled) throw new LeicaGeosystems.Exceptions.CanceledException("The job was canceled.");
                _fraction = fraction;
            }
        }

        public virtual void SetDone(object result)
        {
            lock (Lock)
            {
                if (_state != ProgressState.Running) return;
                _result = result;
                _fraction = 1;
                _state = ProgressState.Done;
                _done.Set();
            }
        }

        public virtual void SetFailed(Exception failure)
        {
            lock (Lock)
            {
                if (_state != ProgressState.Running) return;
                _failure = failure;
                _state = ProgressState.Failed;
                _done.Set();
            }
        }

        public void Cancel()
        {
            lock (Lock)
            {
                if (_state != ProgressState.Running) return;
                _state = ProgressState.Canceled;
                _done.Set();
            }
        }

        public object GetResult()
        {
            _done.WaitOne();
            lock (Lock)
            {
                if (_state == ProgressState.Failed) throw new InvalidOperationException("The job failed: " + _failure.Message, _failure);
                if (_state == ProgressState.Canceled) throw new LeicaGeosystems.Exceptions.CanceledException("The job was canceled.");
                return InnerGetResult();
            }
        }

        protected virtual object InnerGetResult() { return _result; }

        protected virtual void Dispose(bool disposing) { IsClosed = true; }

        public void Dispose()
        {
            if (IsClosed) return;
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
