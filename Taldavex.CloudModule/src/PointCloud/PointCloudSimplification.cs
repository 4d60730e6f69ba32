/*
 * Exports the opened point cloud to a file, optionally thinned to a minimum XY spacing and reduced
 * to one point per near-duplicate XY position, and returns points inside 2D polygons, inside TIN
 * faces or anywhere in the cloud. One shared instance holds the cloud passed to Initialize, and
 * every query it builds also adds the cloud's visualization filter when one is active. For a
 * positive spacing, Export lays a grid of square cells over the relevant bounding box and runs one
 * task per row of cells, with at most one running task per processor. Each task queries,
 * simplifies and streams its cells to a single writer under a lock, and splits again any cell
 * holding more than PointCloudConstants.OneMillion points. AbortExport cancels the latest export's
 * token and blocks until Export signals that it has ended; Close and Exit call it before releasing
 * state.
 */
using Taldavex.CloudModule.DataHolders;
using Taldavex.CloudModule.Interfaces;
using Taldavex.CloudModule.Utilities;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Core.Utilities;
using LeicaGeosystems.ApiFramework.Properties;
using LeicaGeosystems.ApiFramework.Properties.MutableTypes;
using LeicaGeosystems.ApiFramework.Properties.Queries.Utilities;
using LeicaGeosystems.PointCloudEngine;

using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using LeicaGeosystems.PointCloudEngine.PointClouds.Queries.Utilities;
using LeicaGeosystems.PointCloudEngine.PointClouds.Utilities;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.IO;
using System.Reflection;

namespace Taldavex.CloudModule.PointCloud
{
    /// <summary>
    /// The token source, done event, point counter and field list are instance fields that each
    /// Export call replaces, so they always describe the most recent export started on the shared
    /// instance.
    /// </summary>
    public sealed class PointCloudSimplification
    {
        /// <summary>
        /// The logger is named after this class, found through reflection on the method that is
        /// running.
        /// </summary>
        private static readonly ILog Slog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Backing field of Instance. Exit sets it to null, so the next read of Instance builds a
        /// new object that has no point cloud until Initialize is called again.
        /// </summary>
        private static PointCloudSimplification _sPointCloudSimplification = null;
        /// <summary>
        /// The cloud that every query and export reads. While it is null, Export logs an error and
        /// returns false, and each GetCloudPoints overload returns an empty list.
        /// </summary>
        private PointCloud _pointCloudInstance = null;
        /// <summary>
        /// Created unsignaled by each Export and set in its finally block. Setting it releases an
        /// AbortExport that is waiting for that export to end.
        /// </summary>
        private AutoResetEvent _taskDoneEvent;
        /// <summary>
        /// Token source of the latest export. Its token is checked by every row task before each
        /// cell and is passed to the scheduling wait in
        /// DivideCellsSimplifyPointsAndExportInParallel.
        /// </summary>
        private CancellationTokenSource _exportCancellationTokenSource;
        /// <summary>
        /// Running total of written points. Row tasks add to it through Interlocked.Add, progress
        /// messages show it, and each Export resets it to zero before any task starts.
        /// </summary>
        private long exportedPointCount;
        /// <summary>
        /// Guards the shared writer so that only one task streams a chunk at a time. Close replaces
        /// it only after AbortExport has returned.
        /// </summary>
        private object _lockThis = new object();
        /// <summary>
        /// Fields of the current export: location first, then the optional fields that were found.
        /// It is set before any row task starts and is then read by every cell query.
        /// </summary>
        private List<FieldDescription> _fields = new List<FieldDescription>();
        #region Constructor

        /// <summary>
        /// The constructor is private, so Instance is the only way to get an object.
        /// </summary>
        PointCloudSimplification()
        {

        }
        #endregion

        #region Public methods

        /// <summary>
        /// Created on the first read. After Exit, the next read creates a new object, and that
        /// object needs Initialize before it can export or query anything.
        /// </summary>
        public static PointCloudSimplification Instance
        {
            get
            {
                if (_sPointCloudSimplification == null)
                {
                    _sPointCloudSimplification = new PointCloudSimplification();
                }
                return _sPointCloudSimplification;
            }
        }

        /// <summary>
        /// Sets the cloud used by later exports and queries. Passing null makes them behave as if
        /// no cloud were open.
        /// </summary>
        public void Initialize(PointCloud pointCloudInstance)
        {
            _pointCloudInstance = pointCloudInstance;
        }

        /// <summary>
        /// Close the PointCloudSimplification.
        /// </summary>
        internal void Close()
        {
            // The lock object is replaced only after the abort has waited for the export, so no
            // task still writing holds the old object while another locks the new one.
            this.AbortExport();
            _lockThis = new object();
            // The event and token source are disposed and set to null. A later AbortExport then
            // finds nothing to cancel or wait on, and the next Export creates new ones.
            if (null != _taskDoneEvent)
            {
                _taskDoneEvent.Dispose();
                _taskDoneEvent = null;
            }
            if (null != _exportCancellationTokenSource)
            {
                _exportCancellationTokenSource.Dispose();
                _exportCancellationTokenSource = null;
            }

            // Empties the field list of the last export. The next simplified export builds a new
            // list.
            if (_fields != null)
            {
                _fields.Clear();
            }
        }

