// Stand-in for the point cloud engine (not available here), written from its callers: the caller's side of monitors and iterators.
using System;
using System.Collections;
using System.Threading;

namespace LeicaGeosystems.ApiFramework.Core.Utilities
{
    public interface IRemoteCloseable
    {
        void Close();
    }

    public interface IRemoteIterator : IRemoteCloseable
    {
        object GetNext();
        bool HasNext { get; }
    }

    /// <summary>The side that produces the values: packed bytes, lists, or blanks filled in place.</summary>
    public interface IRemoteUniformIterator : IRemoteIterator
    {
        int FillNext(IUniformValuesListBase blanksToFill);
        byte[] GetNextBytes(int count);
        IEnumerable GetMultiNext(int count);
    }

    /// <summary>Hands a monitor to the caller; closing it closes the watched monitor.</summary>
    public class LocalProgressMonitor : IVProgressMonitor
    {
        private readonly IVProgressMonitor _remote;

        public LocalProgressMonitor(IVProgressMonitor remote) { _remote = remote; }

        public ProgressState GetState() { return _remote.GetState(); }
        public float GetFractionDone() { return _remote.GetFractionDone(); }
        public bool IsCompleted { get { return _remote.IsCompleted; } }
        public WaitHandle AsyncWaitHandle { get { return _remote.AsyncWaitHandle; } }
        public object GetResult() { return _remote.GetResult(); }
        public void Cancel() { _remote.Cancel(); }
        public void Dispose() { _remote.Dispose(); }
    }

    /// <summary>A typed iterator over a remote one whose members have the given type.</summary>
    public class LocalUniformIterator<T> : IVUniformIterator<T>
    {
        private readonly IRemoteUniformIterator _remote;

        public LocalUniformIterator(TypeInfo memberType, IRemoteUniformIterator remote)
        {
            MemberType = memberType;
            _remote = remote;
        }

        public TypeInfo MemberType { get; }
        public bool HasNext { get { return _remote.HasNext; } }
        public T GetNext() { return (T)_remote.GetNext(); }
        public IUniformValuesList<T> GetMultiNext(int count) { return (IUniformValuesList<T>)_remote.GetMultiNext(count); }
        public int FillNext(IUniformValuesListBase blanksToFill) { return _remote.FillNext(blanksToFill); }
        public byte[] GetNextBytes(int count) { return _remote.GetNextBytes(count); }
        public PropertyStream GetStream() { return new PropertyStream(_remote, MemberType); }
        public void Close() { _remote.Close(); }
        public void Dispose() { _remote.Close(); }
    }
}
