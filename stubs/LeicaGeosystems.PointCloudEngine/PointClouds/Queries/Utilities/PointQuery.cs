// Stand-in for the point cloud engine (not available here): the query on a point cloud, written from its callers.
using System.Collections.Generic;
using System.Linq;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Core.Utilities;
using LeicaGeosystems.ApiFramework.Core.Utilities.ServerSide;
using LeicaGeosystems.ApiFramework.Properties.Queries;
using LeicaGeosystems.ApiFramework.Properties.Queries.Utilities;
using LeicaGeosystems.PointCloudEngine.PointClouds.Data;
using LeicaGeosystems.PointCloudEngine.PointClouds.Simplification;

namespace LeicaGeosystems.PointCloudEngine.PointClouds.Queries.Utilities
{
    /// <summary>
    /// Selects the records that the filter and the constraint keep (only cached ones when the constraint is cache
    /// limited, at most PointLimit spread evenly over them) and gives the requested fields. Safe to run from many
    /// threads: it only reads the container's records.
    /// </summary>
    internal class PointQuery : IRCacheLoadingQuery
    {
        private readonly PointContainer _container;
        private readonly IFilterBuilder _filter;
        private readonly PointCloudQueryConstraint _constraint;
        private readonly IList<FieldDescription> _fields;
        private IList<long> _cachedRows = new long[0];

        internal PointQuery(PointContainer container, IFilterBuilder filter, PointCloudQueryConstraint constraint, IList<FieldDescription> fields)
        {
            _container = container;
            _filter = filter;
            _constraint = constraint;
            _fields = fields;
        }

        internal IList<long> Rows()
        {
            var table = _container.Table;
            var keep = _filter.Compile(table);
            var kept = _constraint.Compile(table);
            var rows = table.AllRows().Where(row => (!_constraint.IsCacheLimited || _container.IsCached(row)) && keep(row) && kept(row)).ToList();
            return PointThinning.Spread(rows, _constraint.PointLimit);
        }

        /// <summary>The selected records with the requested fields.</summary>
        internal PointTable Run() { return _container.Table.Select(_fields, Rows()); }

        public QueryResult Execute()
        {
            var result = Run();
            return new QueryResult(TableIterator.Create(result, result.AllRows(), result.GetNamedValues));
        }

        /// <summary>Brings the selected records into the cache; they leave it when the query is disposed.</summary>
        public IVProgressMonitor ExecuteSilently()
        {
            var rows = Rows();
            _container.MarkCached(rows);
            Dispose();
            _cachedRows = rows;
            var monitor = new BasicRemoteProgressMonitor();
            monitor.SetDone(null);
            return new LocalProgressMonitor(monitor);
        }

        public void Dispose()
        {
            _container.MarkCached(_cachedRows, -1);
            _cachedRows = new long[0];
        }
    }
}