        /// <summary>
        /// Exit the PointCloudSimplification.
        /// </summary>
        internal void Exit()
        {
            // Close aborts any running export and releases its handles first. Only after that are
            // the cloud and the shared instance dropped.
            this.Close();
            _pointCloudInstance = null;
            _sPointCloudSimplification = null;
        }
        /// <summary>
        /// Simplifies and saves the opened point cloud in specified destination as leica point cloud file (.ptx).
        /// </summary>
        /// <param name="destinationFilePath">The destination path to save the simplified point cloud with the file name.</param>
        /// <param name="minSpacing">The minimum spacing between points. Both X and Y spacing. The Z value remains unchanged.
        /// Default value is 0, No simplification is done.</param>
        /// <param name="isRemoveDuplicates">Filter that controls the removal of points that lie close to one another but has
        /// a different elevation. Only the point with the specific elevation (depends on the <paramref name="reduceType"/>) will
        /// be retained in the output file.</param>
        /// <param name="toleranceForXAndY">Tolerance for X and Y while <paramref name="isRemoveDuplicates"/> is set to true</param>
        /// <param name="reduceType">After the simplification process, typically the user would like to keep only one "Duplicate"
        /// point observed at a particular coordinate from simplification. In such case, Only the point with the specific elevation,
        /// depending on this setting (keep highest Z / keep lowest Z ) will be retained in the output file.
        /// Applicable only when <paramref name="minSpacing"/> is greater than 0.</param>
        /// <param name="includeOptionalFields">
        /// If <code>true</code> fields such as <see cref="LeicaGeosystems.PointCloudEngine.WellKnownFields.IntensityProperty"/> and
        /// <see cref="LeicaGeosystems.PointCloudEngine.WellKnownFields.ColorProperty"/> will be stored in the exported file.
        /// Default value: <code>false</code>.
        /// </param>
        /// <param name="progress">Progress indicator.</param>
        /// <returns><code>true</code> if successful.</returns>
        public bool Export(string destinationFilePath, double minSpacing = 0, bool isRemoveDuplicates = false, double toleranceForXAndY = 0, CMReduceType reduceType = CMReduceType.KeepLowest, bool includeOptionalFields = false, ICMProgressIndicator progress = null)
        {
            Slog.Info("Enter Export");
            bool result = false;
            // A null or empty path skips all work: nothing is cancelled, no event is created, and
            // false is returned.
            if (!string.IsNullOrEmpty(destinationFilePath))
            {
                // A new token source is created for every export and the previous one is
                // disposed here. AbortExport always acts on the most recent export.
                if (null != _exportCancellationTokenSource)
                {
                    _exportCancellationTokenSource.Dispose();
                }
                _exportCancellationTokenSource = new CancellationTokenSource();

                // The finally block sets the done event on the normal path, on the early return
                // and on exceptions thrown after the event exists. This releases an AbortExport
                // that is waiting on this export.
                try
                {
                    if (null != _taskDoneEvent)
                    {
                        _taskDoneEvent.Dispose();
                    }
                    // The event starts unsignaled. An AutoResetEvent stays signaled until one wait
                    // consumes it, so an AbortExport issued after this export has already finished
                    // still returns at once.
                    _taskDoneEvent = new AutoResetEvent(false);
                    this.exportedPointCount = 0;

                    // A cloud without Properties3D is treated the same as no cloud: an error is
                    // logged and false is returned.
                    if (_pointCloudInstance != null && _pointCloudInstance.Properties3D != null)
                    {
                        // Only a positive spacing takes the grid path. A spacing of zero or below
                        // saves the whole cloud through SaveAs with no simplification and no
                        // duplicate removal.
                        if (minSpacing > 0.0)
                        {
                            //Parallel export of the simplified point cloud
                            var bbox = _pointCloudInstance.GetBoundingBox(false);
                            // This count sizes the grid and decides whether cells are counted and
                            // split further.
                            long pointsToProcess = _pointCloudInstance.GetPointCount();

                            // With an active visualization filter that has bounding boxes, the
                            // grid covers only their union. The count is replaced by the filtered
                            // count only when the whole cloud holds more than one million points.
                            // A smaller whole-cloud count is kept as is and only sizes the grid,
                            // since it cannot trigger splitting either way.
                            if (_pointCloudInstance.VisualizationManager != null && _pointCloudInstance.VisualizationManager.HasFilter)
                            {
                                var bboxList = _pointCloudInstance.FilterInstance.BoundingBoxesOfFilters;
                                if (bboxList != null && bboxList.Count != 0)
                                {
                                    bbox = CloudModuleUtility.CreateUnionBoundingBox(bboxList);
                                    if (pointsToProcess > PointCloudConstants.OneMillion)
                                    {
                                        pointsToProcess = GetPointCountInFilterPlanes();
                                    }
                                }
                            }

                            var stopWatch = Stopwatch.StartNew();

                            // Write context describing the record layout. Every field in _fields
                            // is added to it below, in list order.
                            var pointCloudWriteContext = TypeInfoFactory.GetTypeInfo(typeof(NVPrimitiveNamedValuesEx));
                            var location3DField = WellKnownFields.Location3DProperty;
                            _fields = new List<FieldDescription> {location3DField};

                            // The option chooses the record type that cells are queried as and the
                            // attribute buffers that are written. Later checks override earlier
                            // ones: intensity alone gives Intensity, and classification without
                            // color gives Classification. Color gives Color, or ColorIntensity
                            // when intensity is present, or ClassificationColor when
                            // classification is present.
                            OptionalField optionalFields = OptionalField.None;
                            var additionalFields = new List<FieldDescription>();
                            if (includeOptionalFields)
                            {
                                if (_pointCloudInstance.Properties3D.PropertyType.Fields.Contains(WellKnownFields.IntensityProperty))
                                {
                                    additionalFields.Add(WellKnownFields.IntensityProperty);
                                    optionalFields = OptionalField.Intensity;
                                }

                                // The classification field is used only when its index is
                                // positive. An index of zero or below leaves it out.
                                if (_pointCloudInstance.GetIndexOfField("ASPRSClassification") > 0)
                                {
                                    additionalFields.Add(_pointCloudInstance.ASPRSClassificationField);
                                    optionalFields = OptionalField.Classification;
                                }

                                if (_pointCloudInstance.Properties3D.PropertyType.Fields.Contains(WellKnownFields.ColorProperty))
                                {
                                    additionalFields.Add(WellKnownFields.ColorProperty);
                                    optionalFields = OptionalField.Color;
                                    if (additionalFields.Contains(WellKnownFields.IntensityProperty))
                                    {
                                        optionalFields = OptionalField.ColorIntensity;
                                    }

                                    // This check runs after the intensity check, so classification
                                    // wins. A cloud with intensity, classification and color ends
                                    // as ClassificationColor.
                                    if (additionalFields.Contains(_pointCloudInstance.ASPRSClassificationField))
                                    {
                                        optionalFields = OptionalField.ClassificationColor;
                                    }
                                }
                            }
                            // The order of _fields is location, then intensity, classification and
                            // color as found. Both the write context and every cell query receive
                            // the fields in this order.
                            _fields.AddRange(additionalFields);
                            foreach (var fieldDesc in _fields)
                            {
                                pointCloudWriteContext.AddField(fieldDesc);
                            }

                            // The writer is disposed when this block ends, either after
                            // CheckIfExportSuccess has finished it or right away when the parallel
                            // run returned -1.
                            using (IRPropertyWriter pointCloudWriter = PointCloudUtility.CreateWriter(destinationFilePath, pointCloudWriteContext))
                            {
                                // Location is passed as the mandatory field list and the optional
                                // fields as a separate list. This matches the buffers that
                                // WritePointsAndAttributes builds: location first, then the
                                // attributes.
                                pointCloudWriter.SetTypes(pointCloudWriteContext, new List<FieldDescription> { location3DField }, additionalFields, null);
                                pointCloudWriter.Begin();
                                // The grid is widened by 0.002 and its base moved back by 0.001 in
                                // X and Y, which leaves a margin of 0.001 on each side so points
                                // on the box edge fall inside a cell. For example, a box from X 10
                                // to X 20 gives a width of 10.002 starting at 9.999.
                                double gridWidth = Math.Abs(bbox.Max.X - bbox.Min.X) + 0.002;
                                double gridHeight = Math.Abs(bbox.Max.Y - bbox.Min.Y) + 0.002;
                                CMPoint2D basePoint = new CMPoint2D
                                {
                                    X = bbox.Min.X - 0.001,
                                    Y = bbox.Min.Y - 0.001
                                };

                                // The parameters are packed as (spacing, remove duplicates,
                                // tolerance, reduce type) and read by position as Item1 to Item4
                                // in GetSimplifiedPoints.
                                Tuple<double, bool, double, CMReduceType> simplificationParams =
                                    new Tuple<double, bool, double, CMReduceType>(minSpacing, isRemoveDuplicates,
                                        toleranceForXAndY, reduceType);
                                // The call returns the progress reached, at most 0.75, or -1 when
                                // any row was cancelled or failed.
                                float progressValue =
                                    DivideCellsSimplifyPointsAndExportInParallel(gridHeight, gridWidth, pointsToProcess,
                                        basePoint,
                                        simplificationParams, optionalFields, pointCloudWriter, progress);
                                // Only a run with no failed or cancelled row finishes the writer.
                                // Success then means that the file exists after End has completed.
                                if (-1 != progressValue)
                                {
                                    result = CheckIfExportSuccess(pointCloudWriter, destinationFilePath, progressValue,
                                        progress);
                                    stopWatch.Stop();
                                    Console.WriteLine("Total time taken to export the PointCloud: {0} milliseconds",
                                        stopWatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
                                }
                            }

                            // A cancelled, failed or unconfirmed export deletes the partial file.
                            // File.Delete does not throw when the file is absent. A file that is
                            // locked is logged and left on disk.
                            if (!result)
                            {
                                try
                                {
                                    File.Delete(destinationFilePath);
                                }
                                catch (IOException)
                                {
                                    Slog.Error(
                                        "File is being used by another process. Could not rollback the creation of file: " +
                                        destinationFilePath);
                                }
                                catch (Exception ex)
                                {
                                    Slog.Fatal(
                                        "Exception occured when trying to rollback the creation of file: " +
                                        destinationFilePath);
                                    Slog.Fatal(ex.ToString());
                                }
                            }
                        }
                        else
                        {
                            // SaveAs writes every point of the cloud, with optional fields
                            // governed by the same flag.
                            result = _pointCloudInstance.SaveAs(destinationFilePath, false, includeOptionalFields, progress);
                        }
                    }
                    else
                    {
                        // Returns false. The finally block still sets the done event, so a waiting
                        // AbortExport is released.
                        Slog.Error("Point cloud is not opened.");
                        return result;
                    }
                }
                finally
                {
                    _taskDoneEvent.Set();
                }
            }
            else
            {
                Slog.Error("The destination file is empty");
            }

            Slog.Info("Exit Export");
            return result;
        }

        /// <summary>
        /// Gets the point that lies within the provided boundaries.
        /// </summary>
        /// <param name="boundaries2D">The 2D polygon boundaries.</param>
        /// <param name="pointLimit">The maximum number of points to be returned.
        /// This method will return maximum 10 million points if this parameter is not specified or specified with 0.</param>
        /// <param name="minSpacing">Polygon points will be returned as simplified<code>minSpacing == 0</code>
        /// Default value is <code>0</code>.</param>
        /// <returns>A List of 3D points within the given 2D polygons.</returns>
        public List<CMPoint3D> GetCloudPoints(List<List<CMPoint2D>> boundaries2D, long pointLimit, double minSpacing)
        {
            // When no cloud is open, an empty list is returned instead of an error.
            if (_pointCloudInstance == null || _pointCloudInstance.Properties3D == null)
            {
                return new List<CMPoint3D>();
            }

            // A limit above ten million is refused with NotImplementedException only when the
            // cloud itself holds more than ten million points. A smaller cloud accepts any limit.
            uint maxLimit = 10000000;
            if (pointLimit > maxLimit && _pointCloudInstance.GetPointCount() > maxLimit)
            {
                throw new System.NotImplementedException("Not implemented");
            }

            // Each boundary is passed through HandleConcavePolygons. When it yields polygons, they
            // are added as one member of the union. A boundary that yields none adds nothing.
            FilterBooleanUnion unionFilter = new FilterBooleanUnion();
            //2D 3 points per polygon handled as flat triangle
            foreach (var polygon in boundaries2D)
            {
                var convexPolygons = _pointCloudInstance.FilterInstance.HandleConcavePolygons(polygon, false);
                if (convexPolygons.Count > 0)
                {
                    unionFilter.Add(CloudModuleUtility.CreateUnionFilterFrom2DConvexPolygons(convexPolygons));
                }
            }


            // A point must lie inside at least one boundary and, when a visualization filter is
            // active, must also pass that filter.
            FilterBooleanIntersection intersect = new FilterBooleanIntersection(unionFilter);
            if (_pointCloudInstance.VisualizationManager != null && _pointCloudInstance.VisualizationManager.HasFilter)
            {
                intersect.Add(_pointCloudInstance.VisualizationManager.Filter);
            }
            var queryConstraint = new PointCloudQueryConstraint
            {
                PointLimit = pointLimit
            };
            queryConstraint.AddFilter(intersect);

            List<FieldDescription> requiredFields = new List<FieldDescription>()
            {
                WellKnownFields.Location3DProperty
            };

            // Only locations are read, so the records are plain XYZ points.
            var exportedPoints = GetQueryPointRecords<CMPoint3D>(queryConstraint, requiredFields);
            // Spacing is applied after the query, so pointLimit counts points before thinning, and
            // the result can be shorter than the limit.
            if (minSpacing > 0)
            {
                exportedPoints = PointSetProcessing.GridSimplifyingOfPointSet(exportedPoints, minSpacing);
            }
            return exportedPoints;
        }

        /// <summary>
        /// Gets the point that lies within the provided boundaries.
        /// </summary>
        /// <param name="tins">The boundaries.</param>
        /// <param name="pointLimit">The maximum number of points to be returned.
        /// This method will return maximum 10 million points if this parameter is not specified or specified with 0.</param>
        /// <param name="minSpacing">Polygon points will be returned as simplified<code>minSpacing == 0</code>
        /// Default value is <code>0</code>.</param>
        /// <returns>A List of 3D points within the given1 boundaries.</returns>
        public List<CMPoint3D> GetCloudPoints(List<CMTinDefinition> tins, long pointLimit, double minSpacing)
        {
            if (_pointCloudInstance == null || _pointCloudInstance.Properties3D == null)
            {
                return new List<CMPoint3D>();
            }

            uint maxLimit = 10000000;
            if (pointLimit > maxLimit && _pointCloudInstance.GetPointCount() > maxLimit)
            {
                throw new System.NotImplementedException("Not implemented");
            }

            // Each TIN face becomes its own half-space filter, and the union keeps a point that
            // lies in any face's region.
            FilterBooleanUnion unionFilter = new FilterBooleanUnion();
            //3D 3 points per plane
            foreach (var tinDefinition in tins)
            {
                int totNoOfPoints = tinDefinition.TinPoints.Count;
                // A TIN needs at least three points and at least one face. Any other TIN adds
                // nothing.
                if (totNoOfPoints > 2 && tinDefinition.TinSurface.Count > 0)
                {
                    bool oblique = false;
                    var param = tinDefinition.TinSurfaceParameters;
                    // Below keeps the points above the surface (normal up), as FilterByTin does.
                    if (param.VerticalExcludeSide == CMTinSurfaceParameters.CMVerticalExcludeSide.Below)
                    {
                        oblique = true;
                    }
                    else
                    {
                        oblique = false;
                    }

                    // Each valid face becomes a prism. The vertical side planes come from its XY
                    // triangle, and the plane through its three 3D points closes the prism on the
                    // side chosen by oblique.
                    foreach (var face in tinDefinition.TinSurface)
                    {
                        int index0 = face.PointIndex1;
                        int index1 = face.PointIndex2;
                        int index2 = face.PointIndex3;
                        // A face with any index outside the point list is skipped without error.
                        if (index0 >= 0 && index0 < totNoOfPoints && index1 >= 0 && index1 < totNoOfPoints &&
                            index2 >= 0 && index2 < totNoOfPoints)
                        {
                            CMPoint3D point0 = tinDefinition.TinPoints[index0];
                            CMPoint3D point1 = tinDefinition.TinPoints[index1];
                            CMPoint3D point2 = tinDefinition.TinPoints[index2];
                            var polygon = new List<CMPoint2D>(3)
                            {
                                new CMPoint2D {X = point0.X, Y = point0.Y},
                                new CMPoint2D {X = point1.X, Y = point1.Y},
                                new CMPoint2D {X = point2.X, Y = point2.Y}
                            };

                            // The vertices are put in clockwise order so that every face reaches
                            // CreatePlanesFrom2DConvexPolygon with the same winding, whatever the
                            // order of its indices.
                            if (!CloudModuleUtility.IsPolygonClockwise(polygon))
                            {
                                polygon.Reverse();
                            }

                            List<CMPlane> frustum = CloudModuleUtility.CreatePlanesFrom2DConvexPolygon(polygon);

                            // The face plane is built from the three 3D points, the oblique flag
                            // and the TIN's Offset, and is added as the last half-space of the
                            // face.
                            frustum.Add(CloudModuleUtility.ObliquePlane(point0, point1, point2, oblique, param.Offset));

                            FilterHalfspaces faceFilter = CloudModuleUtility.CreateFilterHalfSpaces(frustum);

                            unionFilter.Add(faceFilter);
                        }
                    }
                }
            }
            // The union of face prisms is intersected with the visualization filter when one is
            // active.
            FilterBooleanIntersection intersect = new FilterBooleanIntersection(unionFilter);
            if (_pointCloudInstance.VisualizationManager != null && _pointCloudInstance.VisualizationManager.HasFilter)
            {
                intersect.Add(_pointCloudInstance.VisualizationManager.Filter);
            }
            var queryConstraint = new PointCloudQueryConstraint
            {
                PointLimit = pointLimit
            };
            queryConstraint.AddFilter(intersect);

            List<FieldDescription> requiredFields = new List<FieldDescription>()
            {
                WellKnownFields.Location3DProperty
            };

            // As in the polygon overload, thinning follows the query, so pointLimit caps the
            // points before simplification.
            var exportedPoints = GetQueryPointRecords<CMPoint3D>(queryConstraint, requiredFields);
            if (minSpacing > 0)
            {
                exportedPoints = PointSetProcessing.GridSimplifyingOfPointSet(exportedPoints, minSpacing);
            }
            return exportedPoints;
        }

        /// <summary>
        /// Gets the point that lies within the given range.
        /// </summary>
        /// <param name="pointLimit">The maximum number of points to be returned.
        /// This method will return maximum 10 million points if this parameter is not specified or specified with 0.</param>
        /// <param name="minSpacing">Polygon points will be returned as simplified<code>minSpacing == 0</code>
        /// Default value is <code>0</code>.</param>
        /// <returns>A List of 3D points within the given1 boundaries.</returns>
        public List<CMPoint3D> GetCloudPoints(long pointLimit, double minSpacing)
        {
            if (_pointCloudInstance == null || _pointCloudInstance.Properties3D == null)
            {
                return new List<CMPoint3D>();
            }

            uint maxLimit = 10000000;
            if (pointLimit > maxLimit && _pointCloudInstance.GetPointCount() > maxLimit)
            {
                throw new System.NotImplementedException("Not implemented");
            }

            // No geometry filter is used. The query returns the whole cloud, or only the
            // visualization filter's points when one is active, up to pointLimit.
            var queryConstraint = new PointCloudQueryConstraint
            {
                PointLimit = pointLimit
            };
            if (_pointCloudInstance.VisualizationManager != null && _pointCloudInstance.VisualizationManager.HasFilter)
            {
                queryConstraint.AddFilter(_pointCloudInstance.VisualizationManager.Filter);
            }

            List<FieldDescription> requiredFields = new List<FieldDescription>()
            {
                WellKnownFields.Location3DProperty
            };

            var exportedPoints = GetQueryPointRecords<CMPoint3D>(queryConstraint, requiredFields);
            if (minSpacing > 0)
            {
                exportedPoints = PointSetProcessing.GridSimplifyingOfPointSet(exportedPoints, minSpacing);
            }
            return exportedPoints;
        }

        /// <summary>
        /// Cancel the export operation.
        /// </summary>
        public void AbortExport()
        {
            Slog.Info("Enter AbortExport");

            //cancel cancellationTokenSource if and only if it exists and if its usage is not cancelled .
            if (_exportCancellationTokenSource != null && _exportCancellationTokenSource.IsCancellationRequested == false)
            {
                // Row tasks check the token before each cell, and the scheduler's WaitAny throws
                // once it is cancelled. Export then returns -1, deletes the file and sets the done
                // event. If the last export had already ended, its event is still signaled and the
                // wait below returns at once.
                _exportCancellationTokenSource.Cancel();
                //wait until export task completes.
                if (_taskDoneEvent != null)
                {
                    // The wait has no timeout, so AbortExport must run on a thread other than the
                    // one inside Export; otherwise that thread would wait for itself.
                    _taskDoneEvent.WaitOne();
                }
            }

            Slog.Info("Exit AbortExport");
        }

        /// <summary>
        /// Splits the area into square cells and runs one task per row of cells, keeping at most
        /// Environment.ProcessorCount row tasks running and starting new rows as others finish. It
        /// returns the progress reached, or -1 when any row is cancelled or fails. A cell that
        /// still holds more than one million points is split by calling this method again from
        /// inside its task, which blocks that task until the sub-grid is done.
        /// </summary>
        private float DivideCellsSimplifyPointsAndExportInParallel(double gridHeight, double gridWidth,
            long pointsToProcess, CMPoint2D basePoint, Tuple<double, bool, double, CMReduceType> simplificationParams, OptionalField options,
            IRPropertyWriter pointCloudWriter, ICMProgressIndicator progress = null)
        {
            float previousProgress = 0.0f;
            bool taskFailed = false;
            float progressPerTask = 0;
            int noOfRows = 1;
            int noOfCols = 1;
            double cellSize = 0.0;

            //Split 2D grid into columns and rows
            FindGridDimensions(pointsToProcess, gridHeight, gridWidth, out noOfRows, out noOfCols, out cellSize);

            if (progress != null)
            {
                // Rows share 0.75 of the progress bar, which leaves 0.25 for CheckIfExportSuccess.
                // With 3 rows, each finished row adds 0.25. Recursive calls pass no indicator, so
                // sub-rows add nothing.
                progressPerTask = 0.75f / noOfRows;
            }

            int totalCoreCount = Environment.ProcessorCount;
            List<Task> tasks = new List<Task>(totalCoreCount);
            CancellationToken token = _exportCancellationTokenSource.Token;

            int rowNo = 0;
            // endOfBlock is one past the last row to start. The first batch is the smaller of the
            // processor count and the row count; for example, 8 processors and 20 rows start rows
            // 0 to 7.
            int endOfBlock = totalCoreCount;
            if (endOfBlock > noOfRows)
            {
                endOfBlock = noOfRows;
            }

            // These are the planes of the cell at the base point, the grid's minimum X and Y
            // corner; the variable names read index 0 as left, 1 as top, 2 as right and 3 as
            // bottom. Tasks shift copies of them, so the base values read below stay fixed.
            List<CMPlane> planes = CloudModuleUtility.CreatePlanesFromCellDimensions(new CMPointXYD { X = basePoint.X, Y = basePoint.Y }, cellSize, cellSize);
            double leftPlaneOffset = planes[0].Offset;
            double topPlaneOffset = planes[1].Offset;
            double rightPlaneOffset = planes[2].Offset;
            double bottomPlaneOffset = planes[3].Offset;

            while (rowNo < noOfRows)
            {
                for (int i = rowNo; i < endOfBlock; ++i)
                {
                    // The row number is passed as the state argument rather than a captured i. The
                    // for loop shares one i across iterations, so each task needs its own copy of
                    // the row.
                    var task = Task.Factory.StartNew(delegate (object args)
                    {
                        // The same token was passed to StartNew, so a task cancelled here ends as
                        // Canceled, which the handlers below count as a cancellation rather than
                        // an error.
                        if (token.IsCancellationRequested)
                        {
                            token.ThrowIfCancellationRequested();
                        }

                        int j = (int)args;
                        // The planes are deep-copied per task because their offsets change for
                        // every cell and many tasks run at once.
                        List<CMPlane> cellPlanes = planes.ConvertAll(plane => new CMPlane(plane));
                        // Row j moves the top offset up by j * cellSize and the bottom offset down
                        // by the same amount from the base values. Inside the loop below only the
                        // columns change.
                        cellPlanes[1].Offset = topPlaneOffset + j * cellSize;
                        cellPlanes[3].Offset = bottomPlaneOffset - j * cellSize;

                        for (int k = 0; k < noOfCols; ++k)
                        {
                            if (token.IsCancellationRequested)
                            {
                                token.ThrowIfCancellationRequested();
                            }

                            // Column k moves the left and right offsets by k * cellSize from the
                            // base values, which selects cell (j, k).
                            cellPlanes[0].Offset = leftPlaneOffset - k * cellSize;
                            cellPlanes[2].Offset = rightPlaneOffset + k * cellSize;

                            bool exportedPointsInSubCells = true;
                            // Cells are counted only when the area being split holds more than one
                            // million points. Each count runs a full query over the cell.
                            if (pointsToProcess > PointCloudConstants.OneMillion)
                            {
                                long pointsInSubCell = GetPointCountInFilterPlanes(cellPlanes);
                                // The cell query in GetSimplifiedPointsAndAttributes is capped by
                                // a PointLimit of one million, so a fuller cell is split again.
                                // The new grid has its corner at the cell's left and bottom planes
                                // and cellSize on both sides.
                                if (pointsInSubCell > PointCloudConstants.OneMillion)
                                {
                                    //Further divide the cell to limit the points of boundingbox to less than 1 million
                                    CMPoint2D newBasePoint = GetNewBasePoint(cellPlanes);
                                    // The recursive call passes no progress indicator, so only
                                    // top-level rows report progress. It also runs its own task
                                    // set inside this task. When that set is cancelled or fails,
                                    // this row fails too.
                                    if (-1 == DivideCellsSimplifyPointsAndExportInParallel(cellSize, cellSize, pointsInSubCell, newBasePoint, simplificationParams, options, pointCloudWriter))
                                    {
                                        // Throwing the token's exception first makes the row end
                                        // as Canceled when the export was aborted. Otherwise the
                                        // row ends as Faulted.
                                        token.ThrowIfCancellationRequested();
                                        throw new InvalidOperationException("The points of a subdivided cell could not be exported.");
                                    }
                                }
                                else
                                {
                                    exportedPointsInSubCells = false;
                                }
                            }
                            else
                            {
                                exportedPointsInSubCells = false;
                            }

                            // A cell is written directly when it was not split and the area holds
                            // any points. When pointsToProcess is zero, nothing is queried.
                            if (!exportedPointsInSubCells && pointsToProcess > 0)
                            {
                                object pointAttributes = null;
                                // pointAttributes comes back as a list lined up, index for index,
                                // with simplifiedPoints, or as a plain object when there are no
                                // optional fields.
                                var simplifiedPoints = GetSimplifiedPointsAndAttributes(cellPlanes, cellSize, simplificationParams, options, out pointAttributes);
                                WritePointsAndAttributes(simplifiedPoints, options, pointAttributes, pointCloudWriter);

                                if (simplifiedPoints.Count > 0)
                                {
                                    // Many row tasks add at once, hence Interlocked. The total
                                    // feeds the progress text.
                                    Interlocked.Add(ref exportedPointCount, simplifiedPoints.Count);
                                }
                            }
                        }
                    }, i, token);

                    tasks.Add(task);
                }

                // Every row below endOfBlock has now been started.
                rowNo = endOfBlock;
                try
                {
                    // Once the last row has been started, all remaining tasks are awaited and each
                    // adds one share of progress. A failed or cancelled task makes WaitAll throw,
                    // and the catch below returns -1.
                    if (rowNo == noOfRows)
                    {
                        Task.WaitAll(tasks.ToArray());
                        if (progress != null)
                        {
                            for (int i = 0; i < tasks.Count; ++i)
                            {
                                previousProgress += progressPerTask;
                                progress.Update(previousProgress, "Points exported : " + exportedPointCount);
                            }
                        }
                        break;
                    }
                }
                catch (AggregateException agException)
                {
                    // A TaskCanceledException marks a row stopped by the token. Any other
                    // exception is logged as fatal.
                    bool isTaskCancelledException = false;
                    foreach (var innerException in agException.InnerExceptions)
                    {
                        if (!(innerException is TaskCanceledException))
                        {
                            Slog.Fatal(innerException.ToString());
                        }
                        else
                        {
                            isTaskCancelledException = true;
                        }
                    }
                    if (isTaskCancelledException)
                    {
                        Slog.Info("Export operation was cancelled");
                    }
                    // -1 tells Export not to finish the writer and to delete the file.
                    return -1;
                }

                try
                {
                    // Blocks until at least one running row ends, or throws as soon as the token
                    // is cancelled.
                    Task.WaitAny(tasks.ToArray(), token);
                }
                catch (OperationCanceledException)
                {
                    // After cancellation the running rows are still awaited, so no task is left
                    // writing when -1 is returned and Export disposes the writer.
                    try
                    {
                        Task.WaitAll(tasks.ToArray());
                    }
                    catch (AggregateException agException)
                    {
                        bool isTaskCancelledException = false;
                        foreach (var innerException in agException.InnerExceptions)
                        {
                            if (!(innerException is TaskCanceledException))
                            {
                                Slog.Fatal(innerException.ToString());
                            }
                            else
                            {
                                isTaskCancelledException = true;
                            }
                        }
                        if (isTaskCancelledException)
                        {
                            Slog.Info("Export operation was cancelled");
                        }
                    }

                    return -1;
                }
                // Finished rows leave the list and each adds one share of progress. The i-- keeps
                // the index on the element that moved into the removed slot.
                for (int i = 0; i < tasks.Count; ++i)
                {
                    if (tasks[i].IsCompleted)
                    {
                        // A failed row is logged here and fails the export once the rows are done.
                        if (tasks[i].IsFaulted)
                        {
                            Slog.Fatal(tasks[i].Exception.InnerException.ToString());
                            taskFailed = true;
                        }
                        tasks.RemoveAt(i--);

                        if (progress != null)
                        {
                            previousProgress += progressPerTask;
                            progress.Update(previousProgress, "Points exported : " + exportedPointCount);
                        }
                    }
                }

                // New rows fill the slots just freed. With 8 processors, endOfBlock 8 and 6 tasks
                // still running, endOfBlock becomes 10, so rows 8 and 9 start next.
                endOfBlock += totalCoreCount - (tasks.Count);
                if (endOfBlock > noOfRows)
                {
                    endOfBlock = noOfRows;
                }
            }
            // A faulted row seen in the loop fails the whole run even when the final WaitAll
            // succeeds.
            return taskFailed ? -1 : previousProgress;
        }

        /// <summary>
        /// Picks square cells so that the grid has about one cell per
        /// PointCloudConstants.TwoHundredThousand points. The longer side gets
        /// ceil(sqrt(subdivisions * longer / shorter)) cells, the cell size follows from that, and
        /// the shorter side gets enough cells of that size to cover it. The cell count can
        /// therefore exceed the subdivision count, and the grid can reach past the box on the
        /// shorter side.
        /// </summary>
        private void FindGridDimensions(long pointsToProcess, double gridHeight, double gridWidth, out int noOfRows, out int noOfCols, out double cellSize)
        {
            // For example, 1,000,000 points give 5 subdivisions. With width 100 and height 50
            // there are ceil(sqrt(10)) = 4 columns, a cellSize of 25 and ceil(50 / 25) = 2 rows,
            // so 8 cells.
            int noOfSubdivisions = Convert.ToInt32(Math.Ceiling(Convert.ToDouble(pointsToProcess) / PointCloudConstants.TwoHundredThousand));
            // object.Equals boxes both doubles and compares them exactly, so only identical sides
            // take this branch. The ratio there is 1, giving ceil(sqrt(subdivisions)) rows and
            // columns.
            if (object.Equals(gridHeight, gridWidth))
            {
                noOfCols = Convert.ToInt32(Math.Ceiling(Math.Sqrt(noOfSubdivisions * gridWidth / gridHeight)));
                cellSize = gridWidth / noOfCols;
                noOfRows = noOfCols;
            }
            else if (gridWidth > gridHeight)
            {
                // With zero points there are 0 subdivisions. That gives 0 columns, an infinite
                // cellSize from the division by zero and 0 rows, so the caller starts no task.
                noOfCols = Convert.ToInt32(Math.Ceiling(Math.Sqrt(noOfSubdivisions * gridWidth / gridHeight)));
                cellSize = gridWidth / noOfCols;
                noOfRows = Convert.ToInt32(Math.Ceiling(gridHeight / cellSize));
            }
            else
            {
                noOfRows = Convert.ToInt32(Math.Ceiling(Math.Sqrt(noOfSubdivisions * gridHeight / gridWidth)));
                cellSize = gridHeight / noOfRows;
                noOfCols = Convert.ToInt32(Math.Ceiling(gridWidth / cellSize));
            }
        }

        /// <summary>
        /// Returns the XY point where the lines of cellPlanes[0] and cellPlanes[3] meet, solving
        /// Normal.X * x + Normal.Y * y + Offset = 0 for both planes by Cramer's rule. For example,
        /// Normal (1, 0) with Offset -5 and Normal (0, 1) with Offset -3 give (5, 3). The two
        /// normals must not be parallel, or the denominator is zero.
        /// </summary>
        private CMPoint2D GetNewBasePoint(List<CMPlane> cellPlanes)
        {
            double newDenominator = cellPlanes[3].Normal.X * cellPlanes[0].Normal.Y -
                cellPlanes[0].Normal.X * cellPlanes[3].Normal.Y;
            CMPoint2D newBasePoint = new CMPoint2D();
            newBasePoint.X = (cellPlanes[3].Normal.Y * cellPlanes[0].Offset -
                cellPlanes[0].Normal.Y * cellPlanes[3].Offset) / newDenominator;
            newBasePoint.Y = (cellPlanes[0].Normal.X * cellPlanes[3].Offset -
                cellPlanes[3].Normal.X * cellPlanes[0].Offset) / newDenominator;
            return newBasePoint;
        }

        /// <summary>
        /// Counts the points inside the given half-spaces, and inside the visualization filter when
        /// one is active, by running a query and iterating all its records. With no planes it
        /// counts the whole filtered cloud. Each call builds its own query, so row tasks can call
        /// it at the same time, and each count costs a full pass over the matching points.
        /// </summary>
        internal long GetPointCountInFilterPlanes(List<CMPlane> planes = null)
        {
            long totalPoints;
            PointCloudQueryConstraint queryConstraint = new PointCloudQueryConstraint();
            if (planes != null)
            {
                queryConstraint.AddFilter(CloudModuleUtility.CreateFilterHalfSpaces(planes));
            }

            queryConstraint.IsCacheLimited = false;
            if (_pointCloudInstance.VisualizationManager != null && _pointCloudInstance.VisualizationManager.HasFilter)
            {
                queryConstraint.AddFilter(_pointCloudInstance.VisualizationManager.Filter);
            }

            // The query and the data source are both disposed once the count is taken.
            using (var query = PointCloudUtility.CreateQuery(_pointCloudInstance.Properties3D, queryConstraint))
            {
                using (ValueTypePropertyDataSource<CMPoint3D> dataSource = new BasicValueTypePropertyDataSource<CMPoint3D>(query, PointCloudConstants.DataSourceCacheSize))
                {
                    totalPoints = dataSource.LongCount();
                }
            }
            return totalPoints;
        }

        /// <summary>
        /// Queries one cell, at most PointCloudConstants.OneMillion points, as the record type that
        /// matches options. It simplifies the locations and then rebuilds the attribute list in the
        /// order of the kept points. The returned list and pointAttributes have the same length and
        /// order, which WritePointsAndAttributes relies on when it indexes both by the same
        /// position.
        /// </summary>
        private List<CMPoint3D> GetSimplifiedPointsAndAttributes(List<CMPlane> planes, double cellSize, Tuple<double, bool, double, CMReduceType> simplificationParams, OptionalField options,
            out object pointAttributes)
        {
            // This value stays a plain object for OptionalField.None or when no cloud is open, and
            // WritePointsAndAttributes then adds no attribute buffer.
            pointAttributes = new object();
            List<CMPoint3D> simplifiedPoints = new List<CMPoint3D>(0);
            if (_pointCloudInstance != null && _pointCloudInstance.Properties3D != null)
            {
                FilterBooleanIntersection intersect = new FilterBooleanIntersection();
                intersect.Add(CloudModuleUtility.CreateFilterHalfSpaces(planes));
                if (_pointCloudInstance.VisualizationManager != null && _pointCloudInstance.VisualizationManager.HasFilter)
                {
                    intersect.Add(_pointCloudInstance.VisualizationManager.Filter);
                }
                var queryConstraint = new PointCloudQueryConstraint
                {
                    IsCacheLimited = false,
                    PointLimit = PointCloudConstants.OneMillion
                };
                queryConstraint.AddFilter(intersect);

                switch (options)
                {
                    case OptionalField.Intensity:
                        {
                            // Every kept location must appear among the queried points, because
                            // First() throws on an empty group.
                            List<CMPointIntensity> queriedPoints = GetQueryPointRecords<CMPointIntensity>(queryConstraint, this._fields);
                            simplifiedPoints = queriedPoints.Select(point => point.Location).ToList();
                            simplifiedPoints = GetSimplifiedPoints(simplifiedPoints, cellSize, simplificationParams);

                            // The attributes are matched back to the kept points by exact Location
                            // equality, each kept point to the first queried point at its location,
                            // so points sharing a location give one attribute.
                            pointAttributes = simplifiedPoints.GroupJoin(queriedPoints,
                                simplifiedPoint => simplifiedPoint,
                                queriedPoint => queriedPoint.Location,
                                (simplifiedPoint, queriedPointsAtLocation) => queriedPointsAtLocation.First().Intensity).ToList();
                        }
                        break;
                    case OptionalField.Color:
                        {
                            List<CMPointData> queriedPoints = GetQueryPointRecords<CMPointData>(queryConstraint, this._fields);
                            simplifiedPoints = queriedPoints.Select(point => point.Location).ToList();
                            simplifiedPoints = GetSimplifiedPoints(simplifiedPoints, cellSize, simplificationParams);

                            pointAttributes = simplifiedPoints.GroupJoin(queriedPoints,
                                simplifiedPoint => simplifiedPoint,
                                queriedPoint => queriedPoint.Location,
                                (simplifiedPoint, queriedPointsAtLocation) => queriedPointsAtLocation.First().Rgb).ToList();
                        }
                        break;
                    case OptionalField.ColorIntensity:
                        {
                            List<CMPoint> queriedPoints = GetQueryPointRecords<CMPoint>(queryConstraint, this._fields);
                            simplifiedPoints = queriedPoints.Select(point => point.Location).ToList();
                            simplifiedPoints = GetSimplifiedPoints(simplifiedPoints, cellSize, simplificationParams);

                            pointAttributes = simplifiedPoints.GroupJoin(queriedPoints,
                                simplifiedPoint => simplifiedPoint,
                                queriedPoint => queriedPoint.Location,
                                (simplifiedPoint, queriedPointsAtLocation) => queriedPointsAtLocation.First().IntensityRgb).ToList();
                        }
                        break;
                    case OptionalField.Classification:
                        {
                            List<CMLASPoint> queriedPoints = GetQueryPointRecords<CMLASPoint>(queryConstraint, this._fields);
                            simplifiedPoints = queriedPoints.Select(point => point.Location).ToList();
                            simplifiedPoints = GetSimplifiedPoints(simplifiedPoints, cellSize, simplificationParams);

                            pointAttributes = simplifiedPoints.GroupJoin(queriedPoints,
                                simplifiedPoint => simplifiedPoint,
                                queriedPoint => queriedPoint.Location,
                                (simplifiedPoint, queriedPointsAtLocation) => queriedPointsAtLocation.First().IClassification).ToList();
                        }
                        break;
                    case OptionalField.ClassificationColor:
                        {
                            List<CMLASPointData> queriedPoints = GetQueryPointRecords<CMLASPointData>(queryConstraint, this._fields);
                            simplifiedPoints = queriedPoints.Select(point => point.Location).ToList();
                            simplifiedPoints = GetSimplifiedPoints(simplifiedPoints, cellSize, simplificationParams);

                            pointAttributes = simplifiedPoints.GroupJoin(queriedPoints,
                                simplifiedPoint => simplifiedPoint,
                                queriedPoint => queriedPoint.Location,
                                (simplifiedPoint, queriedPointsAtLocation) => queriedPointsAtLocation.First().ICRgb).ToList();
                        }
                        break;
                    case OptionalField.None:
                        {
                            // With no attributes, the query reads plain locations, which are
                            // simplified and returned.
                            simplifiedPoints = GetQueryPointRecords<CMPoint3D>(queryConstraint, this._fields);
                            simplifiedPoints = GetSimplifiedPoints(simplifiedPoints, cellSize, simplificationParams);
                        }
                        break;
                }
            }
            return simplifiedPoints;
        }

        /// <summary>
        /// Runs one query for the fields in requiredFields and copies every returned record into a
        /// list of TOutput. TOutput is a struct, so the list holds copies that outlive the query
        /// and data source disposed here.
        /// </summary>
        private List<TOutput> GetQueryPointRecords<TOutput>(PointCloudQueryConstraint queryConstraint, IList<FieldDescription> requiredFields) where TOutput : struct
        {
            List<TOutput> queriedPoints = new List<TOutput>(0);
            using (var query = PointCloudUtility.CreateQuery(_pointCloudInstance.Properties3D, queryConstraint, queryConstraint, requiredFields))
            {
                using (ValueTypePropertyDataSource<TOutput> dataSource = new BasicValueTypePropertyDataSource<TOutput>(query, PointCloudConstants.DataSourceCacheSize))
                {
                    queriedPoints = dataSource.ToList();
                }
            }
            return queriedPoints;
        }

        /// <summary>
        /// Lists of zero or one point are returned unchanged. Otherwise the points are thinned to
        /// the spacing in Item1, and, if Item2 is set, points within Item3 of each other in X and Y
        /// are reduced to one according to Item4.
        /// </summary>
        private List<CMPoint3D> GetSimplifiedPoints(List<CMPoint3D> points, double cellSize, Tuple<double, bool, double, CMReduceType> simplificationParams)
        {
            if (points.Count > 1)
            {
                points = PointSetProcessing.GridSimplifyingOfPointSet(points, simplificationParams.Item1);
                if (simplificationParams.Item2)
                {
                    points = RemoveDuplicatePointsWithSameXandY(points, simplificationParams.Item3,
                        simplificationParams.Item4);
                }
            }
            return points;
        }

        /// <summary>
        /// Streams the points in chunks of at most 3541, building one byte buffer per field for
        /// each chunk. Location takes three doubles (24 bytes), intensity a short (2 bytes),
        /// classification a uint (4 bytes) and color three bytes in red, green, blue order. Buffers
        /// are added as location, intensity, classification, color, and each attribute is read at
        /// the same index as its point.
        /// </summary>
        private void WritePointsAndAttributes(List<CMPoint3D> simplifiedPoints, OptionalField options, object pointAttributes, IRPropertyWriter pointCloudWriter)
        {
            //write to output file
            if (simplifiedPoints != null)
            {
                int noOfPoints = simplifiedPoints.Count;
                int start = 0;
                while (noOfPoints > 0)
                {
                    // For example, 8000 points go out as chunks of 3541, 3541 and 918.
                    int pointsToWrite = 3541;
                    if (pointsToWrite > noOfPoints)
                    {
                        pointsToWrite = noOfPoints;
                    }

                    int end = start + pointsToWrite;

                    //first attribute is always mandatory field: X, Y & Z
                    IList<FieldBuffer> fieldValues = new List<FieldBuffer>();
                    // X, Y and Z are packed back to back with BitConverter, in the machine's byte
                    // order.
                    byte[] locationValues = new byte[pointsToWrite * 24];
                    int j = start;
                    int k = 0;
                    //store the filtered points in a byte[]
                    for(; j<end; ++j )
                    {
                        var simplifiedPoint = simplifiedPoints[j];
                        BitConverter.GetBytes(simplifiedPoint.X).CopyTo(locationValues, k);
                        k += sizeof(double);
                        BitConverter.GetBytes(simplifiedPoint.Y).CopyTo(locationValues, k);
                        k += sizeof(double);
                        BitConverter.GetBytes(simplifiedPoint.Z).CopyTo(locationValues, k);
                        k += sizeof(double);
                    }
                    fieldValues.Add(new FieldBuffer(locationValues, 0));

                    switch (options)
                    {
                        case OptionalField.Intensity:
                            {
                                // If pointAttributes is not a List<short>, the as cast gives null
                                // and the chunk goes out with location only. The other cases
                                // handle their list types the same way.
                                List<short> intensities = pointAttributes as List<short>;
                                if (null != intensities)
                                {
                                    byte[] intensityValues = new byte[pointsToWrite * 2];
                                    int t = start;
                                    int u = 0;
                                    //store the filtered points in a byte[]
                                    for (; t < end; ++t)
                                    {
                                        BitConverter.GetBytes(intensities[t]).CopyTo(intensityValues, u);
                                        u += sizeof(short);
                                    }
                                    fieldValues.Add(new FieldBuffer(intensityValues, 0));
                                }
                            }
                            break;

                        case OptionalField.Color:
                            {
                                List<CMRgb> colors = pointAttributes as List<CMRgb>;
                                if (null != colors)
                                {
                                    byte[] colorValues = new byte[pointsToWrite * 3];
                                    int t = start;
                                    //store the filtered points in a byte[]
                                    for (int v = 0; t < end; ++t)
                                    {
                                        var color = colors[t];
                                        colorValues[v++] = color.Red;
                                        colorValues[v++] = color.Green;
                                        colorValues[v++] = color.Blue;
                                    }
                                    fieldValues.Add(new FieldBuffer(colorValues, 0));
                                }
                            }
                            break;

                        case OptionalField.ColorIntensity:
                            {
                                List<CMIntensityRgb> intensityColors = pointAttributes as List<CMIntensityRgb>;
                                if (null != intensityColors)
                                {
                                    byte[] intensityValues = new byte[pointsToWrite * 2];
                                    byte[] colorValues = new byte[pointsToWrite * 3];
                                    int t = start;
                                    int u= 0, v = 0;
                                    //store the attributes inside byte[]s
                                    for (; t < end; ++t)
                                    {
                                        CMIntensityRgb intensityColor = intensityColors[t];
                                        BitConverter.GetBytes(intensityColor.Intensity).CopyTo(intensityValues, u);
                                        u += sizeof(short);
                                        var color = intensityColor.Rgb;
                                        colorValues[v++] = color.Red;
                                        colorValues[v++] = color.Green;
                                        colorValues[v++] = color.Blue;
                                    }
                                    fieldValues.Add(new FieldBuffer(intensityValues, 0));
                                    fieldValues.Add(new FieldBuffer(colorValues, 0));
                                }
                            }
                            break;
                        case OptionalField.Classification:
                            {
                                List<CMIClassification> iclassifications = pointAttributes as List<CMIClassification>;
                                if (null != iclassifications)
                                {
                                    byte[] intensityValues = new byte[pointsToWrite * 2];
                                    byte[] classificationValues = new byte[pointsToWrite * 4];
                                    int t = start;
                                    int u = 0, v = 0;
                                    //store the attributes inside byte[]s
                                    for (; t < end; ++t)
                                    {
                                        CMIClassification iclassification = iclassifications[t];
                                        BitConverter.GetBytes(iclassification.Intensity).CopyTo(intensityValues, u);
                                        u += sizeof(short);
                                        BitConverter.GetBytes(iclassification.Classification).CopyTo(classificationValues, v);
                                        v += sizeof(uint);
                                    }
                                    fieldValues.Add(new FieldBuffer(intensityValues, 0));
                                    fieldValues.Add(new FieldBuffer(classificationValues, 0));
                                }
                            }
                            break;
                        case OptionalField.ClassificationColor:
                            {
                                List<CMICRgb> classificationColors = pointAttributes as List<CMICRgb>;
                                if (null != classificationColors)
                                {
                                    byte[] intensityValues = new byte[pointsToWrite * 2];
                                    byte[] classificationValues = new byte[pointsToWrite * 4];
                                    byte[] colorValues = new byte[pointsToWrite * 3];
                                    int t = start;
                                    int u = 0, v = 0, w = 0;
                                    //store the attributes inside byte[]s
                                    for (; t < end; ++t)
                                    {
                                        CMICRgb classificationColor = classificationColors[t];
                                        BitConverter.GetBytes(classificationColor.Intensity).CopyTo(intensityValues, u);
                                        u += sizeof(short);
                                        BitConverter.GetBytes(classificationColor.Classification).CopyTo(classificationValues, v);
                                        v += sizeof(uint);
                                        var color = classificationColor.Rgb;
                                        colorValues[w++] = color.Red;
                                        colorValues[w++] = color.Green;
                                        colorValues[w++] = color.Blue;
                                    }
                                    fieldValues.Add(new FieldBuffer(intensityValues, 0));
                                    fieldValues.Add(new FieldBuffer(classificationValues, 0));
                                    fieldValues.Add(new FieldBuffer(colorValues, 0));
                                }
                            }
                            break;
                        case OptionalField.None:
                            break;
                    }

                    // The lock covers only the stream call, so tasks build their buffers in
                    // parallel and each chunk reaches the writer whole, while chunks from
                    // different cells interleave in the file.
                    lock (_lockThis)
                    {
                        pointCloudWriter.StreamFields(fieldValues, pointsToWrite);
                    }


                    noOfPoints = noOfPoints - pointsToWrite;
                    start = start + pointsToWrite;
                }
            }
        }

        /// <summary>
        /// Sorts the list in place, which reorders the caller's list. It then copies every point
        /// except those marked by the finder that reduceType selects.
        /// </summary>
        private static List<CMPoint3D> RemoveDuplicatePointsWithSameXandY(List<CMPoint3D> points, double tolerance, CMReduceType reduceType)
        {
            SortedSet<int> indexesOfPointsToBeRemoved = null;
            // Sorting is required before the duplicate search. The search stops scanning once the
            // X difference reaches the tolerance, which works because the CMPoint3D comparison
            // sorts by descending X, so each earlier X minus a later X is never negative.
            points.Sort();
            if (CMReduceType.KeepLowest == reduceType)
            {
                indexesOfPointsToBeRemoved = FindIndexesOfDuplicatePointsKeepingLowest(points, tolerance);
            }
            else
            {
                indexesOfPointsToBeRemoved = FindIndexesOfDuplicatePointsKeepingHighest(points, tolerance);
            }
            
            // The SortedSet yields the indexes in ascending order, which the merge walk below
            // needs: i copies points until it reaches the next marked index, then steps over it.
            // For example, 6 points with {1, 4} marked keep 0, 2, 3 and 5.
            List<int> indexes = indexesOfPointsToBeRemoved.ToList();
            int indexesCount = indexes.Count;
            int pointsCount = points.Count;

            List<CMPoint3D> dataFiltered = new List<CMPoint3D>(pointsCount - indexesCount);
            int i = 0, j = 0;
            for (; j < indexesCount; ++j)
            {
                while (i != indexes[j])
                {
                    dataFiltered.Add(points[i++]);
                }
                i++;
            }

            while (i < pointsCount)
            {
                dataFiltered.Add(points[i++]);
            }

            return dataFiltered;
        }

        /// <summary>
        /// For each point not yet marked, scans later points while their X is within tolerance and
        /// compares those within tolerance in Y. If the current point is lower, it is marked and
        /// its scan stops. Otherwise the other point is marked, so a tie keeps the earlier point.
        /// For example, with tolerance 0.05, A (10.00, 5.00, z 1) before B (9.98, 5.01, z 3) marks
        /// A and keeps B.
        /// </summary>
        private static SortedSet<int> FindIndexesOfDuplicatePointsKeepingHighest(List<CMPoint3D> points,
            double tolerance)
        {
            SortedSet<int> indexesOfDuplicates = new SortedSet<int>();
            var totalPoints = points.Count;
            // The last point has no later partner, so the loop stops one short of it.
            for (int i = 0; i < totalPoints - 1; ++i)
            {
                if (!(indexesOfDuplicates.Contains(i)))
                {
                    var pt1 = points[i];
                    for (int j = i + 1; j < totalPoints; ++j)
                    {
                        var pt2 = points[j];
                        if ((pt1.X - pt2.X) >= tolerance)
                        {
                            break;
                        }
                        // Later points that are already marked are ignored, so a removed point
                        // cannot remove another.
                        if ((Math.Abs(pt1.Y - pt2.Y) < tolerance) && !(indexesOfDuplicates.Contains(j)))
                        {
                            if (pt1.Z < pt2.Z)
                            {
                                indexesOfDuplicates.Add(i);
                                break;
                            }
                            else
                            {
                                indexesOfDuplicates.Add(j);
                            }
                        }
                    }
                }
            }
            return indexesOfDuplicates;
        }

        /// <summary>
        /// Mirror of the highest finder: the current point is marked when it is higher, so the
        /// lowest Z within tolerance survives. With the same A and B, B is marked and A kept. Equal
        /// heights again keep the earlier point.
        /// </summary>
        private static SortedSet<int> FindIndexesOfDuplicatePointsKeepingLowest(List<CMPoint3D> points,
            double tolerance)
        {
            SortedSet<int> indexesOfDuplicates = new SortedSet<int>();
            var totalPoints = points.Count;
            for (int i = 0; i < totalPoints - 1; ++i)
            {
                if (!(indexesOfDuplicates.Contains(i)))
                {
                    var pt1 = points[i];
                    for (int j = i + 1; j < totalPoints; ++j)
                    {
                        var pt2 = points[j];
                        if ((pt1.X - pt2.X) >= tolerance)
                        {
                            break;
                        }
                        if ((Math.Abs(pt1.Y - pt2.Y) < tolerance) && !(indexesOfDuplicates.Contains(j)))
                        {
                            if (pt1.Z > pt2.Z)
                            {
                                indexesOfDuplicates.Add(i);
                                break;
                            }
                            else
                            {
                                indexesOfDuplicates.Add(j);
                            }
                        }
                    }
                }
            }
            return indexesOfDuplicates;
        }

        /// <summary>
        /// Finishes the writer with End and waits for the returned monitor to complete. Success is
        /// judged only by the file existing afterwards.
        /// </summary>
        private static bool CheckIfExportSuccess(IRPropertyWriter pointCloudWriter, string destinationFilePath, float previousProgress, ICMProgressIndicator progress)
        {
            bool result = false;
            // A null monitor skips both waits.
            using (var monitor = pointCloudWriter.End())
            {
                if (progress != null)
                {
                    // With an indicator, the monitor is polled in a loop, and progress moves only
                    // when the fraction has grown by more than 0.1 since the last update.
                    // Finishing maps onto the last quarter: after rows reached 0.75, a fraction of
                    // 0.5 shows 0.875.
                    float previousUpdate = 0;

                    while (monitor != null && !monitor.IsCompleted)
                    {
                        float progressValue = monitor.GetFractionDone();

                        if (progressValue - previousUpdate > 0.1)
                        {
                            progress.Update(previousProgress + 0.25f * progressValue);
                            previousUpdate = progressValue;

                            // At exactly 1.0 the loop waits on the handle instead of polling
                            // again.
                            if (object.Equals(1.0f, progressValue))
                            {
                                monitor.AsyncWaitHandle.WaitOne();
                            }
                        }
                    }

                    // Progress is set to 1 once the monitor completes, or at once when End
                    // returned no monitor.
                    progress.Update(1);
                }
                else
                {
                    // Without an indicator, this only waits on the handle until the monitor
                    // completes.
                    while (monitor != null && !monitor.IsCompleted)
                    {
                        monitor.AsyncWaitHandle.WaitOne();
                    }
                }
            }

            //Check if export has been successful. 
            if (File.Exists(destinationFilePath))
            {
                // The existence of the file is the only success test; its contents are not
                // checked.
                result = true;
            }
            return result;
        }
        #endregion
    }
}
