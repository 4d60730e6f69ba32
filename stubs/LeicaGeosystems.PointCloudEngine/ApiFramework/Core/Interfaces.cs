// Stand-in for the point cloud engine (not available here), written from its callers: the base interfaces of containers and batchers.
using System;
using System.Collections.Generic;

namespace LeicaGeosystems.ApiFramework.Core
{
    public enum TransactionSupportType
    {
        None,
        STS_BATCHED
    }

    public interface IRRemotableInterface
    {
    }

    public interface IRDisposable : IRRemotableInterface, IDisposable
    {
    }

    public interface IRMetadataContainer : IRRemotableInterface
    {
        NVElementaryNamedValues IntrinsicMetadata { get; }
    }

    /// <summary>Something at a location (a URI such as file:///...).</summary>
    public interface IRLocated : IRDisposable
    {
        Identifier Location { get; }
    }

    /// <summary>A batch of changes: Begin, the changes, then End (its monitor gives the result) or Cancel.</summary>
    public interface IRBatcher : IRDisposable
    {
        void Begin();
        IVProgressMonitor End();
        void Cancel();
    }

    public interface IRSyncBatcher
    {
        IVProgressMonitor SyncBegin();
        void SyncEnd();
    }

    /// <summary>One value together with its type.</summary>
    public interface IAnyProperty
    {
        TypeInfo TypeInfo { get; }
        NVPrimitiveNamedValues GetNamedValues();
    }
}
