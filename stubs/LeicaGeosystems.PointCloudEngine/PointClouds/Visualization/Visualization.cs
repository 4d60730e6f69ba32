// Stand-in for the point cloud engine (not available here): the visualization manager and its camera, constraints and blocks, written from their callers.
using System;
using System.Collections.Generic;
using System.Linq;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Core.Utilities;
using LeicaGeosystems.ApiFramework.Core.Utilities.ServerSide;
using LeicaGeosystems.ApiFramework.Properties.Queries.Utilities;
using LeicaGeosystems.ApiFramework.Tuples;
using LeicaGeosystems.PointCloudEngine.PointClouds.Data;
using LeicaGeosystems.PointCloudEngine.PointClouds.Levels;
using LeicaGeosystems.PointCloudEngine.PointClouds.Simplification;

namespace LeicaGeosystems.PointCloudEngine.PointClouds.Visualization
{
    /// <summary>What the visualization manager needs of a camera: the planes bounding the view, normals inward.</summary>
    public interface ICamera
    {
        ICollection<NVPlane> FrustumBoundaryPlanes { get; }
    }

    public interface IVisualizationConstraints
    {
        int MaxDisplayPointCount { get; set; }
        int MaxLoadPointCount { get; set; }
        double MaxRenderError { get; set; }
    }

    public class VisualizationConstraints : IVisualizationConstraints
    {
        public VisualizationConstraints() { RestoreDefaults(); }

        public int MaxDisplayPointCount { get; set; }
        public int MaxLoadPointCount { get; set; }
        public double MaxRenderError { get; set; }

        public void RestoreDefaults()
        {
            MaxDisplayPointCount = 5000000;
            MaxLoadPointCount = 10000000;
            MaxRenderError = 1.0;
        }
    }

    /// <summary>Shows the filtered points of a cloud: the filters (ANDed) and the fields each shown point carries.</summary>
    public interface IVisualizationManager : IDisposable
    {
        TypeInfo RequestedPropertyTypes { get; }
        bool HasFilter { get; }
        IFilterBuilder Filter { get; }
        IVProgressMonitor PinningProgressMonitor { get; }
        void AddFilter(IFilterBuilder filter);
        void ClearFilter();
    }

    /// <summary>Serves the points in view in blocks: OnChangeCamera, then GetBlockList, then GetBlockDataList.</summary>
    public interface IVisualizationManagerCacheable : IVisualizationManager
    {
        void OnChangeCamera(ICamera camera, IVisualizationConstraints constraints);
        IVUniformIterator<NVBlockDescriptionEx> GetBlockList(ICamera camera, IVisualizationConstraints constraints);
        List<NVBlockDataEx> GetBlockDataList(IList<IList<byte>> blockIds);
    }

    public class NVBlockDescriptionEx
    {
        public IList<byte> BlockId { get; set; }
    }

    /// <summary>A block's records (requested fields, packed) and the transform to apply to their locations.</summary>
    public class NVBlockDataEx
    {
        public long RecordCount { get; set; }
        public IVUniformIterator<NVPrimitiveNamedValuesEx> Data { get; set; }
        public double[] TransformMatrix { get; set; }
    }

    internal class VisualizationManager : IVisualizationManagerCacheable
    {
        private const int BlockSize = 8192;
        private readonly PointContainer _container;
        private readonly List<IFilterBuilder> _filters = new List<IFilterBuilder>();
        private readonly Dictionary<int, IList<long>> _blocks = new Dictionary<int, IList<long>>();

        internal VisualizationManager(PointContainer container)
        {
            _container = container;
            RequestedPropertyTypes = TypeInfoFactory.GetTypeInfo(typeof(NVPrimitiveNamedValuesEx));
            RequestedPropertyTypes.AddField(WellKnownFields.Location3DProperty);
            PinningProgressMonitor = Done();
        }

        public TypeInfo RequestedPropertyTypes { get; private set; }

        public IVProgressMonitor PinningProgressMonitor { get; private set; }

        public bool HasFilter { get { lock (_filters) return _filters.Count > 0; } }

        public IFilterBuilder Filter
        {
            get
            {
                lock (_filters)
                {
                    var all = new FilterBooleanIntersection();
                    _filters.ForEach(all.Add);
                    return _filters.Count == 1 ? _filters[0] : all;
                }
            }
        }

        public void AddFilter(IFilterBuilder filter) { lock (_filters) _filters.Add(filter); }

        public void ClearFilter() { lock (_filters) _filters.Clear(); }

        public void OnChangeCamera(ICamera camera, IVisualizationConstraints constraints) { PinningProgressMonitor = Done(); }

        /// <summary>The filtered points inside the camera's frustum (at most MaxDisplayPointCount, spread evenly), in blocks.</summary>
        public IVUniformIterator<NVBlockDescriptionEx> GetBlockList(ICamera camera, IVisualizationConstraints constraints)
        {
            var table = _container.Table;
            var frustum = new PointCloudEngine.PointClouds.Queries.Utilities.FilterHalfspaces();
            foreach (var plane in camera.FrustumBoundaryPlanes)
            {
                frustum.Add(plane);
            }
            var inView = frustum.Compile(table);
            var filtered = HasFilter ? Filter.Compile(table) : row => true;
            var rows = PointThinning.Spread(table.AllRows().Where(row => inView(row) && filtered(row)).ToList(), constraints.MaxDisplayPointCount);
            var blocks = new List<NVBlockDescriptionEx>();
            lock (_blocks)
            {
                _blocks.Clear();
                foreach (var block in BlockLevels.Split(rows, BlockSize))
                {
                    _blocks[blocks.Count] = block;
                    blocks.Add(new NVBlockDescriptionEx { BlockId = BitConverter.GetBytes(blocks.Count) });
                }
            }
            return TableIterator.Create(table, Enumerable.Range(0, blocks.Count).Select(i => (long)i).ToList(), row => blocks[(int)row]);
        }

        /// <summary>The blocks' records with the requested fields, in the order of the ids; they join the cache.</summary>
        public List<NVBlockDataEx> GetBlockDataList(IList<IList<byte>> blockIds)
        {
            var fields = RequestedPropertyTypes.Fields.ToList();
            var result = new List<NVBlockDataEx>(blockIds.Count);
            foreach (var id in blockIds)
            {
                IList<long> rows;
                lock (_blocks)
                {
                    _blocks.TryGetValue(BitConverter.ToInt32(id.ToArray(), 0), out rows);
                }
                rows = rows ?? new long[0];
                _container.MarkCached(rows);
                var data = _container.Table.Select(fields, rows);
                result.Add(new NVBlockDataEx
                {
                    RecordCount = data.Count,
                    Data = TableIterator.Create(data, data.AllRows(), data.GetNamedValues),
                    TransformMatrix = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }
                });
            }
            return result;
        }

        public void Dispose() { ClearFilter(); }

        private static IVProgressMonitor Done()
        {
            var monitor = new BasicRemoteProgressMonitor();
            monitor.SetDone(null);
            return new LocalProgressMonitor(monitor);
        }
    }
}
