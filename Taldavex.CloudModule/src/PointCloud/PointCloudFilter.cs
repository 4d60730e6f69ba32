/*
 * Builds point-cloud engine filters and adds them to the open point cloud's visualization manager.
 * It also runs spatial queries for picking, screen-to-world conversion, cache loading and per-cell
 * extreme points. Polygon-based methods first split each boundary into convex, clockwise pieces
 * with HandleConcavePolygons, turn every piece into half-space planes, join them in a union and
 * pass it to ApplyFilter, which wraps it in a negation when the inside is to be hidden. Filters
 * that exclude the outside also record 2D bounding boxes and elevation bounds, which
 * GetFilteredBoundingBox later uses to narrow a box's Z range until ClearFilters empties them. The
 * grid searches run one task per row, with at most one per processor at a time, and share a
 * cancellation token source and an AutoResetEvent with AbortFindPointsByGrid. Initialize has to
 * run before the filter methods that record bounds, because it creates those lists, and Close or
 * Exit tears the state down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Properties.Queries.Utilities;
using LeicaGeosystems.ApiFramework.Tuples;
using LeicaGeosystems.Geometry;
using LeicaGeosystems.LinearAlgebra;
using LeicaGeosystems.PointCloudEngine.PointClouds.Queries.Utilities;
using Taldavex.CloudModule.DataHolders;
using Taldavex.CloudModule.Interfaces;
using Taldavex.CloudModule.Utilities;
using LeicaGeosystems.ApiFramework.Properties;
using LeicaGeosystems.PointCloudEngine;
using LeicaGeosystems.PointCloudEngine.PointClouds.Utilities;
using LeicaGeosystems.ApiFramework.Core.Utilities;
using LeicaGeosystems.ApiFramework.Properties.Queries;

namespace Taldavex.CloudModule.PointCloud
{
    /// <summary>
    /// PointCloudFilter helps you to apply z-filter, apply polygon filter, apply TIN filter,
    /// apply intensity based filters, find extreme points in the point cloud, etc.
    /// </summary>
    /// <remarks>
    /// Instance of this class is obtained by calling the PointCloudFilter.Instance static property.
    /// It cannot be explicitly instantiated by the client application
    /// </remarks>
    public sealed class PointCloudFilter
    {
        #region Constructor

        /// <summary>
        /// Private, so code outside the class gets an object only through Instance.
        /// </summary>
        private PointCloudFilter()
        {
        }

        /// <summary>
        /// Gets an instance of PointCloudFilter
        /// </summary>
        public static PointCloudFilter Instance
        {
            get
            {
                // The field is null before the first access and again after Exit, so either case
                // creates a new object that still needs Initialize before its filter methods
                // record bounds.
                if (_sPointCloudFilter == null)
                {
                    _sPointCloudFilter = new PointCloudFilter();
                }

                return _sPointCloudFilter;
            }
        }

        #endregion // Constructor

        #region Internal Methods
        
        /// <summary>
        /// Collects the XY bounding box of each boundary or TIN face used by a filter that excludes
        /// the outside. It is null until Initialize runs, so FilterBy2DPoints, FilterBy2DHPoints
        /// and FilterByTin must follow Initialize when they record boxes; ClearFilters and Close
        /// empty it and Exit sets it back to null.
        /// </summary>
        internal List<CMBoundingBox> BoundingBoxesOfFilters
        {
            get;
            set;
        }

        /// <summary>
        /// Takes the point cloud that later queries and filters use and starts fresh bounding-box
        /// and elevation-bound lists, dropping whatever was recorded before. Filters already added
        /// to the visualization manager are not touched, so calling it again without ClearFilters
        /// leaves those filters active while their recorded bounds are gone.
        /// </summary>
        public void Initialize(PointCloud pointCloudInstance)
        {
            _pointCloudInstance = pointCloudInstance;
            BoundingBoxesOfFilters = new List<CMBoundingBox>();
            _elevationBounds = new List<CMElevationBounds>();
        }

        /// <summary>
        /// Stops any running grid search before disposing the event and token source, because
        /// AbortFindPointsByGrid cancels the source and then blocks on the event until the search
        /// signals that it has ended. It empties the recorded bounds but keeps the point cloud
        /// reference, unlike Exit.
        /// </summary>
        internal void Close()
        {
            AbortFindPointsByGrid();

            if (BoundingBoxesOfFilters != null)
            {
                BoundingBoxesOfFilters.Clear();
            }

            if (_taskDoneEvent != null)
            {
                _taskDoneEvent.Dispose();
                // Both fields go back to null after disposal, so AbortFindPointsByGrid does
                // nothing until the next grid search creates new ones, and the null-conditional
                // Dispose calls in the grid searches skip them.
                _taskDoneEvent = null;
            }

            if (_findPointsByGridCancellationTokenSource != null)
            {
                _findPointsByGridCancellationTokenSource.Dispose();
                _findPointsByGridCancellationTokenSource = null;
            }

            if (_elevationBounds != null)
            {
                _elevationBounds.Clear();
            }
        }

        /// <summary>
        /// Runs Close and then drops every reference, including the static instance, so the next
        /// Instance access builds a new object while this one is left without its lists and point
        /// cloud.
        /// </summary>
        internal void Exit()
        {
            Close();
            _pointCloudInstance = null;
            _sPointCloudFilter = null;
            BoundingBoxesOfFilters = null;
            _elevationBounds = null;
        }
        #endregion // Internal Methods

        #region Public Methods

        /// <summary>
        /// Loads the Points(in the boundary) into a Cache.
        /// It uses PointLimit filter to load points into the Cache.
        /// If the boundary contains more number of points than the Limit,
        /// FindPointsByGrid/FindPointsByGridDeep methods would be an alternative to work faster.
        /// </summary>
        /// <param name="boundary">Boundary</param>
        /// <param name="progress">Progress</param>
        /// <exception cref="System.ArgumentException">Occurs if the boundary contains duplicate points</exception>
        /// <exception cref="CloudModule.PointCloud.Exceptions.LoadPtsException">Occurs if loading may cause a failure</exception>
        public void LoadPointsIntoCache(List<CMPoint2D> boundary, ICMProgressIndicator progress = null)
        {
            SLog.Info("Enter LoadPointsIntoCache");

            // Times the whole load for the console message printed at the end, which also appears
            // when the boundary turns out to be invalid.
            Stopwatch st = Stopwatch.StartNew();

            // Without an open point cloud that has 3D properties, the method only logs an error
            // and returns; nothing is thrown and the cross-section cache is left as it was.
            if (_pointCloudInstance != null && _pointCloudInstance.Properties3D != null)
            {
                PointCloudXSection pointCloudXSectionInstance = PointCloudXSection.Instance;
                // The boundary is stored on the cross-section singleton, and its cached creation
                // points are cleared, before any validation. Even a boundary rejected below
                // therefore replaces the stored one, while the earlier cache query stays in place
                // until a valid load disposes it.
                pointCloudXSectionInstance.CacheBoundary = boundary;
                pointCloudXSectionInstance.CacheXSectionCreationPoints = null; //Make cross section cache null

                PointCloudQueryConstraint qConstraint = new PointCloudQueryConstraint();

                if (progress != null)
                {
                    progress.Update(0);
                }

                int count = pointCloudXSectionInstance.CacheBoundary.Count;

                // Distinct uses CMPoint2D equality. When equal coordinates compare equal, a ring
                // that repeats its first point at the end, as (0,0),(1,0),(1,1),(0,0), counts 4
                // against 3 distinct values and throws ArgumentException.
                if (count != pointCloudXSectionInstance.CacheBoundary.Distinct().Count())
                {
                    throw new ArgumentException("Duplicate points in Cache Boundary");
                }

                // Fewer than three points cannot enclose an area; the method then only logs a
                // warning and loads nothing.
                if (count >= 3)
                {
                    // The boundary is split into convex clockwise pieces, and each piece becomes
                    // half-space planes inside one union filter. HandleConcavePolygons works on
                    // its own list, so the stored boundary keeps its order.
                    FilterBooleanUnion union =
                        CloudModuleUtility.CreateUnionFilterFrom2DConvexPolygons(HandleConcavePolygons(pointCloudXSectionInstance.CacheBoundary, false));
                    // A union equal to a newly created one is taken to hold no pieces, which
                    // happens when the split yields no convex polygon.
                    if (!union.Equals(new FilterBooleanUnion()))
                    {
                        // IsCacheLimited is false, the same setting FindPointsByGridDeep uses for
                        // its cell queries, and PointLimit caps how many points the cache query
                        // loads.
                        qConstraint.IsCacheLimited = false;
                        qConstraint.PointLimit = PointCloudConstants.TwoHundredThousand;
                        qConstraint.AddFilter(union);
                        // Adding the display filter as well keeps points hidden by earlier filter
                        // calls out of the cache.
                        if (_pointCloudInstance.VisualizationManager != null && _pointCloudInstance.VisualizationManager.HasFilter)
                        {
                            qConstraint.AddFilter(_pointCloudInstance.VisualizationManager.Filter);
                        }

                        try
                        {
                            // Only one cache query is kept on the cross-section instance, so the
                            // previous one is disposed before a replacement is created.
                            if (pointCloudXSectionInstance.CacheQuery != null)
                            {
                                pointCloudXSectionInstance.CacheQuery.Dispose();
                                pointCloudXSectionInstance.CacheQuery = null;
                            }

                            //Loading Points into a Cache
                            pointCloudXSectionInstance.CacheQuery =
                                PointCloudUtility.CreateVisualizationQuery(_pointCloudInstance.Properties3D, qConstraint) as
                                IRCacheLoadingQuery;

                            // The monitor from ExecuteSilently goes to AsyncWaitAndUpdateProgress
                            // together with the optional indicator; only the monitor is disposed
                            // here, and the query stays on the cross-section instance as the
                            // loaded cache. If the created query is not an IRCacheLoadingQuery,
                            // the as-cast yields null and this call throws NullReferenceException,
                            // which the catch below turns into LoadPtsException.
                            using (IVProgressMonitor progressMonitor = pointCloudXSectionInstance.CacheQuery.ExecuteSilently())
                            {
                                CloudModuleUtility.AsyncWaitAndUpdateProgress(progressMonitor, progress);
                            }
                        }
                        catch (Exception e)
                        {
                            // Any failure disposes and clears the query so no partly loaded cache
                            // remains, logs the full exception text as fatal and throws
                            // LoadPtsException carrying that text.
                            if (pointCloudXSectionInstance.CacheQuery != null)
                            {
                                pointCloudXSectionInstance.CacheQuery.Dispose();
                                pointCloudXSectionInstance.CacheQuery = null;
                            }

                            SLog.Fatal(e.ToString());
                            throw new CloudModule.PointCloud.Exceptions.LoadPtsException(e.ToString());
                        }
                    }
                    else
                    {
                        SLog.Warn("The boundary is invalid. The boundary might be a complex polygon.");
                    }
                }
                else
                {
                    SLog.Warn("The boundary is invalid.");
                }

                Console.WriteLine("Loading of Points completed : " + st.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " milliSeconds.");
            }
            else
            {
                SLog.Error("point cloud is not opened.");
            }

            SLog.Info("Exit LoadPointsIntoCache");
        }

        /// <summary>
        /// Finds points by grid dimensions.
        /// </summary>
        /// <param name="heightType">heightType can be either CMHeightType.Highest, CMHeightType.Lowest </param>
        /// <param name="position">Position of the top left corner of the top left cell of the grid.</param>
        /// <param name="cellHeight">Height of the cell</param>
        /// <param name="cellWidth">Width of the cell</param>
        /// <param name="numberOfRowsInGrid">Number of Rows in grid.</param>
        /// <param name="numberOfColumnsInGrid">Number of columns in grid.</param>
        /// <param name="progress">Progress</param>
        /// <returns>List of points found by grid.</returns>
        public List<CMPoint3D> FindPointsByGrid(CMHeightType heightType,
                                                CMPointXYD position,
                                                double cellHeight,
                                                double cellWidth,
                                                int numberOfRowsInGrid,
                                                int numberOfColumnsInGrid,
                                                ICMProgressIndicator progress = null)
        {
            SLog.Info("Enter FindPointsByGrid");

            List<CMPoint3D> points = new List<CMPoint3D>(0);
            // A new token source replaces the previous one, which is disposed.
            // AbortFindPointsByGrid cancels whichever source is current at the time it runs.
            _findPointsByGridCancellationTokenSource?.Dispose();
            _findPointsByGridCancellationTokenSource = new CancellationTokenSource();
            try
            {
                _taskDoneEvent?.Dispose();
                // A fresh unsignaled event is created for each search, and the finally block sets
                // it whether the search returns or throws, which releases an AbortFindPointsByGrid
                // call waiting on it. The search runs on the calling thread, so an abort has to
                // come from another thread while this call is blocked.
                _taskDoneEvent = new AutoResetEvent(false);
                // Passing true makes each cell query cache-limited, unlike FindPointsByGridDeep.
                // The returned list holds at most one point per cell, in the order the cells
                // finish rather than grid order, and cells without points add nothing.
                points = FindExtremePointsInGrid(true, heightType, position, cellHeight, cellWidth, numberOfRowsInGrid,
                                                 numberOfColumnsInGrid, progress);
            }
            finally
            {
                _taskDoneEvent.Set();
            }

            SLog.Info("Exit FindPointsByGrid");
            return points;
        }

        /// <summary>
        /// Finds points by grid dimensions.
        /// </summary>
        /// <param name="heightType">heightType can be either HighestPoint, LowestPoint</param>
        /// <param name="position">Position of the top left corner of the top left cell of the grid</param>
        /// <param name="cellHeight">Height of the cell</param>
        /// <param name="cellWidth">Width of the cell</param>
        /// <param name="numberOfRowsInGrid">Number of Rows in grid.</param>
        /// <param name="numberOfColumnsInGrid">Number of columns.</param>
        /// <param name="progress">Progress</param>
        /// <returns>List of points found by grid.</returns>
        /// <remarks>
        /// Seach is done using all points in the point cloud.
        /// </remarks>
        public List<CMPoint3D> FindPointsByGridDeep(CMHeightType heightType,
                                                    CMPointXYD position,
                                                    double cellHeight,
                                                    double cellWidth,
                                                    int numberOfRowsInGrid,
                                                    int numberOfColumnsInGrid,
                                                    ICMProgressIndicator progress = null)
        {
            SLog.Info("Enter FindPointsByGridDeep");

            List<CMPoint3D> points = new List<CMPoint3D>(0);
            // Same setup as FindPointsByGrid: the old token source and event are replaced, so an
            // earlier abort request is left behind and AbortFindPointsByGrid targets this call.
            _findPointsByGridCancellationTokenSource?.Dispose();
            _findPointsByGridCancellationTokenSource = new CancellationTokenSource();
            try
            {
                _taskDoneEvent?.Dispose();
                _taskDoneEvent = new AutoResetEvent(false);
                // Passing false turns off IsCacheLimited in every cell query; cancellation,
                // progress and result order work as in FindPointsByGrid.
                points = FindExtremePointsInGrid(false, heightType, position, cellHeight, cellWidth, numberOfRowsInGrid,
                                                 numberOfColumnsInGrid, progress);
            }
            finally
            {
                _taskDoneEvent.Set();
            }

            SLog.Info("Exit FindPointsByGridDeep");
            return points;
        }

        /// <summary>
        /// Splits a polygon into convex pieces by cutting along a diagonal from a concave vertex
        /// and recursing on both halves; the pieces keep the clockwise order of the list they were
        /// sliced from. Fewer than three distinct points yield an empty list, and a polygon with no
        /// concave vertex comes back as its single piece. surePolygonIsClockwise lets the recursive
        /// calls skip the orientation test, since both halves are slices of a list already put in
        /// clockwise order.
        /// </summary>
        internal List<List<CMPoint2D>> HandleConcavePolygons(List<CMPoint2D> concavePolygon,
                                                                 bool surePolygonIsClockwise)
        {
            List<List<CMPoint2D>> coordsSets = new List<List<CMPoint2D>>();

            //Remove duplicate points
            concavePolygon = concavePolygon.Distinct().ToList();

            if (!surePolygonIsClockwise)
            {
                // Reversal puts the list into the clockwise order in which the test below reads a
                // positive Cross as a concave turn, and in which the pieces later reach
                // CreatePlanesFrom2DConvexPolygon.
                if (!CloudModuleUtility.IsPolygonClockwise(concavePolygon))
                {
                    concavePolygon.Reverse();
                }
            }

            int vertexCount = concavePolygon.Count;
            if (vertexCount >= 3)
            {
                bool concaveFound = false;
                // Pairs each concave vertex index with the vertices a cut from it may reach; each
                // entry starts with an empty candidate list.
                List<KeyValuePair<int /* Concave point index */, List<int> /* List of points that are inside the triangle */>>
                    concaveIndexesAndListOfTrianglePoints =
                        new List<KeyValuePair<int, List<int>>>(concavePolygon.Count);

                //Find concave points
                for (int i = 0; i < vertexCount; i++)
                {
                    // Vertex i is concave when Cross of its incoming edge from i-1 and its
                    // outgoing edge to i+1 is positive, with the neighbours wrapping around modulo
                    // the vertex count; a zero Cross, as on a straight run of three vertices, is
                    // not counted.
                    if (CloudModuleUtility.Cross(concavePolygon[i] - concavePolygon[(i - 1 + vertexCount) % vertexCount],
                                          concavePolygon[(i + 1) % vertexCount] - concavePolygon[i]) > 0)
                    {
                        concaveIndexesAndListOfTrianglePoints.Add(new KeyValuePair<int, List<int>>(i, new List<int>()));
                        concaveFound = true;
                    }
                }

                if (concaveFound)
                {
                    // Fills each concave vertex's candidate list with the vertices lying on the
                    // negative-Cross side of the line of its incoming edge.
                    FindPossibleTrianglesForAConcavePoint(concavePolygon, ref concaveIndexesAndListOfTrianglePoints);

                    // Only the concave vertices with the fewest candidates are kept, and the first
                    // of them in vertex order becomes the start of the cut.
                    concaveIndexesAndListOfTrianglePoints =
                        concaveIndexesAndListOfTrianglePoints.Where(
                            l => l.Value.Count == concaveIndexesAndListOfTrianglePoints.Min(p => p.Value.Count)).ToList();
                    int concaveIndex = concaveIndexesAndListOfTrianglePoints[0].Key;

                    //If concavePoints have no points that are to be ignored
                    if (concaveIndexesAndListOfTrianglePoints[0].Value.Count == 0)
                    {
                        //No need of breaking down
                        return coordsSets;
                    }

                    //If there are more than one point that can be ignored, then take the point that can yield the points that are farthest to each other
                    List<int> listOfIndexes = concaveIndexesAndListOfTrianglePoints[0].Value;

                    // index1 and index2 are the endpoints of the cut and are kept ordered so the
                    // slices below run from the lower to the higher index.
                    int index2 = 0;
                    int index1 = concaveIndex;
                    List<CMPoint2D> poly1 = new List<CMPoint2D>();
                    List<CMPoint2D> poly2;

                    // Each candidate is tried as the far end of a diagonal from the concave
                    // vertex. The first diagonal that crosses no edge ends the search, unless a
                    // later candidate lies inside the piece it cuts off, in which case that
                    // candidate is tried next.
                    for (int j = 0; j < listOfIndexes.Count; j++)
                    {
                        bool linesIntersect = false;

                        index1 = concaveIndex;
                        index2 = listOfIndexes[j];

                        if (index1 > index2)
                        {
                            int temp = index1;
                            index1 = index2;
                            index2 = temp;
                        }

                        // First tests the edges strictly between the two endpoints, from edge
                        // (index1+1, index1+2) to edge (index2-2, index2-1); the two edges on this
                        // side that touch an endpoint are left out because they share that
                        // endpoint with the diagonal.
                        for (int k = index1 + 1; k < index2 - 1; k++)
                        {
                            if (CloudModuleUtility.Intersects(concavePolygon[index1], concavePolygon[index2],
                                                       concavePolygon[k], concavePolygon[k + 1]))
                            {
                                linesIntersect = true;
                                break;
                            }
                        }

                        if (!linesIntersect)
                        {
                            // Then checks the edges on the other side of the polygon, jumping k
                            // past the span the diagonal covers. The closing edge from the last
                            // vertex back to index 0 is tested too, unless the diagonal starts at 0.
                            for (int k = 0; k < (index1 == 0 ? vertexCount - 1 : vertexCount); k++)
                            {
                                // Jumping k to index2 skips the edges from index1-1 through
                                // index2, which lie on the side already tested or touch an
                                // endpoint. With 8 vertices and a diagonal from 2 to 5, edge 0–1
                                // is tested, at k = 1 the loop jumps to 5, and then edges 6–7 and
                                // 7–0 are tested.
                                if (k >= index1 - 1 && k <= index2)
                                {
                                    k = index2;
                                }
                                else
                                {
                                    if (CloudModuleUtility.Intersects(concavePolygon[index1], concavePolygon[index2],
                                                               concavePolygon[k], concavePolygon[(k + 1) % vertexCount]))
                                    {
                                        linesIntersect = true;
                                        break;
                                    }
                                }
                            }
                        }

                        if (!linesIntersect)
                        {
                            bool cutMoved = false;
                            // poly1 is the run of vertices from index1 to index2 inclusive, the
                            // side the diagonal closes off; a cut from 2 to 5 gives vertices 2, 3,
                            // 4 and 5.
                            poly1 = concavePolygon.Take(index2 + 1).ToList().Skip(index1).ToList();

                            // A later candidate lying inside that piece moves the cut to it: j is
                            // set so that the outer loop's increment lands on that candidate, and
                            // its diagonal is tested again. When several lie inside, the last one
                            // found wins; without a move the current diagonal is kept and the
                            // search ends.
                            for (int m = j + 1; m < listOfIndexes.Count; m++)
                            {
                                if (CloudModuleUtility.IsPointInsidePolygon(concavePolygon[listOfIndexes[m]], poly1))
                                {
                                    index2 = listOfIndexes[m];
                                    j = m - 1;
                                    cutMoved = true;
                                }
                            }

                            if (!cutMoved)
                            {
                                break;
                            }
                        }
                    }

                    // After the loop, index1 and index2 hold the last diagonal examined; they are
                    // ordered again before slicing.
                    if (index1 > index2)
                    {
                        int temp = index1;
                        index1 = index2;
                        index2 = temp;
                    }

                    // Both pieces include both endpoints of the diagonal. With six vertices and a
                    // cut from 1 to 4, poly1 is 1, 2, 3, 4 and poly2 is 4, 5 followed by 0, 1.
                    poly1 = concavePolygon.Take(index2 + 1).ToList().Skip(index1).ToList();
                    poly2 = concavePolygon.Skip(index2).ToList();
                    poly2.AddRange(concavePolygon.Take(index1 + 1).ToList());

                    // Each piece is split again with the orientation test skipped; an empty result
                    // adds nothing, so the output holds only the convex pieces found at the bottom
                    // of the recursion.
                    var splitPolygonsOfPoly1 = HandleConcavePolygons(poly1, true);
                    if (splitPolygonsOfPoly1.Count != 0)
                    {
                        coordsSets.AddRange(splitPolygonsOfPoly1);
                    }

                    var splitPolygonsOfPoly2 = HandleConcavePolygons(poly2, true);
                    if (splitPolygonsOfPoly2.Count != 0)
                    {
                        coordsSets.AddRange(splitPolygonsOfPoly2);
                    }
                }
                else
                {
                    coordsSets.Add(concavePolygon);
                }
            }

            return coordsSets;
        }

        /// <summary>
        /// Filters the point cloud by a list of 2D points
        /// </summary>
        /// <param name="boundaries">List of boundaries that contain 2D Points</param>
        /// <param name="horizontalExcludeType">Horizontal Exclude type</param>
        public void FilterBy2DPoints(List<List<CMPoint2D>> boundaries, CMHorizontalExcludeSide horizontalExcludeType)
        {
            SLog.Info("Enter FilterBy2DPoints");

            // Collects the unions of all valid boundaries in one outer union, so the whole call
            // applies a single filter.
            FilterBooleanUnion righthalfspaceunion = new FilterBooleanUnion();
            // A null boundaries list throws NullReferenceException here; an empty one skips all
            // work and applies no filter.
            int boundariesCount = boundaries.Count;

            if (boundariesCount > 0)
            {
                for (int i = 0; i < boundariesCount; i++)
                {
                    if (boundaries[i].Count > 2)
                    {
                        if (horizontalExcludeType == CMHorizontalExcludeSide.Outside)
                        {
                            // The box is recorded for Outside before the boundary is split, so a
                            // boundary later rejected as complex still adds a box;
                            // BoundingBoxesOfFilters exists only after Initialize.
                            BoundingBoxesOfFilters.Add(CloudModuleUtility.GetBoundingBoxOfPoints(boundaries[i]));
                        }

                        FilterBooleanUnion union =
                                    CloudModuleUtility.CreateUnionFilterFrom2DConvexPolygons(HandleConcavePolygons(boundaries[i],
                                                                                                                    false));

                        // A union equal to a new one holds no convex pieces, so this boundary is
                        // skipped with a warning while the other boundaries still count.
                        if (!union.Equals(new FilterBooleanUnion()))
                        {
                            righthalfspaceunion.Add(union);
                        }
                        else
                        {
                            SLog.Warn("The boundary is invalid. The boundary might be a complex polygon.");
                        }
                    }
                    else
                    {
                        SLog.Warn("The boundary is invalid");
                    }
                }

                if (!righthalfspaceunion.Equals(new FilterBooleanUnion()))
                {
                    // Outside applies the union as built; every other side value applies its
                    // negation.
                    if (horizontalExcludeType == CMHorizontalExcludeSide.Outside)
                    {
                        ApplyFilter(righthalfspaceunion, false);
                    }
                    else
                    {
                        ApplyFilter(righthalfspaceunion, true);
                    }
                }
            }

            SLog.Info("Exit FilterBy2DPoints");
        }

        /// <summary>
        /// Filters the point cloud by a list of 2DH points
        /// </summary>
        /// <param name="filter2DHs">List of boundaries that contain 2DH Points</param>
        /// <param name="horizontalExcludeType">Horizontal Exclude type</param>
        public void FilterBy2DHPoints(List<CMLine2DH> filter2DHs, CMHorizontalExcludeSide horizontalExcludeType)
        {
            SLog.Info("Enter FilterBy2DHPoints");

            FilterBooleanUnion righthalfspaceunion = new FilterBooleanUnion();
            // Per-call list of height ranges, merged at the end into one entry of
            // _elevationBounds.
            List<CMElevationBounds> elevationBounds = new List<CMElevationBounds>();
            int filter2DHCount = filter2DHs.Count;

            if (filter2DHCount > 0)
            {
                for (int i = 0; i < filter2DHCount; i++)
                {
                    CMLine2DH line2Dh = filter2DHs[i];
                    List<CMPoint2D> points = line2Dh.Boundary;

                    if (points.Count > 2)
                    {
                        if (horizontalExcludeType == CMHorizontalExcludeSide.Outside)
                        {
                            // Math.Max and Math.Min order the limits, so a line with LowerLimit 12
                            // and UpperLimit 5 records 5 to 12. Like the box, the range is
                            // recorded before the polygon is split, so it is kept even if no piece
                            // comes out.
                            elevationBounds.Add(new CMElevationBounds() { UpperLimit = Math.Max(line2Dh.LowerLimit, line2Dh.UpperLimit), LowerLimit = Math.Min(line2Dh.LowerLimit, line2Dh.UpperLimit) });
                            BoundingBoxesOfFilters.Add(CloudModuleUtility.GetBoundingBoxOfPoints(points));
                        }
                        var polygons = HandleConcavePolygons(points, false);
                        int polygonCount = polygons.Count;

                        for (int index = 0; index < polygonCount; index++)
                        {
                            // Every convex piece becomes one half-space filter in the outer union:
                            // its side planes from CreatePlanesFrom2DConvexPolygon plus two
                            // PlaneParallelToXy planes at the lower and upper limit.
                            if (polygons[index].Count > 2)
                            {
                                List<CMPlane> planes = CloudModuleUtility.CreatePlanesFrom2DConvexPolygon(polygons[index]);

                                double lowerLimit = line2Dh.LowerLimit;
                                double upperLimit = line2Dh.UpperLimit;

                                // Reversed limits are swapped here as well, so the plane built
                                // with true always sits at the smaller value and the one built
                                // with false at the larger.
                                if (lowerLimit > upperLimit)
                                {
                                    var temp = lowerLimit;
                                    lowerLimit = upperLimit;
                                    upperLimit = temp;
                                }

                                planes.Add(CloudModuleUtility.PlaneParallelToXy(true, lowerLimit));
                                planes.Add(CloudModuleUtility.PlaneParallelToXy(false, upperLimit));

                                righthalfspaceunion.Add(CloudModuleUtility.CreateFilterHalfSpaces(planes));
                            }
                        }
                    }
                    else
                    {
                        SLog.Warn("The boundary is invalid");
                    }
                }

                if (!righthalfspaceunion.Equals(new FilterBooleanUnion()))
                {
                    // Applied once for all boundaries, with the same Outside rule as
                    // FilterBy2DPoints.
                    if (horizontalExcludeType == CMHorizontalExcludeSide.Outside)
                    {
                        ApplyFilter(righthalfspaceunion, false);
                    }
                    else
                    {
                        ApplyFilter(righthalfspaceunion, true);
                    }
                }
                else
                {
                    SLog.Warn("The boundary is invalid. The boundary might be a complex polygon.");
                }

                if (elevationBounds.Count != 0)
                {
                    // FindMaxAndMinElevationLimits merges this call's ranges into one entry, so
                    // each call adds at most one entry to _elevationBounds for
                    // GetFilteredBoundingBox.
                    CMElevationBounds bounds = CloudModuleUtility.FindMaxAndMinElevationLimits(elevationBounds, false);
                    _elevationBounds.Add(bounds);
                }
            }

            SLog.Info("Exit FilterBy2DHPoints");
        }

        /// <summary>
        /// Filter the point cloud by provided creation point.
        /// </summary>
        /// <param name="creationPoint">The creation point</param>
        public void FilterByExclusionBounds(CMCrossSecCreationPoint creationPoint)
        {
            SLog.Info("Enter FilterByExclusionBounds");

            //Check if file is opened
            if (_pointCloudInstance != null && _pointCloudInstance.Properties3D != null)
            {
                // The concave split below goes through the point cloud's FilterInstance rather
                // than through this object.
                PointCloudFilter pointCloudFilter = _pointCloudInstance.FilterInstance;

                //Exclude points outside the cross section
                List<CMPlane> crossSectionPlanes = CloudModuleUtility.CreatePlanesFromXSectionCreationPoint(creationPoint);
                // The cross-section's half-space filter and, when present, the exclusion-bounds
                // filter are combined in one FilterBooleanIntersection.
                FilterBooleanIntersection booleanIntersectionFilter = new FilterBooleanIntersection();
                booleanIntersectionFilter.Add(CloudModuleUtility.CreateFilterHalfSpaces(crossSectionPlanes));

                // Null or empty ExclusionBounds leaves the intersection holding only the
                // cross-section planes.
                if (creationPoint.ExclusionBounds != null && creationPoint.ExclusionBounds.Count != 0)
                {
                    List<List<List<CMPointOH>>> bounds2DsOfExcludeBound =
                        new List<List<List<CMPointOH>>>(creationPoint.ExclusionBounds.Count);

                    //Convert 2DH to 2D
                    foreach (CMExclusionBounds exclusionBound in creationPoint.ExclusionBounds)
                    {
                        // Each exclusion bound is turned into 2D points, split into convex
                        // clockwise pieces and turned back into CMPointOH points, so one bound can
                        // become several polygons.
                        List<List<CMPoint2D>> polygons =
                            pointCloudFilter.HandleConcavePolygons(
                                CloudModuleUtility.ConvertCMPointOHToCMPoint2D(exclusionBound.Bounds), false);

                        List<List<CMPointOH>> polygons2DH = new List<List<CMPointOH>>(polygons.Count);
                        foreach (var polygon in polygons)
                        {
                            polygons2DH.Add(CloudModuleUtility.ConvertCMPoint2DToCMPointOH(polygon));
                        }

                        bounds2DsOfExcludeBound.Add(polygons2DH);
                    }

                    //Projected3DPoints on cross-section plane
                    List<List<List<CMPoint3D>>> projected3DPointsList =
                        new List<List<List<CMPoint3D>>>(bounds2DsOfExcludeBound.Count);
                    foreach (List<List<CMPointOH>> polygonsContainer in bounds2DsOfExcludeBound)
                    {
                        // Each bound's pieces are projected using the creation point's PointXYZD,
                        // giving the 3D polygons that GetExclusionBoundsFilter receives.
                        projected3DPointsList.Add(CloudModuleUtility.Project2DPointsOn3DPlane(polygonsContainer, creationPoint.PointXYZD));
                    }

                    booleanIntersectionFilter.Add(PointCloudXSection.Instance.GetExclusionBoundsFilter(projected3DPointsList,
                                                                                                       creationPoint,
                                                                                                       false));
                }

                // The section's filter applies also when it has no exclusion bounds.
                if (_pointCloudInstance.VisualizationManager == null)
                {
                    _pointCloudInstance.CreateVisualizationManager();
                }
                // The filter goes straight to the visualization manager instead of through
                // ApplyFilter, so it is never negated and records no bounding boxes or elevation
                // bounds.
                _pointCloudInstance.VisualizationManager.AddFilter(booleanIntersectionFilter);
            }
            else
            {
                SLog.Error("Point cloud is not opened.");
            }

            SLog.Info("Exit FilterByExclusionBounds");
        }

        /// <summary>
        /// Filters the point cloud by Tin
        /// </summary>
        /// <param name="tins">List of tins that contain tin surface and tin points</param>
        /// <param name="hideOutsidePoints">Whether to show outside points of Tin or not</param>
        public void FilterByTin(List<CMTinDefinition> tins, bool hideOutsidePoints)
        {
            SLog.Info("Enter FilterByTin");

            FilterBooleanUnion righthalfspaceunion = new FilterBooleanUnion();
            // Per-call list of TIN height ranges, filled only when hideOutsidePoints is true.
            List<CMElevationBounds> elevationBounds = new List<CMElevationBounds>();
            int tinCount = tins.Count;

            if (tinCount > 0)
            {
                for (int tinIndex = 0; tinIndex < tinCount; tinIndex++)
                {
                    bool radialOffsetExclude = false;
                    List<CMFace> tinSurface = tins[tinIndex].TinSurface;
                    List<CMPoint3D> points = tins[tinIndex].TinPoints;
                    int faceCount = tinSurface.Count;
                    int pointCount = points.Count;

                    // A TIN needs at least one face and three points; otherwise it is skipped with
                    // a warning and the loop moves to the next TIN.
                    if (faceCount > 0 && pointCount > 2)
                    {
                        CMTinSurfaceParameters tinFilterOptions = tins[tinIndex].TinSurfaceParameters;
                        // radialOffsetExclude is true only for the Below side at this point, and
                        // it is passed to both GetTheElevationBoundsOfTinFilters and ObliquePlane.
                        if (tinFilterOptions.VerticalExcludeSide == CMTinSurfaceParameters.CMVerticalExcludeSide.Below)
                        {
                            radialOffsetExclude = true;
                        }
                        else
                        {
                            radialOffsetExclude = false;
                        }

                        // With hideOutsidePoints the height range is recorded using the flag as
                        // set. Otherwise no range is recorded and the flag is flipped, so Below
                        // gives false and any other side gives true for the planes below, together
                        // with the negated filter applied at the end.
                        if (hideOutsidePoints)
                        {
                            //Get Max and Min Elevation
                            CMElevationBounds bounds = GetTheElevationBoundsOfTinFilters(points, radialOffsetExclude, tinFilterOptions.Offset);

                            elevationBounds.Add(bounds);
                        }
                        else
                        {
                            radialOffsetExclude = !radialOffsetExclude;
                        }

                        for (int i = 0; i < faceCount; i++)
                        {
                            CMFace face = tinSurface[i];

                            int pointIndexA = face.PointIndex1;
                            int pointIndexB = face.PointIndex2;
                            int pointIndexC = face.PointIndex3;

                            // Face indices outside 0 to pointCount-1 would throw on the list
                            // lookup, so such a face is skipped with a warning naming its position
                            // while the other faces still count.
                            if (pointIndexA < 0 || pointIndexA >= pointCount
                                || pointIndexB < 0 || pointIndexB >= pointCount
                                || pointIndexC < 0 || pointIndexC >= pointCount)
                            {
                                SLog.Warn("Invalid point index value in Face index: " + i);
                                continue;
                            }

                            CMPoint3D pointA = points[pointIndexA];
                            CMPoint3D pointB = points[pointIndexB];
                            CMPoint3D pointC = points[pointIndexC];

                            // Only X and Y of the face's corners form the triangle; Z enters
                            // through the plane from ObliquePlane.
                            List<CMPoint2D> verticesOf2DTriangle = new List<CMPoint2D>(3);
                            verticesOf2DTriangle.Add(new CMPoint2D() { X = pointA.X, Y = pointA.Y });
                            verticesOf2DTriangle.Add(new CMPoint2D() { X = pointB.X, Y = pointB.Y });
                            verticesOf2DTriangle.Add(new CMPoint2D() { X = pointC.X, Y = pointC.Y });

                            // A box is recorded per face, not per TIN, when hideOutsidePoints is
                            // set.
                            if (hideOutsidePoints)
                            {
                                BoundingBoxesOfFilters.Add(CloudModuleUtility.GetBoundingBoxOfPoints(verticesOf2DTriangle));
                            }

                            // The triangle is put in clockwise order, the same orientation
                            // HandleConcavePolygons gives pieces before they reach
                            // CreatePlanesFrom2DConvexPolygon.
                            if (!CloudModuleUtility.IsPolygonClockwise(verticesOf2DTriangle))
                            {
                                verticesOf2DTriangle.Reverse();
                            }

                            List<CMPlane> planes = CloudModuleUtility.CreatePlanesFrom2DConvexPolygon(verticesOf2DTriangle);

                            // One more plane comes from ObliquePlane, built from the three
                            // corners, the flag and the TIN's Offset, and joins the triangle's
                            // side planes in one half-space filter per face.
                            planes.Add(CloudModuleUtility.ObliquePlane(pointA, pointB, pointC,
                                                                       radialOffsetExclude,
                                                                       tinFilterOptions.Offset));

                            righthalfspaceunion.Add(CloudModuleUtility.CreateFilterHalfSpaces(planes));
                        }
                    }
                    else
                    {
                        SLog.Warn("Face count is zero or not enough number of points to make a face");
                        continue;
                    }
                }

                if (!righthalfspaceunion.Equals(new FilterBooleanUnion()))
                {
                    // hideOutsidePoints true applies the union of face filters as built; false
                    // applies its negation.
                    ApplyFilter(righthalfspaceunion, !hideOutsidePoints);
                }
                else
                {
                    SLog.Warn("The boundary is invalid. The boundary might be a complex polygon.");
                }

                if (elevationBounds.Count != 0)
                {
                    // Merged into one entry of _elevationBounds as in FilterBy2DHPoints; nothing
                    // is recorded when hideOutsidePoints is false.
                    CMElevationBounds bounds = CloudModuleUtility.FindMaxAndMinElevationLimits(elevationBounds, false);
                    _elevationBounds.Add(bounds);
                }
            }

            SLog.Info("Exit FilterByTin");
        }

        /// <summary>
        /// Filters the point cloud by intensity range
        /// </summary>
        /// <param name="minIntensity">Minimum intensity value</param>
        /// <param name="maxIntensity">Maximum intensity value</param>
        /// <param name="hideInsideRange">Whether to show inside points of range or not</param>
        public void FilterByIntensityRange(short minIntensity, short maxIntensity, bool hideInsideRange)
        {
            SLog.Info("Enter FilterByIntensityRange");

            if (_pointCloudInstance != null && _pointCloudInstance.Properties3D != null)
            {
                // The intensity field is looked up by property name, with -1 meaning the cloud has
                // none; only its presence is checked, and the filter itself uses
                // WellKnownFields.IntensityProperty.
                int intensityIndex =
                    _pointCloudInstance.Properties3D.PropertyType.GetIndexOfName("PointCloudEngine.Property.Intensity");
                if (-1 != intensityIndex)
                {
                    // Only a strictly increasing range builds a filter; with minIntensity 5 and
                    // maxIntensity 5, or with the two reversed, nothing is applied and nothing is
                    // logged. A single value goes through FilterByIntensityValue instead.
                    if (minIntensity < maxIntensity)
                    {
                        FilterByRange<short> filter =
                            new FilterByRange<short>(WellKnownFields.IntensityProperty, minIntensity, maxIntensity);
                        // hideInsideRange true applies the range filter negated, false applies it
                        // as built.
                        ApplyFilter(filter, hideInsideRange);
                    }
                }
                else
                {
                    SLog.Warn("Intensity information is not available in point cloud.");
                }
            }
            else
            {
                SLog.Error("Point cloud is not opened.");
            }

            SLog.Info("Exit FilterByIntensityRange");
        }

        /// <summary>
        /// Filters the point cloud by intensity range with a single intensity as the range
        /// </summary>
        /// <param name="intensityValue">The intensity value to be hided</param>
        /// <param name="hidePointsWithThisIntensityValue">Boolean value that indicates whether to show/hide points with the provided intensity</param>
        public void FilterByIntensityValue(short intensityValue, bool hidePointsWithThisIntensityValue)
        {
            SLog.Info("Enter FilterByIntensityValue");

            if (_pointCloudInstance != null && _pointCloudInstance.Properties3D != null)
            {
                int intensityIndex =
                    _pointCloudInstance.Properties3D.PropertyType.GetIndexOfName("PointCloudEngine.Property.Intensity");
                if (-1 != intensityIndex)
                {
                    // Matches one exact intensity; hidePointsWithThisIntensityValue true applies
                    // it negated, false as built.
                    FilterByValue<short> filter =
                        new FilterByValue<short>(WellKnownFields.IntensityProperty, intensityValue);

                    ApplyFilter(filter, hidePointsWithThisIntensityValue);
                }
                else
                {
                    SLog.Warn("Intensity information is not available in point cloud.");
                }
            }
            else
            {
                SLog.Error("Point cloud is not opened.");
            }

            SLog.Info("Exit FilterByIntensityValue");
        }

        /// <summary>
        /// Filters the point cloud by intensity value set
        /// </summary>
        /// <param name="intensities">List of intensity values that have to be hided</param>
        /// <param name="hidePointsWithTheseIntensityValues">Boolean value that indicates whether to show/hide points with the provided intensities</param>
        public void FilterByIntensityValueSet(List<short> intensities, bool hidePointsWithTheseIntensityValues)
        {
            SLog.Info("Enter FilterByIntensityValueSet");

            if (_pointCloudInstance != null && _pointCloudInstance.Properties3D != null)
            {
                int intensityIndex =
                    _pointCloudInstance.Properties3D.PropertyType.GetIndexOfName("PointCloudEngine.Property.Intensity");
                if (-1 != intensityIndex)
                {
                    if (intensities != null && intensities.Count != 0)
                    {
                        // List.Sort reorders the caller's own list before it becomes the value
                        // set, so the caller sees its intensities sorted afterwards.
                        intensities.Sort();
                        FilterByValueSet<short> filter =
                            new FilterByValueSet<short>(WellKnownFields.IntensityProperty, intensities);

                        ApplyFilter(filter, hidePointsWithTheseIntensityValues);
                    }
                    else
                    {
                        SLog.Warn("IntensityValueSet collection is empty");
                    }
                }
                else
                {
                    SLog.Warn("Intensity information is not available in point cloud.");
                }
            }
            else
            {
                SLog.Error("Point cloud is not opened.");
            }

            SLog.Info("Exit FilterByIntensityValueSet");
        }

        /// <summary>
        /// PickPoint method reports whether a point is found at the given screen point with a given pixel tolerance value.
        /// </summary>
        /// <param name="viewportPickPoint">Pick Point in Viewport coordinates.[1, 1] is the right upper corner, [-1, -1] is the left lower corner of viewport.[0, 0] Center of the screen.</param>
        /// <param name="pixelTolerance">The pixel extend at the screen point.</param>
        /// <param name="pickedPointInfo">PointCloudPointInfo which contains point information if a point is found within the range[Out parameter].</param>
        /// <returns>Returns true if a point is found, false if no point found.</returns>
        /// <remarks>Screen to world coordinate conversion is done including transform of point cloud and camera. 
        /// The point info { Location = (0.0, 0.0, 0.0), "Classification" = -1, "Intensity" = 0, "Source" = "" } will be obtained if there is no point found.
        /// If more than one point is detected inside the picked cone, the closest point in world is returned.
        /// </remarks>
        public bool PickPoint(CMPoint2D viewportPickPoint, double pixelTolerance, out CMPointInfo pickedPointInfo)
        {
            // Stays false, with a fresh CMPointInfo as the result, when the cloud or camera is
            // missing.
            bool isSuccessfull = false;
            pickedPointInfo = new CMPointInfo();

            SLog.Info("Enter PickPoint");

            //Check if point cloud is opened
            if (_pointCloudInstance != null)
            {
                //Check if camera position is set
                if (_pointCloudInstance.VisualizationManager != null &&
                    _pointCloudInstance.RendererInstance.CloudModuleCamera != null)
                {
                    // A visualization manager is required as well, because its filter and
                    // requested property types are read below.
                    PointCloudRenderer pointCloudRenderer = PointCloudRenderer.Instance;

                    // The engine camera is rebuilt from the module camera's eye point, image
                    // origin, up vector and resolution, and the projection type and field of view
                    // are copied afterwards.
                    Camera camera = new Camera(
                        pointCloudRenderer.CloudModuleCamera.EyePointForOrthographic,
                        NamedValuesConverter.NVDouble3DToPoint3D(
                            pointCloudRenderer.CloudModuleCamera.ImageOrigin),
                        pointCloudRenderer.CloudModuleCamera.UpVector,
                        pointCloudRenderer.CloudModuleCamera.HorizontalResolution,
                        pointCloudRenderer.CloudModuleCamera.VerticalResolution);

                    camera.IsOrthographic = pointCloudRenderer.CloudModuleCamera.IsOrthographic;
                    camera.FieldOfView = pointCloudRenderer.CloudModuleCamera.FieldOfView;

                    Point2D pickPoint = new Point2D()
                    {
                        X = viewportPickPoint.X,
                        Y = viewportPickPoint.Y
                    };

                    CMBoundingBox pointCloudBox = _pointCloudInstance.GetBoundingBox(false);

                    //Pick point having maximum 2d point size
                    Cone cone = camera.ConeThroughScreenPoint(pickPoint,
                        pixelTolerance,
                        DataHoldersConverter.CMBoundingBoxToBox3D(pointCloudBox));

                    // The cone through the picked screen point, built with pixelTolerance and the
                    // cloud's bounding box, becomes a cone filter; the display filter is added
                    // next to it so points hidden by earlier filters are not picked.
                    FilterCone coneFilter =
                        new FilterCone(
                            NamedValuesConverter.ConeToNVCone(cone));

                    PointCloudQueryConstraint constraint = new PointCloudQueryConstraint();
                    constraint.AddFilter(coneFilter);

                    if (_pointCloudInstance.VisualizationManager.HasFilter)
                    {
                        constraint.AddFilter(_pointCloudInstance.VisualizationManager.Filter);
                    }

                    // Cache-limited reading is kept only while every extra field requested below
                    // is among the visualization manager's requested property types; each field
                    // that is not switches IsCacheLimited off.
                    constraint.IsCacheLimited = true;

                    List<FieldDescription> fields = new List<FieldDescription>();
                    // Location comes first, which CreateQueryAndFindClosestPoint relies on when it
                    // reads value index 0.
                    fields.Add(WellKnownFields.Location3DProperty);

                    if (_pointCloudInstance.HasIntensity)
                    {
                        fields.Add(WellKnownFields.IntensityProperty);
                        if (
                            !_pointCloudInstance.VisualizationManager.RequestedPropertyTypes.Fields.Contains(
                                WellKnownFields.IntensityProperty))
                        {
                            constraint.IsCacheLimited = false;
                        }
                    }

                    int indexOfField = _pointCloudInstance.GetIndexOfField(
                        "ASPRSClassification");
                    // Only a positive index counts as present, so the classification and filename
                    // fields are requested only then; CreateQueryAndFindClosestPoint checks the
                    // fields list to decide which values to read.
                    if (indexOfField > 0)
                    {
                        fields.Add(_pointCloudInstance.ASPRSClassificationField);
                        if (
                            !_pointCloudInstance.VisualizationManager.RequestedPropertyTypes.Fields.Contains(
                                _pointCloudInstance.ASPRSClassificationField))
                        {
                            constraint.IsCacheLimited = false;
                        }
                    }

                    indexOfField = _pointCloudInstance.GetIndexOfField("Filename");
                    if (indexOfField > 0)
                    {
                        fields.Add(_pointCloudInstance.FilenameField);
                        if (
                            !_pointCloudInstance.VisualizationManager.RequestedPropertyTypes.Fields.Contains(
                                _pointCloudInstance.FilenameField))
                        {
                            constraint.IsCacheLimited = false;
                        }
                    }

                    // The cone's Origin serves as the reference point from which the nearest point
                    // in front along the view direction is chosen.
                    isSuccessfull = CreateQueryAndFindClosestPoint(constraint, fields, cone.Origin,
                                                                   camera.ViewDir, out pickedPointInfo);
                }
                else
                {
                    SLog.Error("Camera position is not set.");
                }
            }
            else
            {
                SLog.Error("Point cloud is not opened.");
            }

            SLog.Info("Exit PickPoint");
            return isSuccessfull;
        }

        /// <summary>
        /// Convert Viewport coordinates to world coordinates.
        /// </summary>
        /// <param name="viewportPickPoint">Screen position.[1, 1] is the right upper corner, [-1, -1] is the left lower corner of viewport.[0, 0] is the center of the screen.</param>
        /// <returns>The world coordinate.</returns>
        /// <remarks>
        /// The way we use the screen to world coordinate in API consider the transform of point cloud and camera.
        /// </remarks>
        public CMPoint3D ScreenToWorldCoordinates(CMPoint2D viewportPickPoint)
        {
            SLog.Info("Enter ScreenToWorldCoordinates");

            // Returned as default-constructed when the cloud or camera is missing, so the result
            // itself gives no sign of failure beyond the logged error.
            Point3D worldPnt = new Point3D();

            if (_pointCloudInstance != null)
            {
                if (_pointCloudInstance.RendererInstance.CloudModuleCamera != null)
                {
                    PointCloudRenderer pointCloudRenderer = _pointCloudInstance.RendererInstance;

                    // Built from the cloud's RendererInstance in the same way as in PickPoint, so
                    // the conversion includes the camera's projection type and field of view.
                    Camera camera = new Camera(
                        pointCloudRenderer.CloudModuleCamera.EyePointForOrthographic,
                        NamedValuesConverter.NVDouble3DToPoint3D(
                            pointCloudRenderer.CloudModuleCamera.ImageOrigin),
                        pointCloudRenderer.CloudModuleCamera.UpVector,
                        pointCloudRenderer.CloudModuleCamera.HorizontalResolution,
                        pointCloudRenderer.CloudModuleCamera.VerticalResolution);

                    camera.IsOrthographic = pointCloudRenderer.CloudModuleCamera.IsOrthographic;
                    camera.FieldOfView = pointCloudRenderer.CloudModuleCamera.FieldOfView;

                    Point2D pickPoint = new Point2D()
                    {
                        X = viewportPickPoint.X,
                        Y = viewportPickPoint.Y
                    };

                    worldPnt = camera.ScreenToWorldCoordinates(pickPoint);
                }
                else
                {
                    SLog.Error("Camera position is not set.");
                }
            }
            else
            {
                SLog.Error("Point cloud is not opened.");
            }

            SLog.Info("Exit ScreentoWorldCoordinates");
            return new CMPoint3D(worldPnt.X, worldPnt.Y, worldPnt.Z);
        }

        /// <summary>
        /// Clear all the applied filters to the point cloud
        /// </summary>
        public void ClearFilters()
        {
            SLog.Info("Enter ClearFilters");
            // Nothing is cleared without a visualization manager, so the recorded elevation bounds
            // and boxes then stay. Otherwise all filters are removed together with the bounds that
            // GetFilteredBoundingBox uses.
            if (_pointCloudInstance != null && _pointCloudInstance.VisualizationManager != null)
            {
                _pointCloudInstance.VisualizationManager.ClearFilter();
                _elevationBounds.Clear();
                BoundingBoxesOfFilters.Clear();
            }

            SLog.Info("Exit ClearFilters");
        }

        /// <summary>
        /// Filters the point cloud by Category
        /// </summary>
        /// <param name="categoryValue">Category value</param>
        public void FilterPointsByCategory(int categoryValue)
        {
            SLog.Info("Enter FilterPointsByCategory");

            if (_pointCloudInstance != null && _pointCloudInstance.Properties3D != null)
            {
                // Only a positive index of the user-defined field counts as found.
                int index = _pointCloudInstance.GetIndexOfUserDefinedField();
                if (index > 0)
                {
                    FieldDescription categoryField = _pointCloudInstance.Properties3D.PropertyType.Fields[index];
                    ApiEnum category = new ApiEnum(categoryValue);
                    IFilterBuilder userDefinedFilter = new FilterByValue<ApiEnum>(categoryField, category);
                    // The category filter is always negated; unlike the intensity, file name and
                    // classification filters, no parameter applies it as built.
                    ApplyFilter(userDefinedFilter, true);
                }
                else
                {
                    SLog.Warn("Category field is not found.");
                }
            }
            else
            {
                SLog.Error("Point cloud is not opened.");
            }

            SLog.Info("Exit FilterPointsByCategory");
        }

        /// <summary>
        /// Filters the point cloud by file names
        /// </summary>
        /// <param name="files">List of names of files that would be hided</param>
        /// <param name="hidePointsOfTheseFiles">Boolean value that indicates whether to show/hide points of files</param>
        public void FilterPointsUsingFileNames(List<string> files, bool hidePointsOfTheseFiles)
        {
            SLog.Info("Enter FilterPointsUsingFilenames");

            if (_pointCloudInstance != null)
            {
                //Check if point cloud is opened
                int index = _pointCloudInstance.GetIndexOfField(
                    "Filename");
                if (index > 0)
                {
                    // Maps names to their positions in PointCloudFiles. With files c, x, a against
                    // a cloud of a, b, c, the indices are 2 and 0, x is skipped with a warning,
                    // and sorting gives 0, 2 for the value set. A null files list throws
                    // NullReferenceException.
                    List<int> indices = new List<int>(files.Count);
                    foreach (string fileName in files)
                    {
                        int fileIndex = _pointCloudInstance.PointCloudFiles.IndexOf(fileName);
                        if (-1 != fileIndex)
                        {
                            //Get index of the file which has to be hided
                            indices.Add(fileIndex);
                        }
                        else
                        {
                            SLog.Warn("The point cloud is not opened yet");
                        }
                    }

                    // If no name matched, no filter is applied.
                    if (indices.Count > 0)
                    {
                        indices.Sort();

                        List<ApiEnum> enums = indices.Select(i => new ApiEnum(i)).ToList();

                        FilterByValueSet<ApiEnum> filterByFilenames =
                            new FilterByValueSet<ApiEnum>(_pointCloudInstance.Properties3D.PropertyType.Fields[index], enums);
                        // hidePointsOfTheseFiles true applies the value set negated, false applies
                        // it as built.
                        ApplyFilter(filterByFilenames, hidePointsOfTheseFiles);
                    }
                }
                else
                {
                    SLog.Warn("Filter by filenames is not enabled in the Open function call.");
                }
            }
            else
            {
                SLog.Error("Point cloud is not opened.");
            }

            SLog.Info("Exit FilterPointsUsingFilenames");
        }

        /// <summary>
        /// Filters the point cloud by ASPRS classification values
        /// </summary>
        /// <param name="classificationValues">List of classification values of which points should be hided</param>
        /// <param name="hidePointsOfTheseClassificationValues">Boolean value that indicates whether to show/hide points of classification values</param>
        public void FilterByClassification(List<int> classificationValues, bool hidePointsOfTheseClassificationValues)
        {
            SLog.Info("Enter FilterByClassification");

            //Check if point cloud is opened
            if (_pointCloudInstance != null && _pointCloudInstance.Properties3D != null)
            {
                int index = _pointCloudInstance.GetIndexOfField("ASPRSClassification");
                if (index > 0)
                {
                    //Check if values are available
                    if (classificationValues != null && classificationValues.Count > 0)
                    {
                        // Values at or above PointCloudConstants.NoOfASPRSClassificationTypes are
                        // dropped without a log, so a list of 2, that constant and 5 filters on 2
                        // and 5; there is no lower-bound check. If every value is dropped, nothing
                        // is applied.
                        IList<ApiEnum> values =
                             classificationValues.Where(value => value < PointCloudConstants.NoOfASPRSClassificationTypes).Select(value => new ApiEnum(value)).ToList();

                        if (values.Count > 0)
                        {
                            IFilterBuilder filter =
                            new FilterByValueSet<ApiEnum>(_pointCloudInstance.Properties3D.PropertyType.Fields[index],
                                                        values);

                            // hidePointsOfTheseClassificationValues true applies the value set
                            // negated, false applies it as built.
                            ApplyFilter(filter, hidePointsOfTheseClassificationValues);
                        }
                    }
                    else
                    {
                        SLog.Error("Please provide atleast one classification value to filter");
                    }
                }
                else
                {
                    SLog.Warn("ASPRSClassification field is not found.");
                }
            }
            else
            {
                SLog.Error("Point cloud is not opened.");
            }

            SLog.Info("Exit FilterByClassification");
        }

        /// <summary>
        /// Abort running FindPointsbyGrid or FindPointsbyGridDeep operations.
        /// </summary>
        public void AbortFindPointsByGrid()
        {
            SLog.Info("Enter AbortFindPointsByGrid");

            // A second abort, or one made after a search was already cancelled, finds cancellation
            // requested and returns at once without waiting.
            if (_findPointsByGridCancellationTokenSource != null && !_findPointsByGridCancellationTokenSource.IsCancellationRequested)
            {
                _findPointsByGridCancellationTokenSource.Cancel();

                if (_taskDoneEvent != null)
                {
                    // Blocks until the search's finally block sets the event. If the search has
                    // already finished, the event is still set from then, so WaitOne returns at
                    // once and the AutoResetEvent resets itself.
                    _taskDoneEvent.WaitOne();
                }
            }

            SLog.Info("Exit AbortFindPointsByGrid");
        }
        #endregion // Public Methods

        #region Private/Internal Methods

        /// <summary>
        /// Narrows a box's Z range to the recorded elevation bounds; with none recorded the box
        /// comes back as passed.
        /// </summary>
        internal CMBoundingBox GetFilteredBoundingBox(CMBoundingBox box)
        {
            CMBoundingBox filteredBoundingBox = box;

            if (_elevationBounds.Count != 0)
            {
                // All recorded entries are merged into one range first.
                CMElevationBounds bounds = CloudModuleUtility.FindMaxAndMinElevationLimits(_elevationBounds, true);

                filteredBoundingBox = CheckIfHeightBoundsAreWithinRange(bounds, filteredBoundingBox);
            }

            return filteredBoundingBox;
        }

        /// <summary>
        /// For verticalExcludeType true the range runs from the lowest TIN point plus offset up to
        /// the top of the cloud's bounding box; otherwise it runs from the bottom of that box up to
        /// the highest TIN point plus offset. With Z values 5, 3, 7, 2 and offset 0.5, true gives a
        /// lower limit of 2.5 and false an upper limit of 7.5.
        /// </summary>
        private CMElevationBounds GetTheElevationBoundsOfTinFilters(List<CMPoint3D> points,
                                                                    bool verticalExcludeType,
                                                                    double offset)
        {
            CMElevationBounds elevationBoundsOfAllPoints = new CMElevationBounds();
            if (verticalExcludeType)
            {
                double minZ = double.MaxValue;
                // Where reads minZ lazily, so each point is compared with the minimum found so far
                // and the loop ends holding the lowest Z.
                foreach (CMPoint3D minElevation in points.Where(minElevation => minElevation.Z < minZ))
                {
                    minZ = minElevation.Z;
                }
                elevationBoundsOfAllPoints.UpperLimit = _pointCloudInstance.GetBoundingBox(false).Max.Z;
                elevationBoundsOfAllPoints.LowerLimit = minZ + offset;
            }
            else
            {
                double maxZ = double.MinValue;
                foreach (CMPoint3D maxElevation in points.Where(maxElevation => maxElevation.Z > maxZ))
                {
                    maxZ = maxElevation.Z;
                }
                elevationBoundsOfAllPoints.LowerLimit = _pointCloudInstance.GetBoundingBox(false).Min.Z;
                elevationBoundsOfAllPoints.UpperLimit = maxZ + offset;
            }
            return elevationBoundsOfAllPoints;
        }

        /// <summary>
        /// Only narrows: for a box spanning Z 0 to 50, bounds 10 to 30 give 10 to 30, while bounds
        /// -5 to 80 leave 0 to 50.
        /// </summary>
        private CMBoundingBox CheckIfHeightBoundsAreWithinRange(CMElevationBounds elevationBounds, CMBoundingBox box)
        {
            if (elevationBounds.LowerLimit > box.Min.Z)
            {
                box.Min.Z = elevationBounds.LowerLimit;
            }

            if (elevationBounds.UpperLimit < box.Max.Z)
            {
                box.Max.Z = elevationBounds.UpperLimit;
            }

            return box;
        }

        /// <summary>
        /// Each row is a task that walks its cells from left to right and queries each one, with at
        /// most ProcessorCount rows running at a time. Cancellation returns the points gathered so
        /// far instead of throwing.
        /// </summary>
        private List<CMPoint3D> FindExtremePointsInGrid(bool queryRendered,
                                                        CMHeightType heightType,
                                                        CMPointXYD position,
                                                        double cellHeight,
                                                        double cellWidth,
                                                        int numberOfRowsInGrid,
                                                        int numberOfColumnsInGrid,
                                                        ICMProgressIndicator progress)
        {
            // The capacity allows one point per cell; cells without points add nothing, so the
            // result can be shorter.
            List<CMPoint3D> points = new List<CMPoint3D>(numberOfRowsInGrid * numberOfColumnsInGrid);

            // Reads the current token source, so the caller has to create it first, as both grid
            // searches do. Since that source is new, only an abort from another thread in between
            // leads to the early empty return.
            CancellationToken ct = _findPointsByGridCancellationTokenSource.Token;
            if (ct.IsCancellationRequested)
            {
                SLog.Info("FindPointsByGrid operation was cancelled before it got started");
                return points;
            }

            object objLock = new object();
            float totalProgress = 0.0f;
            float progressIncreaseInterval = 0.0f;
            if (progress != null)
            {
                // Each finished row adds this share of progress; with 4 rows it is 0.25.
                progressIncreaseInterval = 1.0f / numberOfRowsInGrid;
            }

            int numberOfCPUs = Environment.ProcessorCount;
            List<Task> tasks = new List<Task>(numberOfCPUs);

            int rowNumberStart = 0;
            // The first batch covers rows 0 to min(ProcessorCount, rows) - 1; with 8 processors
            // and 3 rows it is rows 0 to 2.
            int rowNumberEnd = numberOfCPUs;

            if (rowNumberEnd > numberOfRowsInGrid)
            {
                rowNumberEnd = numberOfRowsInGrid;
            }

            // Planes for the top-left cell, taken by position as left, top, right and bottom;
            // their four offsets are kept so the planes of every cell can be derived from them.
            List<CMPlane> leftMostCellPlanes = CloudModuleUtility.CreatePlanesFromCellDimensions(position,
                cellWidth,
                cellHeight);

            double leftPlaneOffset = leftMostCellPlanes[0].Offset;
            double topPlaneOffset = leftMostCellPlanes[1].Offset;
            double rightPlaneOffset = leftMostCellPlanes[2].Offset;
            double bottomPlaneOffset = leftMostCellPlanes[3].Offset;
            // A row that fails fails the search, after the running rows have finished.
            AggregateException rowFault = null;

            while (rowNumberStart < numberOfRowsInGrid)
            {
                for (int i = rowNumberStart; i < rowNumberEnd; i++)
                {
                    // The row number travels as the task's state argument rather than being
                    // captured, because the variable of a for loop is shared by every closure
                    // built in it. Passing the token to StartNew cancels tasks that have not
                    // started yet.
                    Task t = Task.Factory.StartNew((args) =>
                    {
                        if (ct.IsCancellationRequested)
                        {
                            ct.ThrowIfCancellationRequested();
                        }

                        int rowNumber = (int)args;

                        //Create a separate deep copy for each cell planes
                        List<CMPlane> cellPlanes = leftMostCellPlanes.ConvertAll(plane => new CMPlane(plane));

                        // Row r shifts the top and bottom offsets by r times cellHeight with
                        // opposite signs; with cellHeight 1.5, row 2 gets top +3 and bottom -3.
                        cellPlanes[1].Offset = topPlaneOffset + (rowNumber * cellHeight);
                        cellPlanes[3].Offset = bottomPlaneOffset - (rowNumber * cellHeight);

                        for (int index = 0; index < numberOfColumnsInGrid; index++)
                        {
                            if (ct.IsCancellationRequested)
                            {
                                ct.ThrowIfCancellationRequested();
                            }

                            // Columns shift the left and right offsets the same way by index times
                            // cellWidth. The plane list is reused for each column, since the cell
                            // query is built and finished before the next change.
                            cellPlanes[0].Offset = leftPlaneOffset - (index * cellWidth);
                            cellPlanes[2].Offset = rightPlaneOffset + (index * cellWidth);

                            //Find extreme point in current cell
                            FindAndAddExtremePointInCell(heightType, cellPlanes, queryRendered, ref points,
                                                         ref objLock);
                        }

                    }, (object)i, ct
                    );

                    tasks.Add(t);
                }

                // Every row below rowNumberEnd has now been started.
                rowNumberStart = rowNumberEnd;
                try
                {
                    // Once the last row has started, all remaining tasks are awaited together and
                    // progress jumps to 1 instead of advancing per row.
                    if (rowNumberStart == numberOfRowsInGrid)
                    {
                        Task.WaitAll(tasks.ToArray());

                        if (progress != null)
                        {
                            progress.Update(1.0f);
                        }
                        break;
                    }
                }
                catch (AggregateException ae)
                {
                    // Cancelled tasks show up as TaskCanceledException. Any other inner exception
                    // is logged and the AggregateException is rethrown, while an end with only
                    // cancellations returns the partial points.
                    bool isCancelled = false;
                    foreach (var e in ae.InnerExceptions)
                    {
                        if (!(e is TaskCanceledException))
                        {
                            SLog.Fatal(e.ToString());
                        }
                        else
                        {
                            isCancelled = true;
                        }
                    }

                    if (isCancelled)
                    {
                        SLog.Info("FindPointsByGrid operation was cancelled.");
                    }
                    if (ae.InnerExceptions.Any(e => !(e is TaskCanceledException)))
                    {
                        throw;
                    }
                    return points;
                }

                try
                {
                    // Waits until any row task completes, faulted ones included, or until the
                    // token is cancelled, which throws OperationCanceledException.
                    Task.WaitAny(tasks.ToArray(), ct);
                }
                catch (OperationCanceledException)
                {
                    try
                    {
                        // On cancellation the tasks still running are awaited so none is left
                        // adding points after return; their faults are only logged here, and the
                        // partial list is returned.
                        Task.WaitAll(tasks.ToArray());
                    }
                    catch (AggregateException ae)
                    {
                        bool isCancelled = false;
                        foreach (var e in ae.InnerExceptions)
                        {
                            if (!(e is TaskCanceledException))
                            {
                                SLog.Fatal(e.ToString());
                            }
                            else
                            {
                                isCancelled = true;
                            }
                        }

                        if (isCancelled)
                        {
                            SLog.Info("FindPointsByGrid operation was cancelled.");
                        }
                    }
                    return points;
                }

                //Clear completed tasks from the overall tasks
                for (int taskIndex = 0; taskIndex < tasks.Count; taskIndex++)
                {
                    // Finished rows are removed and each advances progress by one share, and the
                    // index steps back after RemoveAt so the next task is not skipped. A faulted
                    // row is logged and kept in rowFault, with a later fault replacing an earlier
                    // one.
                    if (tasks[taskIndex].IsCompleted)
                    {
                        if (tasks[taskIndex].IsFaulted)
                        {
                            SLog.Fatal(tasks[taskIndex].Exception.InnerException.ToString());
                            rowFault = tasks[taskIndex].Exception;
                        }
                        tasks.RemoveAt(taskIndex--);

                        if (progress != null)
                        {
                            totalProgress += progressIncreaseInterval;
                            progress.Update(totalProgress);
                        }
                    }
                }

                //Adjust row range
                rowNumberEnd += (numberOfCPUs - tasks.Count);

                // rowNumberEnd grew by the number of free slots, keeping ProcessorCount rows in
                // flight. With 4 processors and 10 rows, after rows 0 to 3 start and one finishes,
                // 3 remain and row 4 starts next; the clamp stops it at the last row.
                if (rowNumberEnd > numberOfRowsInGrid)
                {
                    rowNumberEnd = numberOfRowsInGrid;
                }
            }
            if (rowFault != null)
            {
                throw rowFault;
            }
            return points;
        }

        /// <summary>
        /// Queries one cell and adds its highest or lowest point to the shared list; any height
        /// type other than Highest picks the lowest.
        /// </summary>
        private void FindAndAddExtremePointInCell(CMHeightType heightType,
                                                  List<CMPlane> cellPlanes,
                                                  bool isFromCache,
                                                  ref List<CMPoint3D> points,
                                                  ref object objLock)
        {
            //Check if point cloud is opened
            if (_pointCloudInstance != null && _pointCloudInstance.Properties3D != null)
            {
                PointCloudQueryConstraint constraint = new PointCloudQueryConstraint();
                // The cell's planes form one half-space filter, isFromCache sets IsCacheLimited,
                // and the display filter is added so points hidden by earlier filters are ignored.
                constraint.AddFilter(CloudModuleUtility.CreateFilterHalfSpaces(cellPlanes));
                constraint.IsCacheLimited = isFromCache;

                if (_pointCloudInstance.VisualizationManager != null && _pointCloudInstance.VisualizationManager.HasFilter)
                {
                    constraint.AddFilter(_pointCloudInstance.VisualizationManager.Filter);
                }

                // The query and its data source are disposed when the cell is done, so every cell
                // has its own short-lived query.
                using (IRQuery query = PointCloudUtility.CreateQuery(_pointCloudInstance.Properties3D, constraint))
                {
                    using (
                       ValueTypePropertyDataSource<CMPoint3D> dataSource =
                           new BasicValueTypePropertyDataSource<CMPoint3D>(query, PointCloudConstants.DataSourceCacheSize)
                       )
                    {
                        if (heightType == CMHeightType.Highest)
                        {
                            FindAndAddHighestPointInCell(dataSource, ref points, ref objLock);
                        }
                        else
                        {
                            FindAndAddLowestPointInCell(dataSource, ref points, ref objLock);
                        }
                    }
                }
            }
            else
            {
               SLog.Error("Point cloud is not opened.");
            }
        }

        private void FindAndAddLowestPointInCell(ValueTypePropertyDataSource<CMPoint3D> dataSource,
            ref List<CMPoint3D> points,
            ref object objLock)
        {
            // Starts at Z = double.MaxValue, so that value afterwards marks a cell that produced
            // no point.
            var lowestPoint = new CMPoint3D(0, 0, double.MaxValue);

            using (dataSource)
            {
                // Where reads lowestPoint lazily, so only points lower than the best so far come
                // through: Z values 8, 4, 6, 1 yield 8, 4 and 1, leaving 1. On equal Z the first
                // point stays.
                foreach (CMPoint3D tempLowest in dataSource.Where(currentPoint => (currentPoint.Z < lowestPoint.Z)))
                {
                    lowestPoint = tempLowest;
                }

                if (lowestPoint.Z != double.MaxValue)
                {
                    // One lock object, shared by every row task, serializes Add on the shared
                    // List<T>, which does not support concurrent writers.
                    lock (objLock)
                    {
                        points.Add(lowestPoint);
                    }
                }
            }
        }

        private void FindAndAddHighestPointInCell(ValueTypePropertyDataSource<CMPoint3D> dataSource,
                                                  ref List<CMPoint3D> points,
                                                  ref object objLock)
        {
            var highestPoint = new CMPoint3D(0, 0, double.MinValue);

            using (dataSource)
            {
                // Mirror of the lowest search: starting at double.MinValue, each point higher than
                // the current best replaces it, and a cell without points adds nothing.
                foreach (CMPoint3D tempHighest in dataSource.Where(currentPoint => (currentPoint.Z > highestPoint.Z)))
                {
                    highestPoint = tempHighest;
                }

                if (highestPoint.Z != double.MinValue)
                {
                    lock (objLock)
                    {
                        points.Add(highestPoint);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the pick query, keeps the point nearest to eyePnt among those not behind it along
        /// viewingDirection, and copies its location and optional fields into pickedPointInfo.
        /// </summary>
        private bool CreateQueryAndFindClosestPoint(PointCloudQueryConstraint queryConstraint,
                                                    List<FieldDescription> fields,
                                                    Point3D eyePnt,
                                                    Vector3D viewingDirection,
                                                    out CMPointInfo pickedPointInfo)
        {
            bool isClosestPointFound = false;
            using (IRQuery query = PointCloudUtility.CreateQuery(_pointCloudInstance.Properties3D,
                queryConstraint,
                queryConstraint,
                fields))
            {
                pickedPointInfo = new CMPointInfo();

                double closestLength = Double.MaxValue;
                object closestPoint = null;

                var iterator = query.Execute().Iterator;

                // Points are pulled in batches of 10000 through GetMultiNext until the iterator
                // has no more.
                const int batchSize = 10000;
                while (iterator.HasNext)
                {
                    var items = iterator.GetMultiNext(batchSize);

                    foreach (var item in items)
                    {
                        // Value 0 is the location because PickPoint puts the location field first.
                        Vector3D vecToPoint = NamedValuesConverter.NVDouble3DToPoint3D(item.GetValueByIndex(0) as NVDouble3D) - eyePnt;

                        // A negative dot product means the point lies behind the origin and is
                        // ignored. With origin (0,0,0) and direction (0,0,1), (0,0,-1) is skipped,
                        // (1,0,2) has squared length 5 and (0,0,3) has 9, so (1,0,2) wins; squared
                        // lengths order points the same way as lengths.
                        if (vecToPoint.Dot(viewingDirection) >= 0)
                        {
                            double length = vecToPoint.LengthSquared;
                            if (length < closestLength)
                            {
                                closestPoint = item.Clone();
                                closestLength = length;
                            }
                        }
                    }
                }

                if (closestPoint != null)
                {
                    isClosestPointFound = true;
                    NVPrimitiveNamedValuesEx namedValues = closestPoint as NVPrimitiveNamedValuesEx;
                    NVDouble3D location = namedValues.GetValueByIndex(0) as NVDouble3D;
                    pickedPointInfo.Location.X = location.X;
                    pickedPointInfo.Location.Y = location.Y;
                    pickedPointInfo.Location.Z = location.Z;

                    // Optional values are read only when PickPoint requested their field;
                    // otherwise intensity is set to 0 and classification to -1.
                    if (fields.Contains(WellKnownFields.IntensityProperty))
                    {
                        pickedPointInfo.Intensity = namedValues.GetShortByName(
                                                    "PointCloudEngine.Property.Intensity");
                    }
                    else
                    {
                        pickedPointInfo.Intensity = 0;
                    }

                    if (fields.Contains(_pointCloudInstance.ASPRSClassificationField))
                    {
                        pickedPointInfo.Classification = namedValues.GetIntByName(
                            _pointCloudInstance.ASPRSClassificationField.Name);
                    }
                    else
                    {
                        pickedPointInfo.Classification = -1;
                    }

                    if (fields.Contains(_pointCloudInstance.FilenameField))
                    {
                        // The filename value is an index into PointCloudFiles, the same positions
                        // FilterPointsUsingFileNames turns names into.
                        pickedPointInfo.Source =
                            _pointCloudInstance.PointCloudFiles[
                                namedValues.GetIntByName(_pointCloudInstance.FilenameField.Name)];
                    }
                    else
                    {
                        pickedPointInfo.Source = String.Empty;
                    }
                }
                else
                {
                    // With no point found, Location and Intensity keep the defaults of the new
                    // CMPointInfo.
                    pickedPointInfo.Source = String.Empty;
                    pickedPointInfo.Classification = -1;
                }
            }

            return isClosestPointFound;
        }

        /// <summary>
        /// Shared by the filter methods: wraps the builder in FilterBooleanNegation when
        /// negateFilter is true, creates the visualization manager on first use and adds the filter
        /// to it. Each call adds another filter until ClearFilters removes them.
        /// </summary>
        private void ApplyFilter(IFilterBuilder filterBuilder, bool negateFilter)
        {
            IFilterBuilder filterToApply = null;

            if (_pointCloudInstance != null)
            {
                if (negateFilter)
                {
                    filterToApply = new FilterBooleanNegation(filterBuilder);
                }
                else
                {
                    filterToApply = filterBuilder;
                }

                if (_pointCloudInstance.VisualizationManager == null)
                {
                    _pointCloudInstance.CreateVisualizationManager();
                }
                _pointCloudInstance.VisualizationManager.AddFilter(filterToApply);
            }
            else
            {
                SLog.Error("Point cloud is not opened.");
            }
        }

        /// <summary>
        /// For each concave vertex i, walks the vertices from i+2 round to i-2 modulo the count,
        /// leaving out i and both neighbours, and lists those with a negative Cross of the incoming
        /// edge at i and the vector from i to them. With 6 vertices and i = 2 the vertices checked
        /// are 4, 5 and 0; a triangle has none to check.
        /// </summary>
        private static void FindPossibleTrianglesForAConcavePoint(List<CMPoint2D> concavePolygon,
            ref List<KeyValuePair<int, List<int>>> concaveIndexesAndListOfTrianglePoints)
        {
            int vertexCount = concavePolygon.Count;

            for (int eachTriangle = 0; eachTriangle < concaveIndexesAndListOfTrianglePoints.Count; eachTriangle++)
            {
                int index = concaveIndexesAndListOfTrianglePoints[eachTriangle].Key;

                int nextPoint = index + 1;
                // The walk stops when the next index to check would be i-1.
                while (((nextPoint + 1) % vertexCount) != ((index - 1 + vertexCount) % vertexCount))
                {
                    if (
                        CloudModuleUtility.Cross(concavePolygon[index] - concavePolygon[(index - 1 + vertexCount) % vertexCount],
                                          concavePolygon[(nextPoint + 1) % vertexCount] - concavePolygon[index]) < 0)
                    {
                        concaveIndexesAndListOfTrianglePoints[eachTriangle].Value.Add((nextPoint + 1) % vertexCount);
                    }

                    nextPoint++;
                }
            }
        }
        #endregion // Private Methods

        #region Data Members

        /// <summary>
        /// Set by Initialize and cleared by Exit; every query and ApplyFilter go through it.
        /// </summary>
        PointCloud _pointCloudInstance;
        private static PointCloudFilter _sPointCloudFilter;
        /// <summary>
        /// Created unsignaled by each grid search and set when that search ends;
        /// AbortFindPointsByGrid waits on it.
        /// </summary>
        AutoResetEvent _taskDoneEvent;
        /// <summary>
        /// Replaced at the start of each grid search; FindExtremePointsInGrid reads its token and
        /// passes it to every row task.
        /// </summary>
        CancellationTokenSource _findPointsByGridCancellationTokenSource;

        /// <summary>
        /// Merged height ranges, one per FilterBy2DHPoints or FilterByTin call that recorded any,
        /// which GetFilteredBoundingBox combines to clamp a box's Z range.
        /// </summary>
        private List<CMElevationBounds> _elevationBounds;

        /// <summary>
        /// Logger named after PointCloudFilter, found by reflection on the method running the
        /// static initializer.
        /// </summary>
        static readonly ILog SLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion // Data Members
    }
}
