// Stand-in for the point cloud engine (not available here): containers whose field values can be changed in batches, written from their callers.
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Properties.Queries.Utilities;

namespace LeicaGeosystems.ApiFramework.Properties
{
    public interface IRMutablePropertyContainer : IRPropertyContainer, IRLocated
    {
        IRBatchPropertyMutator GetBatchPropertyMutator();
    }

    /// <summary>Queues changes of field values; they are made and kept when the batch ends (SyncEnd).</summary>
    public interface IRBatchPropertyMutator : IRDisposable
    {
        void QueueByFilter(NVFilter filter, FieldDescription field, IAnyProperty value);
    }
}
