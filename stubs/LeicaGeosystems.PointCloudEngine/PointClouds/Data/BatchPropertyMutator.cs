// Stand-in for the point cloud engine (not available here): the batch mutator of a point cloud, written from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Core.Utilities;
using LeicaGeosystems.ApiFramework.Core.Utilities.ServerSide;
using LeicaGeosystems.ApiFramework.Properties;
using LeicaGeosystems.ApiFramework.Properties.MutableTypes;
using LeicaGeosystems.ApiFramework.Properties.Queries.Utilities;

namespace LeicaGeosystems.PointCloudEngine.PointClouds.Data
{
    /// <summary>Between SyncBegin and SyncEnd, QueueByFilter sets the field of every record the filter keeps; SyncEnd keeps the changes.</summary>
    internal class BatchPropertyMutator : IRBatchPropertyMutator, IRSyncBatcher
    {
        private readonly PointContainer _container;
        private readonly List<Action> _queue = new List<Action>();
        private BasicRemoteProgressMonitor _monitor;

        internal BatchPropertyMutator(PointContainer container) { _container = container; }

        public IVProgressMonitor SyncBegin()
        {
            _monitor = new BasicRemoteProgressMonitor();
            return new LocalProgressMonitor(_monitor);
        }

        public void QueueByFilter(NVFilter filter, FieldDescription field, IAnyProperty value)
        {
            if (_monitor == null)
            {
                throw new InvalidOperationException("QueueByFilter needs SyncBegin first.");
            }
            var packed = PointTable.Pack(field.Type, ((AnyProperty)value).Value);
            _queue.Add(() =>
            {
                var table = _container.Table;
                var keep = filter.Filter.Compile(table);
                _container.Mutate(table.AllRows().Where(keep).ToList(), field, packed);
            });
        }

        public void SyncEnd()
        {
            try
            {
                _queue.ForEach(change => change());
                _monitor.SetDone(_container);
            }
            catch (Exception exception)
            {
                _monitor.SetFailed(exception);
            }
            _queue.Clear();
        }

        public void Dispose() { _queue.Clear(); }
    }
}
