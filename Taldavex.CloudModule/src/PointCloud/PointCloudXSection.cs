/*
 * Loads point cloud points around a set of cross-section creation points into the engine cache,
 * collects the points for each section, and turns them into 2D polylines. Every creation point
 * becomes a set of bounding planes and then a half-space filter. LoadPointsIntoCache unites these
 * filters into one cache-loading query. CollectXSecPoints intersects one section's filter with
 * optional exclusion-bound filters and reads the matching points. XSecGenerator picks the sections
 * and GeneratePolyline runs them on parallel tasks, using image processing or triangulation, then
 * simplification, deviation statistics, Douglas-Peucker sampling and left-to-right ordering. All
 * of this state lives on one shared instance: the point cloud, cached creation points, cache
 * boundary, cache query, cancellation source and done event. The expected call order is
 * Initialize, then LoadPointsIntoCache, then XSecGenerator. AbortXSectionGeneration, Close and
 * Exit stop and tear this down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Taldavex.CloudModule.DataHolders;
using Taldavex.CloudModule.Interfaces;
using Taldavex.CloudModule.PointCloud.Exceptions;
using Taldavex.CloudModule.Utilities;
using Taldavex.CloudModule.XSectionGenAlgorithms;
using Taldavex.CloudModule.XSectionGenAlgorithms.CurveFittingAlgorithms;
using Taldavex.CloudModule.XSectionGenAlgorithms.SamplingAlgorithms;
using Taldavex.CloudModule.XSectionGenAlgorithms.TriangulationAlgorithms;
using log4net;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Core.Utilities;
using LeicaGeosystems.ApiFramework.Properties.Queries;
using LeicaGeosystems.ApiFramework.Properties.Queries.Utilities;
using LeicaGeosystems.PointCloudEngine.PointClouds.Queries.Utilities;
using LeicaGeosystems.PointCloudEngine.PointClouds.Utilities;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;


namespace Taldavex.CloudModule.PointCloud
{
    /// <summary>
    /// Singleton that holds all generation state between calls, so the cached creation points
    /// stored by LoadPointsIntoCache are the ones that XSecGenerator later reads.
    /// </summary>
    public sealed class PointCloudXSection
    {
        /// <summary>
        /// Logger instance.
        /// </summary>
        private static readonly ILog SLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Signalled when cross-section generation has finished.
        /// </summary>
        private AutoResetEvent _taskDoneEvent;

        /// <summary>
        /// Cancellation source for cross-section generation.
        /// </summary>
        private CancellationTokenSource _xSecCancellationTokenSource;

        /// <summary>
        /// Instance of PointCloudXSection
        /// </summary>
        private static PointCloudXSection _sPointCloudXSection;

        /// <summary>
        /// Object of PointCloudFilter containing the Instance of PointCloud class
        /// </summary>
        private PointCloud _pointCloudInstance;

        /// <summary>
        /// This stores the cache query object.
        /// </summary>
        internal IRCacheLoadingQuery CacheQuery { get; set; }


        /// <summary>
        /// Method to get the processor number.
        /// </summary>
        /// <returns>Processor or core number</returns>
        public static int GetCurrentProcessorNumber()
        {
            // Thread.GetCurrentProcessorId reports the processor the calling thread ran on at the
            // moment of the call, and the thread may move right afterwards. Here the value only
            // goes into the per-section log text of the two polyline generators.
            return Thread.GetCurrentProcessorId();
        }

        /// <summary>
        /// private Constructor for singleton.
        /// </summary>
        private PointCloudXSection()
        { }

        /// <summary>
        /// Gets a singleton instance of PointCloudXSection class.
        /// </summary>
        public static PointCloudXSection Instance
        {
            get
            {
                // The instance is created on first read and kept until Exit clears the static
                // field. The next read after that builds a fresh instance with no point cloud,
                // which needs Initialize again.
                if (_sPointCloudXSection == null)
                {
                    _sPointCloudXSection = new PointCloudXSection();
                }
                return _sPointCloudXSection;
            }
        }

        /// <summary>
        /// Gets or sets the Cross-Section Creation Points.
        /// </summary>
        internal List<CMCrossSecCreationPoint> CacheXSectionCreationPoints { get; set; }

        /// <summary>
        /// Gets or sets the Boundary cached for generation of cross-sections.
        /// </summary>
        internal List<CMPoint2D> CacheBoundary { get; set; }

        /// <summary>
        /// Initializer method for the PointCloudXSection class.
        /// </summary>
        /// <param name="pointCloudInstance">Reference to the PointCloud class</param>
        public void Initialize(PointCloud pointCloudInstance)
        {
            // Only the reference is stored. LoadPointsIntoCache and CollectXSecPoints check it and
            // its Properties3D for null, and in that case they log an error instead of throwing.
            _pointCloudInstance = pointCloudInstance;
        }

        /// <summary>
        /// The destructor for PointCloudXSection class, this performs miscellaneous tasks.
        /// </summary>
        internal void Close()
        {
            // A running generation is cancelled and waited for first, so that no task is still
            // collecting points while the cached lists and the cache query are released below.
            AbortXSectionGeneration();
            // The creation-point list is the same list object the caller passed to
            // LoadPointsIntoCache, so Clear empties the caller's list as well, not just this
            // reference.
            if (CacheXSectionCreationPoints != null)
            {
                CacheXSectionCreationPoints.Clear();
                CacheXSectionCreationPoints = null;
            }
            if (CacheBoundary != null)
            {
                CacheBoundary.Clear();
                CacheBoundary = null;
            }

            // The query that loaded the cache is disposed and cleared. A later LoadPointsIntoCache
            // builds a new one.
            if (CacheQuery != null)
            {
                CacheQuery.Dispose();
                CacheQuery = null;
            }

            // The event and the cancellation source can be disposed only after
            // AbortXSectionGeneration has returned. XSecGenerator recreates both on its next call,
            // and AbortXSectionGeneration does nothing while the source is null.
            if (_taskDoneEvent != null)
            {
                _taskDoneEvent.Dispose();
                _taskDoneEvent = null;
            }

            if (_xSecCancellationTokenSource != null)
            {
                _xSecCancellationTokenSource.Dispose();
                _xSecCancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Performs exit tasks on loading plugin
        /// </summary>
        internal void Exit()
        {
            // Exit also drops the point cloud and the static instance, so the next Instance read
            // starts from an empty object.
            Close();
            _pointCloudInstance = null;
            _sPointCloudXSection = null;
        }

        /// <summary>
        /// Loads points into cache for generation of cross-sections.
        /// </summary>
        /// <param name="positions">Creation points used for loading points in cache</param>
        /// <param name="progress">Optional, to track progress</param>
        public void LoadPointsIntoCache(List<CMCrossSecCreationPoint> positions, ICMProgressIndicator progress = null)
        {
            SLog.Info("Enter LoadPointsIntoCache");
            // Without an opened point cloud nothing is changed: the earlier cached points and
            // query stay as they were, and only an error is logged.
            if (_pointCloudInstance != null && _pointCloudInstance.Properties3D != null)
            {
                // The caller's list is kept by reference. Setting CacheBoundary to null makes
                // XSecGenerator take its creation-point branch instead of the boundary branch.
                CacheXSectionCreationPoints = positions;
                CacheBoundary = null;

                Stopwatch stopWatch = Stopwatch.StartNew();
                // The per-section half-space filters are combined as a union. A point is loaded
                // when it lies within any one of the sections.
                FilterBooleanUnion filterBoundaryUnion = new FilterBooleanUnion();

                PointCloudQueryConstraint queryConstraint = new PointCloudQueryConstraint();

                if (progress != null)
                {
                    // The indicator is reset to zero before any query work starts.
                    progress.Update(0f);
                }

                PointCloudFilter filterInstance = PointCloudFilter.Instance;
                for (int i = 0; i < CacheXSectionCreationPoints.Count; ++i)
                {
                    // Each creation point yields its bounding planes, and these become one
                    // half-space filter added to the union.
                    List<CMPlane> planes = CloudModuleUtility.CreatePlanesFromXSectionCreationPoint(CacheXSectionCreationPoints[i]);
                    filterBoundaryUnion.Add(CloudModuleUtility.CreateFilterHalfSpaces(planes));
                }

                // When the union compares equal to a fresh, empty union, no query runs and only a
                // warning is logged. The timing line below is still written.
                if (!filterBoundaryUnion.Equals(new FilterBooleanUnion()))
                {
                    // The loading query is not limited to the cache. CollectXSecPoints, by
                    // contrast, sets this flag from its isFromCache argument.
                    queryConstraint.IsCacheLimited = false;
                    queryConstraint.AddFilter(filterBoundaryUnion);

                    // The visualization filter, when present, is added as a second filter of the
                    // same constraint, next to the section union.
                    if (_pointCloudInstance.VisualizationManager != null && _pointCloudInstance.VisualizationManager.HasFilter == true)
                    {
                        queryConstraint.AddFilter(_pointCloudInstance.VisualizationManager.Filter);
                    }

                    try
                    {
                        // Any earlier cache query is disposed before being replaced, so only the
                        // latest loading query is held.
                        if (CacheQuery != null)
                        {
                            CacheQuery.Dispose();
                            CacheQuery = null;
                        }
                        // The as cast yields null when the created query is of another type. The
                        // next line then throws, and the catch turns that into LoadPtsException.
                        CacheQuery = PointCloudUtility.CreateVisualizationQuery(_pointCloudInstance.Properties3D, queryConstraint) as IRCacheLoadingQuery;

                        // ExecuteSilently returns a progress monitor. It is handed with the
                        // optional indicator to AsyncWaitAndUpdateProgress and disposed when that
                        // call returns.
                        using (IVProgressMonitor monitor = CacheQuery.ExecuteSilently())
                        {
                            CloudModuleUtility.AsyncWaitAndUpdateProgress(monitor, progress);
                        }
                    }
                    catch (Exception ex)
                    {
                        // On failure the partly built query is disposed, so CacheQuery is null
                        // afterwards. The original exception survives only as text inside
                        // LoadPtsException.
                        if (CacheQuery != null)
                        {
                            CacheQuery.Dispose();
                            CacheQuery = null;
                        }
                        SLog.Fatal(ex.ToString());
                        throw new LoadPtsException(ex.ToString());
                    }
                }
                else
                {
                    SLog.Warn("Cross-section creation point's collection is empty.");
                }

                // Elapsed time is printed for every opened-cloud call, including the case where no
                // query ran.
                Console.WriteLine("Loading of Points completed : " + stopWatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " milliSeconds.");
            }
            else
            {
                SLog.Error("Point cloud is not opened.");
            }
            SLog.Info("Exit LoadPointsIntoCache");
        }

        /// <summary>
        /// Collects Points for generating cross-sections
        /// </summary>
        /// <param name="creationPoint">The base point of the cross-section for collecting the points</param>
        /// <param name="isFromCache">Indicates whether to collect points from cache</param>
        /// <param name="isApplyExclusionBounds">Indicates whether to apply exclusion bounds</param>
        /// <param name="isNegateExBounds">Indicates whether to negate exclusion bounds</param>
        /// <returns>List of 3D Points</returns>
        public List<CMPoint3D> CollectXSecPoints(CMCrossSecCreationPoint creationPoint, bool isFromCache, bool isApplyExclusionBounds, bool isNegateExBounds = false)
        {
            SLog.Info("Enter CollectXSecPoints");
            // Callers get an empty list, not an exception, when no point cloud is opened.
            List<CMPoint3D> xSectionCollectedPoints = new List<CMPoint3D>();

            if (_pointCloudInstance != null && _pointCloudInstance.Properties3D != null)
            {
                // This method runs concurrently from the generation tasks. Apart from the point
                // cloud reference it works only on locals and on the creation point passed in.
                PointCloudFilter pointCloudFilter = _pointCloudInstance.FilterInstance;

                // All filters below go into one intersection. A point must lie inside the
                // section's half-spaces and also pass the exclusion filter.
                List<CMPlane> planes = CloudModuleUtility.CreatePlanesFromXSectionCreationPoint(creationPoint);

                //Aggregate filters so each filter is applied to the data sequentially
                FilterBooleanIntersection filterIntersection = new FilterBooleanIntersection();
                filterIntersection.Add(CloudModuleUtility.CreateFilterHalfSpaces(planes));

                // Exclusion bounds are applied only when requested and when the creation point has
                // at least one of them.
                if (isApplyExclusionBounds == true && creationPoint.ExclusionBounds != null && creationPoint.ExclusionBounds.Count > 0)
                {
                    // bounds2D keeps the order of ExclusionBounds. GetExclusionBoundsFilter reads
                    // ExclusionBounds[i].Method with the same index i, so one entry must be added
                    // per exclusion bound, even if it holds no polygons.
                    List<List<List<CMPointOH>>> bounds2D = new List<List<List<CMPointOH>>>(creationPoint.ExclusionBounds.Count);
                    foreach (CMExclusionBounds exclusion in creationPoint.ExclusionBounds)
                    {
                        // HandleConcavePolygons returns a list of polygons for one exclusion
                        // bound. Each polygon is converted back to CMPointOH, giving one list of
                        // parts per bound.
                        List<List<CMPoint2D>> validPolygons = pointCloudFilter.HandleConcavePolygons(CloudModuleUtility.ConvertCMPointOHToCMPoint2D(exclusion.Bounds), false);
                        List<List<CMPointOH>> boundParts = new List<List<CMPointOH>>(validPolygons.Count);

                        foreach (List<CMPoint2D> polygon in validPolygons)
                        {
                            boundParts.Add(CloudModuleUtility.ConvertCMPoint2DToCMPointOH(polygon));
                        }

                        bounds2D.Add(boundParts);
                    }

                    List<List<List<CMPoint3D>>> bounds3D = new List<List<List<CMPoint3D>>>(bounds2D.Count);
                    foreach (List<List<CMPointOH>> bounds in bounds2D)
                    {
                        // Each bound's parts are placed onto the 3D plane of this section, which
                        // is defined by PointXYZD.
                        bounds3D.Add(CloudModuleUtility.Project2DPointsOn3DPlane(bounds, creationPoint.PointXYZD));
                    }

                    // The exclusion filter is added to the same intersection as the section
                    // half-spaces.
                    filterIntersection.Add(GetExclusionBoundsFilter(bounds3D, creationPoint, isNegateExBounds));
                }

                PointCloudQueryConstraint queryConstraint = new PointCloudQueryConstraint();
                queryConstraint.AddFilter(filterIntersection);

                if (_pointCloudInstance.VisualizationManager != null && _pointCloudInstance.VisualizationManager.HasFilter == true)
                {
                    queryConstraint.AddFilter(_pointCloudInstance.VisualizationManager.Filter);
                }

                // With isFromCache set, the query is limited to the cache filled by
                // LoadPointsIntoCache. Otherwise it reads the full cloud.
                queryConstraint.IsCacheLimited = isFromCache;
                try
                {
                    // Both the query and the data source are disposed by the using blocks, also
                    // when enumeration throws.
                    using (IRQuery query = PointCloudUtility.CreateQuery(_pointCloudInstance.Properties3D, queryConstraint))
                    {
                        using (ValueTypePropertyDataSource<CMPoint3D> data = new BasicValueTypePropertyDataSource<CMPoint3D>(query, PointCloudConstants.DataSourceCacheSize))
                        {
                            // Points are copied one by one into the result, in the order the data
                            // source yields them.
                            foreach (CMPoint3D point3D in data)
                            {
                                xSectionCollectedPoints.Add(point3D);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure discards any points already gathered. It is logged and rethrown as
                    // CollectCrossSectionPointsException carrying the original text.
                    SLog.Fatal(ex.ToString());
                    throw new CollectCrossSectionPointsException(ex.ToString());
                }
            }
            else
            {
                SLog.Error("Point cloud is not opened.");
            }
            SLog.Info("Exit CollectXSecPoints");
            return xSectionCollectedPoints;
        }

        /// <summary>
        /// Stops the cross-section generation operation.
        /// </summary>
        public void AbortXSectionGeneration()
        {
            SLog.Info("Enter AbortXSectionGeneration");

            // Only a live, not yet cancelled source is cancelled. A second call, or a call before
            // any generation, returns at once without waiting.
            if (_xSecCancellationTokenSource != null && _xSecCancellationTokenSource.IsCancellationRequested == false)
            {
                _xSecCancellationTokenSource.Cancel();

                if (_taskDoneEvent != null)
                {
                    // WaitOne blocks until the finally block of XSecGenerator sets the event. If
                    // that generation has already finished, the stored signal is consumed here and
                    // the wait returns at once, since an AutoResetEvent resets after releasing one
                    // waiter.
                    _taskDoneEvent.WaitOne();
                }
            }
            SLog.Info("Exit AbortXSectionGeneration");
        }

        /// <summary>
        /// Generates Cross-Sections.
        /// </summary>
        /// <param name="simplificationParameters">Optional, set the simplification parameter</param>
        /// <param name="sampleParameters">Optional, set the sampling parameter</param>
        /// <param name="crossSecCreationPoint">Optional, crossSecCreationPoint should not be provided if cross-section is to be created using cache boundary, e.g. In Analyze mode</param>
        /// <param name="imageParameters">Optional, set to use Image Parameters algorithms</param>
        /// <param name="triangulationParameters">Optional, set to use Image Parameters algorithms</param>
        /// <param name="progress">Optional, to track progress</param>
        /// <returns>Collection of Poylines</returns>
        public List<KeyValuePair<double, List<List<CMPointOH>>>> XSecGenerator(SimplificationParameters simplificationParameters, SamplingParameters sampleParameters, CMCrossSecCreationPoint crossSecCreationPoint = default(CMCrossSecCreationPoint), ImageProcessParameters imageParameters = default(ImageProcessParameters), TriangulationParameters triangulationParameters = default(TriangulationParameters), ICMProgressIndicator progress = null)
        {
            SLog.Info("Enter XSecGenerator");
            // Every early return hands back this list, empty.
            List<KeyValuePair<double, List<List<CMPointOH>>>> polylineCollection = new List<KeyValuePair<double, List<List<CMPointOH>>>>();

            // A new source is made on every call, and the earlier one is disposed;
            // AbortXSectionGeneration only ever cancels the latest source.
            _xSecCancellationTokenSource?.Dispose();
            _xSecCancellationTokenSource = new CancellationTokenSource();
            CancellationToken xSecCancellationToken = _xSecCancellationTokenSource.Token;

            try
            {
                // A fresh, unsignalled event is created for each run. The finally block below
                // signals it however the run ends.
                _taskDoneEvent?.Dispose();
                _taskDoneEvent = new AutoResetEvent(false);

                // A non-empty CacheBoundary is checked first and takes priority over the cached
                // creation points.
                if (CacheBoundary != null && CacheBoundary.Count > 0)
                {
                    /* CacheBoundary != null means this function is called from Analyze mode. 
                     * In Analyze mode selecting a particular cross-section to recalculate is optional. 
                     * To generate all the cross-sections from Analyze mode, call this function with 
                     * crossSecCreationPoint == default(CloudModuleDataHolders.CMCrossSecCreationPoint)
                     * To generate a particular cross-section from analyze mode pass crossSecCreationPoint with value.
                     */
                    if (crossSecCreationPoint.Equals(default(CMCrossSecCreationPoint)))
                    {
                        // In this branch a default creation point is rejected. The
                        // ArgumentException reaches the caller after the finally block has set the
                        // done event.
                        throw new ArgumentException("No cross-section selected to generate in Analyze mode. Select a particular cross-section to generate.");
                    }
                    else
                    {
                        // Only X and Y of PointXYZD are tested against the boundary polygon; Z
                        // plays no part.
                        if (CloudModuleUtility.IsPointInsidePolygon(new CMPoint2D() { X = crossSecCreationPoint.PointXYZD.X, Y = crossSecCreationPoint.PointXYZD.Y }, CacheBoundary) == true)
                        {
                            // A section inside the boundary is always collected from cache.
                            polylineCollection = GeneratePolyline(new List<CMCrossSecCreationPoint>() { crossSecCreationPoint }, triangulationParameters, imageParameters, simplificationParameters, sampleParameters, true, progress);
                        }
                        else
                        {
                            throw new ArgumentException("Selected cross-section base point is not inside the cache points boundary.");
                        }
                    }
                }
                else if (CacheXSectionCreationPoints != null && CacheXSectionCreationPoints.Count > 0)
                {
                    // With no section given, every cached creation point is generated, all from
                    // cache.
                    if (crossSecCreationPoint.Equals(default(CMCrossSecCreationPoint)))
                    {
                        polylineCollection = GeneratePolyline(CacheXSectionCreationPoints, triangulationParameters, imageParameters, simplificationParameters, sampleParameters, true, progress);
                    }
                    else
                    {
                        // A given section reads from cache only if its SectionKey exactly equals a
                        // cached one. For example, with cached keys 10.0 and 20.0, a request for
                        // 20.0 uses the cache, while 15.0 reads the full cloud.
                        bool isFromCache = false;
                        for (int i = 0; i < CacheXSectionCreationPoints.Count; i++)
                        {
                            if (crossSecCreationPoint.SectionKey == CacheXSectionCreationPoints[i].SectionKey)
                            {
                                isFromCache = true;
                                break;
                            }
                        }

                        polylineCollection = GeneratePolyline(new List<CMCrossSecCreationPoint>() { crossSecCreationPoint }, triangulationParameters, imageParameters, simplificationParameters, sampleParameters, isFromCache, progress);
                    }
                }
                else
                {
                    // Without cached points or a boundary, nothing is generated. The finally block
                    // still sets the done event before this return completes.
                    SLog.Warn("No points are loaded into cache to generate cross-sections. Call LoadPointsIntoCache before calling XSecGenerator.");
                    return polylineCollection;
                }
            }
            finally
            {
                // Setting the event on every exit, normal or exceptional, releases any
                // AbortXSectionGeneration waiting for this run.
                _taskDoneEvent.Set();
            }
            SLog.Info("Exit XSecGenerator");
            return polylineCollection;
        }

        /// <summary>
        /// Returns the filter builder object.
        /// </summary>
        /// <param name="bounds3D">List of exclusion bounds</param>
        /// <param name="creationPoint">Base point of the cross-section</param>
        /// <param name="isNegate">Indicates whether to negate the IFilterBuilder</param>
        /// <returns>IFilterBuilder object</returns>
        internal IFilterBuilder GetExclusionBoundsFilter(List<List<List<CMPoint3D>>> bounds3D, CMCrossSecCreationPoint creationPoint, bool isNegate)
        {
            PointCloudFilter pointCloudFilter = PointCloudFilter.Instance;
            IFilterBuilder exclusionFilterBuilder;
            // With isNegate, per-bound filters are combined by union and each one's negation flag
            // is flipped below. By De Morgan, the union of the negated filters equals the negation
            // of the plain intersection, so isNegate inverts the whole exclusion result.
            if (isNegate == true)
            {
                exclusionFilterBuilder = new FilterBooleanUnion();
            }
            else
            {
                exclusionFilterBuilder = new FilterBooleanIntersection();
            }

            // Index i must match creationPoint.ExclusionBounds[i], because the exclusion method is
            // read from there below.
            for (int i = 0; i < bounds3D.Count; ++i)
            {
                IFilterBuilder filter = null;
                FilterBooleanUnion filterBoundaryUnion = new FilterBooleanUnion();


                List<List<CMPoint3D>> boundsPart = bounds3D[i];

                // Every part of one bound becomes one set of half-spaces. The parts are united, so
                // a point belongs to the bound when it lies inside any part.
                foreach (List<CMPoint3D> boundary in boundsPart)
                {
                    List<CMPlane> planes = new List<CMPlane>();

                    // A part needs at least three points to enclose an area. Shorter parts are
                    // skipped with a warning and add nothing to the union.
                    if (boundary.Count > 2)
                    {
                        for (int j = 0; j < boundary.Count; ++j)
                        {
                            CMPoint3D start = boundary[j];
                            // The modulo closes the outline. With four points, j = 3 pairs the
                            // last point with point 0.
                            CMPoint3D end = boundary[(j + 1) % boundary.Count];

                            // The angle is the section direction turned back by a quarter turn.
                            // The offset point below is built from it.
                            double sectionDirection = creationPoint.PointXYZD.Direction - (Math.PI / 2);

                            // The third point lies one unit from the edge midpoint along (sin d,
                            // -cos d), at the midpoint height. For Direction = π/2, d = 0, so the
                            // point is the midpoint moved by (0, -1). With start and end it fixes
                            // a plane through the edge.
                            CMPoint3D pDir1 = new CMPoint3D()
                            {
                                X = ((start.X + end.X) / 2) + (Math.Sin(sectionDirection) * 1),
                                Y = ((start.Y + end.Y) / 2) - (Math.Cos(sectionDirection) * 1),
                                Z = (((start.Z + end.Z) / 2) * 1)
                            };

                            CMPlane plane = CloudModuleUtility.ObliquePlane(start, end, pDir1, true, 0);

                            /* Find the out direction of the plane, distance between a plane and point, the sign of the distance(+ive or -ive), 
                             * decides that point lies on which side of the plane, if the point is in the direction of normal the distance is +ive*/
                            CMPoint3D point = boundary[(j + 2) % boundary.Count] - start;
                            // The dot product of the normal with the vector from start to the
                            // vertex two steps ahead gives that vertex's side of the plane. A
                            // negative value flips both the normal and the offset, so the
                            // polygon's own vertices lie on the positive side. For example, normal
                            // (1,0,0) and vector (-2,0,0) give -2, so the normal becomes (-1,0,0).
                            double distance = (plane.Normal.X * point.X) + (plane.Normal.Y * point.Y) + (plane.Normal.Z * point.Z);
                            if (distance < 0)
                            {
                                plane.Normal *= -1;
                                plane.Offset *= -1;
                            }

                            planes.Add(plane);
                        }

                        // The half-spaces of one part, one per edge, become one filter in this
                        // bound's union.
                        filterBoundaryUnion.Add(CloudModuleUtility.CreateFilterHalfSpaces(planes));
                    }
                    else
                    {
                        SLog.Warn("Boundary is invalid");
                    }
                }

                // Negate boolean operation depending on the method set
                bool isNegateInner = (creationPoint.ExclusionBounds[i].Method == CMExclusionBounds.ExclusionMethod.Inside);

                // Overall negate flag should negate inner flag too
                if (isNegate == true)
                {
                    // Flipping the flag here is what makes the union chosen above equal the
                    // negation of the intersection.
                    isNegateInner = !isNegateInner;
                }

                // Negate if exclusion method is "negate"
                if (isNegateInner == true)
                {
                    // Inside-method bounds, unless flipped by isNegate, keep only points outside
                    // the bound's union.
                    filter = new FilterBooleanNegation(filterBoundaryUnion);
                }
                else
                {
                    filter = filterBoundaryUnion;
                }

                ((FilterListBase)exclusionFilterBuilder).Add(filter);
            }

            // Bounds with only invalid parts still add their, possibly empty, union or its
            // negation to the combined builder.
            return exclusionFilterBuilder;
        }

        /// <summary>
        /// Generates cross-section polylines.
        /// </summary>
        /// <param name="xSecCreaPoints">List of cross-section base points used to generate each cross-section polyline</param>
        /// <param name="triangulationParameters">Triangulation parameters object</param>
        /// <param name="imageParameters">Image Processing parameters object</param>
        /// <param name="simpliParams">Simplification parameters object</param>
        /// <param name="sampleParams">Sampling parameters object</param>
        /// <param name="isFromCache">Indicates whether to collect points from cache</param>
        /// <param name="progress">Cross-section generation progress indication interface object</param>
        /// <returns>Collection of Polylines with cross-section Station-Key as the Key</returns>
        private List<KeyValuePair<double, List<List<CMPointOH>>>> GeneratePolyline(List<CMCrossSecCreationPoint> xSecCreaPoints, TriangulationParameters triangulationParameters, ImageProcessParameters imageParameters, SimplificationParameters simpliParams, SamplingParameters sampleParams, bool isFromCache, ICMProgressIndicator progress = null)
        {
            int pointCount = xSecCreaPoints.Count;
            // The result has exactly one entry per creation point, in the same order as the input.
            List<KeyValuePair<double, List<List<CMPointOH>>>> polylineCollection = new List<KeyValuePair<double, List<List<CMPointOH>>>>(pointCount);

            // The token comes from the source XSecGenerator has just created. It is already
            // cancelled only if AbortXSectionGeneration ran in between.
            CancellationToken token = _xSecCancellationTokenSource.Token;
            if (token.IsCancellationRequested == true)
            {
                SLog.Info("Cross section generation was cancelled before it got started");
                return polylineCollection;
            }

            for (int i = 0; i < pointCount; i++)
            {
                // Every slot is filled first with the section key and a null polyline. Tasks can
                // then write by index without adding to the list, and sections that never finish
                // stay null in the result.
                polylineCollection.Add(new KeyValuePair<double, List<List<CMPointOH>>>(xSecCreaPoints[i].SectionKey, null));
            }

            // Up to twice the processor count of sections run at once; for example, 8 processors
            // allow 16 tasks in flight.
            int taskCount = (Environment.ProcessorCount * 2);
            List<Task> xSecGenTasks = new List<Task>(taskCount);
            int startIndex = 0;
            // The first batch covers indexes 0 up to min(taskCount, pointCount). With 5 sections
            // and 16 tasks, endIndex becomes 5. With no sections the loop below never runs and the
            // empty list is returned.
            int endIndex = taskCount;

            if (taskCount > pointCount)
            {
                endIndex = pointCount;
            }

            // Overall progress of the cross-section creation tasks
            float progressIncrementer = 0;
            float progressOfTasks = 0;

            // Each finished task adds 1/pointCount to the reported progress; for example, 4
            // sections give steps of 0.25.
            if (progress != null)
            {
                // Total progress of cross section creation is divided by the number of cross-sections
                progressIncrementer = (float)1 / pointCount;
            }

            Stopwatch stopWatch = Stopwatch.StartNew();
            // The loop runs until every section index has been started. Each pass launches a
            // batch, waits for at least one task, then frees slots for more.
            while (startIndex < pointCount)
            {
                for (int i = startIndex; i < endIndex; i++)
                {
                    // The index is passed as task state, not captured, so each task sees its own
                    // value of i. Passing the token means a task cancelled before it starts never
                    // runs its body.
                    Task xSecTask = Task.Factory.StartNew((arg) =>
                    {
                        // Throwing with the same token ends the task as Canceled rather than
                        // Faulted, which the catch blocks below tell apart.
                        if (token.IsCancellationRequested == true)
                        {
                            token.ThrowIfCancellationRequested();
                        }

                        int index = (int)arg;
                        List<List<CMPointOH>> polyline = new List<List<CMPointOH>>(0);
                        // Image processing wins when both parameter sets are given. With neither
                        // given, an empty polyline is stored for the section.
                        if (!imageParameters.Equals(default(ImageProcessParameters)))
                        {
                            polyline = GeneratePolylineUsingImageProcessing(xSecCreaPoints[index], imageParameters, simpliParams, sampleParams, isFromCache);
                        }
                        else if (!triangulationParameters.Equals(default(TriangulationParameters)))
                        {
                            polyline = GeneratePolylineUsingTriangulation(xSecCreaPoints[index], triangulationParameters, simpliParams, sampleParams, isFromCache);
                        }

                        // Each task writes only the slot at its own index, replacing the null
                        // placeholder.
                        polylineCollection[index] = new KeyValuePair<double, List<List<CMPointOH>>>(xSecCreaPoints[index].SectionKey, polyline);

                    }, i, token);

                    xSecGenTasks.Add(xSecTask);
                }

                // All indexes below endIndex have now been started.
                startIndex = endIndex;

                try
                {
                    // if all the tasks are finished then break from the loop, else fire another task
                    if (startIndex == pointCount)
                    {
                        // Once every section has started, the remaining tasks are awaited and
                        // progress jumps to 1. Tasks that finish in this last wait are not counted
                        // one by one.
                        Task.WaitAll(xSecGenTasks.ToArray());
                        if (progress != null)
                        {
                            progress.Update(1);
                        }
                        break;
                    }
                }
                catch (AggregateException ex)
                {
                    // WaitAll throws when any task faulted or was cancelled. Faults are logged and
                    // cancellations noted, and the partial result is returned with finished slots
                    // filled and the rest null.
                    bool isCanceled = false;
                    foreach (var item in ex.InnerExceptions)
                    {
                        if (item is TaskCanceledException)
                        {
                            isCanceled = true;
                        }
                        else
                        {
                            SLog.Fatal(item.ToString());
                        }
                    }

                    if (isCanceled)
                    {
                        SLog.Info("Cross section generation was cancelled.");
                    }
                    return polylineCollection;
                }

                try
                {
                    // WaitAny returns when one task ends, or throws OperationCanceledException
                    // when the token is cancelled first.
                    Task.WaitAny(xSecGenTasks.ToArray(), token);
                }
                catch (OperationCanceledException)
                {
                    try
                    {
                        // After cancellation, all started tasks are awaited so that none can still
                        // write into the result after it is returned.
                        Task.WaitAll(xSecGenTasks.ToArray());
                    }
                    catch (AggregateException ex)
                    {
                        bool isCanceled = false;
                        foreach (var item in ex.InnerExceptions)
                        {
                            if (item is TaskCanceledException)
                            {
                                isCanceled = true;
                            }
                            else
                            {
                                SLog.Fatal(item.ToString());
                            }
                        }

                        if (isCanceled)
                        {
                            SLog.Info("Cross section generation was cancelled.");
                        }
                    }

                    return polylineCollection;
                }

                // Check from tasks on the list which are completed and remove from the list
                for (int i = 0; i < xSecGenTasks.Count; i++)
                {
                    // Completed tasks, whether successful, faulted or cancelled, are removed, and
                    // i-- keeps the scan on the element shifted into place. Each removal advances
                    // progress by one step.
                    if (xSecGenTasks[i].IsCompleted)
                    {
                        if (xSecGenTasks[i].IsFaulted)
                        {
                            // Only the first inner exception is logged. The faulted section's slot
                            // stays null and generation carries on with the others.
                            SLog.Fatal(xSecGenTasks[i].Exception.InnerException.ToString());
                        }

                        xSecGenTasks.RemoveAt(i);
                        i--;

                        if (progress != null)
                        {
                            progressOfTasks = progressOfTasks + progressIncrementer;
                            progress.Update(progressOfTasks);
                        }
                    }
                }

                // Here we fire the tasks in the iteration equal to or less than the size of number of uncompleted tasks
                endIndex += (taskCount - xSecGenTasks.Count);

                // endIndex grows by the number of freed slots and is capped at pointCount. For
                // example, with 20 sections and 16 tasks, three finished tasks move endIndex from
                // 16 to 19, so sections 16 to 18 start next.
                if (endIndex > pointCount)
                {
                    endIndex = pointCount;
                }
            }
            // The count printed is the number of result slots, which includes sections that
            // produced no polyline.
            Console.WriteLine("Generating {0} cross-sections : {1} milliseconds.\n", polylineCollection.Count.ToString(CultureInfo.InvariantCulture), stopWatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));

            return polylineCollection;
        }

        /// <summary>
        /// Generates polyline for cross-section based on Triangulation algorithms.
        /// </summary>
        /// <param name="xSecCreationPoint">Cross-section base point</param>
        /// <param name="triParam">Triangulation parameters object</param>
        /// <param name="simpliParams">Simplification parameters object</param>
        /// <param name="sampleParams">Sampling parameters object</param>
        /// <param name="isFromCache">Indicates whether to collect points from cache</param>
        /// <returns>Polyline for cross-section</returns>
        private List<List<CMPointOH>> GeneratePolylineUsingTriangulation(CMCrossSecCreationPoint xSecCreationPoint, TriangulationParameters triParam, SimplificationParameters simpliParams, SamplingParameters sampleParams, bool isFromCache)
        {
            // Log lines are gathered and printed by one Console.WriteLine at the end. Each
            // section's lines stay together even though sections run on parallel tasks.
            StringBuilder builder = new StringBuilder(1000);
            builder.AppendFormat("CPU/Core Id: {0}\n", GetCurrentProcessorNumber().ToString(CultureInfo.InvariantCulture));
            // Exclusion bounds are applied, not negated. An exception from collection faults this
            // task, and GeneratePolyline logs it.
            List<CMPoint3D> point3D = CollectXSecPoints(xSecCreationPoint, isFromCache, true, false);

            double stationKey = xSecCreationPoint.SectionKey;

            builder.AppendFormat("Collecting XSecPts for XSec ({0}) from cache : {1}\n", stationKey.ToString(CultureInfo.InvariantCulture), isFromCache.ToString(CultureInfo.InvariantCulture));
            builder.AppendFormat("Number of XSecPts for XSec ({0}) : {1}\n", stationKey.ToString(CultureInfo.InvariantCulture), point3D.Count.ToString(CultureInfo.InvariantCulture));

            List<List<CMPointOH>> polyline = new List<List<CMPointOH>>();
            // Two or more points are triangulated. A single point becomes a one-part polyline of
            // its projection, and no points give an empty polyline.
            if (point3D.Count > 1)
            {
                List<CMPoint3D> point3DSimplified = null;

                if (simpliParams.IsSimplify == true)
                {
                    // Grid simplification with the given cell size thins the points before
                    // triangulation only.
                    point3DSimplified = PointSetProcessing.GridSimplifyingOfPointSet(point3D, simpliParams.CellSize);
                    builder.AppendFormat("Number of XSecPts after simplification of XSec ({0}) : {1}\n", stationKey.ToString(CultureInfo.InvariantCulture), point3DSimplified.Count.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    point3DSimplified = point3D;
                }

                // The limit is checked after simplification. The exception faults this section's
                // task.
                if (point3DSimplified.Count > 100000)
                {
                    throw new CrossSectionGenerationException("Point limit exceeded for triangulation.");
                }

                polyline = Triangulation.Triangulate(point3DSimplified, xSecCreationPoint.PointXYZD, triParam.MaxEdgeLength, triParam.Radius, triParam.MaxDistance);

                // Deviation is measured against all collected points projected onto the section
                // plane, not against the simplified set.
                List<CMPointOH> xSecPointsOnPlane = CloudModuleUtility.ProjectXSecPointsOn2DPlane(point3D, xSecCreationPoint.PointXYZD);
                CMLineDeviationStatistics nonSampleDeviation = Deviation.ComputeDeviation(xSecPointsOnPlane, polyline);

                // The point count is the sum over all parts of the polyline.
                int pointCount = polyline.Sum(l => l.Count);

                builder.AppendFormat("Point Count of Polyline for XSec ({0}) : {1}\n", stationKey.ToString(CultureInfo.InvariantCulture), pointCount.ToString(CultureInfo.InvariantCulture));
                builder.AppendFormat("Maximum Deviation of Polyline for XSec ({0}) : {1}\n", stationKey.ToString(CultureInfo.InvariantCulture), nonSampleDeviation.MaxDeviation.ToString(CultureInfo.InvariantCulture));
                builder.AppendFormat("Mean Deviation of Polyline for XSec ({0}) : {1}\n", stationKey.ToString(CultureInfo.InvariantCulture), nonSampleDeviation.MeanDeviation.ToString(CultureInfo.InvariantCulture));
                builder.AppendFormat("RMS Deviation of Polyline for XSec ({0}) : {1}\n", stationKey.ToString(CultureInfo.InvariantCulture), nonSampleDeviation.RootMeanSquareDeviation.ToString(CultureInfo.InvariantCulture));

                if (sampleParams.IsSampled == true)
                {
                    // The sampled polyline replaces the triangulated one, and its deviation is
                    // recomputed against the same projected points.
                    polyline = DouglasPeuckerAlgorithm.SamplePolyline(polyline, sampleParams.SampleParameters);
                    CMLineDeviationStatistics sampleDeviation = Deviation.ComputeDeviation(xSecPointsOnPlane, polyline);

                    pointCount = polyline.Sum(l => l.Count);

                    builder.AppendFormat("Point Count of Sampled Polyline for XSec ({0}) : {1}\n", stationKey.ToString(CultureInfo.InvariantCulture), pointCount.ToString(CultureInfo.InvariantCulture));
                    builder.AppendFormat("Maximum Deviation of Sampled Polyline for XSec ({0}) : {1}\n", stationKey.ToString(CultureInfo.InvariantCulture), sampleDeviation.MaxDeviation.ToString(CultureInfo.InvariantCulture));
                    builder.AppendFormat("Mean Deviation of Sampled Polyline for XSec ({0}) : {1}\n", stationKey.ToString(CultureInfo.InvariantCulture), sampleDeviation.MeanDeviation.ToString(CultureInfo.InvariantCulture));
                    builder.AppendFormat("RMS Deviation of Sampled Polyline for XSec ({0}) : {1}\n", stationKey.ToString(CultureInfo.InvariantCulture), sampleDeviation.RootMeanSquareDeviation.ToString(CultureInfo.InvariantCulture));
                }

                // Ordering happens after sampling, so the returned polyline runs left to right.
                SortLeftToRight(polyline);
            }
            else if (point3D.Count == 1)
            {
                // The single-point case skips simplification, deviation, sampling and ordering.
                polyline.Add(CloudModuleUtility.ProjectXSecPointsOn2DPlane(point3D, xSecCreationPoint.PointXYZD));
            }
            Console.WriteLine(builder.ToString());
            return polyline;
        }

        /// <summary>
        /// Generates polyline for cross-section based on ImageProcessing algorithms.
        /// </summary>
        /// <param name="xSecCreationPoint">Cross-section base point</param>
        /// <param name="imageParameters">Image processing parameters object</param>
        /// <param name="simplificationParameters">Simplification parameters object</param>
        /// <param name="sampleParameters">Sampling parameters object</param>
        /// <param name="isFromCache">Indicates whether to collect points from cache</param>
        /// <returns>Polyline for cross-section</returns>
        private List<List<CMPointOH>> GeneratePolylineUsingImageProcessing(CMCrossSecCreationPoint xSecCreationPoint, ImageProcessParameters imageParameters, SimplificationParameters simplificationParameters, SamplingParameters sampleParameters, bool isFromCache)
        {
            StringBuilder builder = new StringBuilder(1000);
            builder.AppendFormat("CPU/Core Id: {0}\n", GetCurrentProcessorNumber().ToString(CultureInfo.InvariantCulture));
            // Points are collected exactly as in the triangulation path. Collection errors fault
            // this section's task.
            List<CMPoint3D> XYZInternalPoints = CollectXSecPoints(xSecCreationPoint, isFromCache, true, false);

            double stationKey = xSecCreationPoint.SectionKey;

            builder.AppendFormat("Collecting XSecPts for XSec ({0}) from cache : {1}\n", stationKey.ToString(CultureInfo.InvariantCulture), isFromCache.ToString(CultureInfo.InvariantCulture));
            builder.AppendFormat("Number of XSecPts for XSec ({0}) : {1}\n", stationKey.ToString(CultureInfo.InvariantCulture), XYZInternalPoints.Count.ToString(CultureInfo.InvariantCulture));

            List<List<CMPointOH>> outerCurvePart = new List<List<CMPointOH>>();
            // The branches are the same as in the triangulation path: two or more points are
            // fitted, a single point is projected, and no points give an empty result.
            if (XYZInternalPoints.Count > 1)
            {
                // SimplifyPoints
                List<CMPoint3D> simpleXYZPoints = null;
                // Simplification works on the 3D points, before they are projected onto the
                // section plane for curve finding.
                if (simplificationParameters.IsSimplify == true)
                {
                    simpleXYZPoints = PointSetProcessing.GridSimplifyingOfPointSet(XYZInternalPoints, simplificationParameters.CellSize);
                    builder.AppendFormat("Number of XSecPts after simplification of XSec ({0}) : {1}\n", stationKey.ToString(CultureInfo.InvariantCulture), simpleXYZPoints.Count.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    simpleXYZPoints = XYZInternalPoints;
                }

                // Project XYZ Points on cross section plane
                List<CMPointOH> simpleXYPoints = CloudModuleUtility.ProjectXSecPointsOn2DPlane(simpleXYZPoints, xSecCreationPoint.PointXYZD);

                FieldCurve fieldCurve = null;
                // When IsQuick is false, FindCurve runs with delta, maximum distance and field
                // strength. When it is true, FindCurveRectangular also uses Offset and
                // LowestBoundFraction.
                if (imageParameters.IsQuick == false)
                {
                    fieldCurve = new FieldCurve(imageParameters.Delta, imageParameters.MaxDistance, imageParameters.FieldStrength);
                    outerCurvePart = fieldCurve.FindCurve(simpleXYPoints);
                }
                else
                {
                    fieldCurve = new FieldCurve(imageParameters.Delta, imageParameters.MaxDistance, imageParameters.FieldStrength, imageParameters.Offset, imageParameters.LowestBoundFraction);
                    outerCurvePart = fieldCurve.FindCurveRectangular(simpleXYPoints);
                }

                if (fieldCurve != null)
                {
                    fieldCurve.Close();
                }

                // With simplification on, the reference points for deviation are rebuilt from all
                // collected points. Deviation is then measured against the full set, as in the
                // triangulation path.
                if (simplificationParameters.IsSimplify == true)
                {
                    simpleXYPoints = CloudModuleUtility.ProjectXSecPointsOn2DPlane(XYZInternalPoints, xSecCreationPoint.PointXYZD);
                }

                // Check Deviation
                CMLineDeviationStatistics nonSampleDeviation = Deviation.ComputeDeviation(simpleXYPoints, outerCurvePart);

                // The point count is the sum over all curve parts.
                int pointCount = outerCurvePart.Sum(l => l.Count);
                builder.AppendFormat("Point Count of Polyline for XSec ({0}) : {1}\n", stationKey.ToString(CultureInfo.InvariantCulture), pointCount.ToString(CultureInfo.InvariantCulture));
                builder.AppendFormat("Maximum Deviation of Polyline for XSec ({0}) : {1}\n", stationKey.ToString(CultureInfo.InvariantCulture), nonSampleDeviation.MaxDeviation.ToString(CultureInfo.InvariantCulture));
                builder.AppendFormat("Mean Deviation of Polyline for XSec ({0}) : {1}\n", stationKey.ToString(CultureInfo.InvariantCulture), nonSampleDeviation.MeanDeviation.ToString(CultureInfo.InvariantCulture));
                builder.AppendFormat("RMS Deviation of Polyline for XSec ({0}) : {1}\n", stationKey.ToString(CultureInfo.InvariantCulture), nonSampleDeviation.RootMeanSquareDeviation.ToString(CultureInfo.InvariantCulture));

                // Sample the output curve
                if (sampleParameters.IsSampled == true)
                {
                    // The sampled curve replaces the fitted one, and its deviation uses the same
                    // reference points.
                    outerCurvePart = DouglasPeuckerAlgorithm.SamplePolyline(outerCurvePart, sampleParameters.SampleParameters);
                    CMLineDeviationStatistics sampleDeviation = Deviation.ComputeDeviation(simpleXYPoints, outerCurvePart);

                    pointCount = outerCurvePart.Sum(l => l.Count);
                    builder.AppendFormat("Point Count of Sampled Polyline for XSec ({0}) : {1}\n", stationKey.ToString(CultureInfo.InvariantCulture), pointCount.ToString(CultureInfo.InvariantCulture));
                    builder.AppendFormat("Maximum Deviation of Sampled Polyline for XSec ({0}) : {1}\n", stationKey.ToString(CultureInfo.InvariantCulture), sampleDeviation.MaxDeviation.ToString(CultureInfo.InvariantCulture));
                    builder.AppendFormat("Mean Deviation of Sampled Polyline for XSec ({0}) : {1}\n", stationKey.ToString(CultureInfo.InvariantCulture), sampleDeviation.MeanDeviation.ToString(CultureInfo.InvariantCulture));
                    builder.AppendFormat("RMS Deviation of Sampled Polyline for XSec ({0}) : {1}\n", stationKey.ToString(CultureInfo.InvariantCulture), sampleDeviation.RootMeanSquareDeviation.ToString(CultureInfo.InvariantCulture));
                }
                // The curve is ordered after sampling.
                SortLeftToRight(outerCurvePart);
            }
            else if (XYZInternalPoints.Count == 1)
            {
                // A single point is projected and returned as a one-part polyline without fitting.
                outerCurvePart.Add(CloudModuleUtility.ProjectXSecPointsOn2DPlane(XYZInternalPoints, xSecCreationPoint.PointXYZD));
            }
            Console.WriteLine(builder.ToString());
            return outerCurvePart;
        }

        /// <summary>
        /// Sorts polyline parts from Left to Right on the cross-section plane.
        /// </summary>
        /// <param name="polyline">Polyline to sort</param>
        private void SortLeftToRight(List<List<CMPointOH>> polyline)
        {
            // An empty polyline is left unchanged.
            if (polyline.Count > 0)
            {
                // Only the first point of the first part and the last point of the last part are
                // compared; if the outline runs right to left, both the order of the parts and
                // each part are reversed. Every part must be non-empty, or First() or Last()
                // throws; the generators add no empty part.
                if (polyline.First().First().SideOffset > polyline.Last().Last().SideOffset)
                {
                    // For example, a first part starting at SideOffset 5.0 and a last part ending
                    // at -3.0 trigger the reversal, so afterwards the outline starts at -3.0 and
                    // ends at 5.0.
                    polyline.Reverse();
                    foreach (List<CMPointOH> item in polyline)
                    {
                        item.Reverse();
                    }
                }
            }
        }
    }
}
