/*
 * Exposes the point cloud library through static methods. A single PointCloud in objPC handles
 * opening, metadata, saving and exit. Rendering, filtering, simplification, category and
 * cross-section calls go to the library's singleton Instance objects, and station calls go to
 * whichever scan job the last Import stored. A wrapper must be constructed before any objPC call,
 * and again after Exit, because Exit leaves objPC null. Station methods need an Import first, and
 * Exit does not clear the scan job.
 */
using Taldavex.CloudModule.DataHolders;
using Taldavex.CloudModule.PointCloud;
using Taldavex.CloudModule.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Taldavex.CloudModule.MultiStation;
using Taldavex.CloudModule.Interfaces;
using Taldavex.CloudModule.XSectionGenAlgorithms;

namespace PICloudModule
{
    /// <summary>
    /// Static facade over the point cloud library. All state lives in static fields, so every
    /// instance and caller shares one cloud and one scan job.
    /// </summary>
    class CloudModuleWrapper
    {
        /// <summary>
        /// Set by the constructor when null and cleared by Exit; every method that calls through it
        /// fails with a NullReferenceException while it is null.
        /// </summary>
        public static PointCloud objPC;
        /// <summary>
        /// Null until the first Import; each Import overload replaces it only after the new job's
        /// own Import returns, and Exit leaves it untouched.
        /// </summary>
        public static ScanJob objScanJob;

        public CloudModuleWrapper()
        {
            try
            {
                // Constructing more wrappers keeps the existing cloud instead of replacing it, so
                // there is only ever one cloud; after Exit the next wrapper starts a new one.
                if (null == objPC)
                {
                    objPC = new PointCloud();
                }
            }
            catch (Exception)
            {
                // A bare throw keeps the original stack trace, so a failure in the PointCloud
                // constructor reaches the caller unchanged and objPC stays null.
                throw;
            }
        }

        // this function will check is PCE environment exist or not
        public static bool ValidatePCEInstallation()
        {
            // Static utility call that needs no cloud, so it can run before any wrapper is
            // constructed.
            return CloudModuleUtility.ValidatePCEInstallation();
        }

        public static bool Open(List<string> files, bool enableFilterByFile)
        {
            // Needs objPC from a constructed wrapper; the file list and flag go to the library
            // unchanged and its success flag is returned.
            return objPC.Open(files, enableFilterByFile);
        }
        
        public static CMBoundingBox GetBoundingBox(bool isFilteredBoundingBoxRequested)
        {
            return objPC.GetBoundingBox(isFilteredBoundingBoxRequested);
        }

        public static List<KeyValuePair<string, string>> GetIntrinsicMetadata()
        {
            return objPC.GetIntrinsicMetadata();
        }

        public static List<KeyValuePair<string, string>> GetProperties()
        {
            return objPC.GetProperties();
        }

        public static List<CMPointColorMode> GetAvailableColorModes()
        {
            return objPC.GetAvailableColorModes();
        }

        public static List<string> GetVersion(bool include_dependency)
        {
            // Static utility call independent of objPC; it forwards to the library's GetVersions.
            return CloudModuleUtility.GetVersions(include_dependency);
        }

        public static int GetIndexOfUserDefinedField()
        {
            return objPC.GetIndexOfUserDefinedField();
        }

        public static int GetPointCount()
        {
            // The library's count is narrowed to int with an explicit cast.
            return (int)objPC.GetPointCount();
        }

        public static void Exit()
        {
            // The cloud's own Exit runs before the field is cleared, so if it throws, objPC keeps
            // the old cloud; after a clean exit the next wrapper constructed creates a new
            // PointCloud.
            objPC.Exit();
            objPC = null;
        }

        public static bool SaveAs(string location, bool saveCompleteFile, bool includeCloudInfo,
            ICMProgressIndicator progress)
        {
            // Goes through objPC and reports progress through the given indicator, which can be a
            // ProgressBarPI wrapping a native indicator.
            return objPC.SaveAs(location, saveCompleteFile, includeCloudInfo, progress);   
        }

        public static void Import(string sdbFilepath, Dictionary<string, StationInfo> stations,
            Dictionary<int, List<string>> scans)
        {
            // This overload builds a GeoPadScanJob from a database file plus station and scan
            // maps; the string-only overload below builds a MultiStationScanJob instead.
            GeoPadScanJob job = new GeoPadScanJob();
            job.Import(sdbFilepath, stations, scans);
            // Assigned only after Import returns, so if Import throws, the previous job stays in
            // place.
            objScanJob = job;
        }

        public static void Import(string heXmlFilename)
        {
            MultiStationScanJob job = new MultiStationScanJob();
            job.Import(heXmlFilename);
            objScanJob = job;
        }

        public static void SetColorSchemeForASPRSClassification(List<CMRgb> classificationColors)
        {
            // Colour schemes and the colour mode are set on the renderer singleton rather than on
            // objPC.
            PointCloudRenderer.Instance.SetColorSchemeForASPRSClassification(classificationColors);
        }

        public static void SetColorSchemeForHeights(List<CMRgbHeight> heightColors, bool useHeight, bool useGradient)
        {
            PointCloudRenderer.Instance.SetColorSchemeForHeights(heightColors, useHeight, useGradient);
        }

        public static CMIntensityBounds GetIntensityBounds()
        {
            return objPC.GetIntensityBounds();
        }

        public static List<string> GetGpcReferencesFilepaths(string pcgFilePath)
        {
            return CloudModuleUtility.GetGpcReferencesFilepaths(pcgFilePath);
        }

        public static void SetColorMapping(CMPointColorMode mode)
        {
            PointCloudRenderer.Instance.SetColorMapping(mode);
        }

        /// <summary>
        /// Sets Camera Parameter.
        /// </summary>
        /// <param name="campara">Camera Parameter Container.</param>
        /// <param name="horizRes">View Port Horizontal Resolution.</param>
        /// <param name="vertRes">View Port Vertical Resolution.</param>
        public static void SetCamera(CameraParameters campara, int horizRes, int vertRes, ICMProgressIndicator progress)
        {
            // Work started here can be stopped by AbortSetCamera below, which calls the same
            // renderer instance.
            PointCloudRenderer.Instance.SetCamera(campara, horizRes, vertRes, progress);
        }

        public static void AbortSetCamera()
        {
            PointCloudRenderer.Instance.AbortSetCamera();
        }

        public static void SetVisualizationConstraints(CMVisualizationConstraints visualizationConstraints)
        {
            // Constraints are held by the static RenderingConstraints class, which the restore and
            // getter methods below also use.
            RenderingConstraints.SetVisualizationConstraints(visualizationConstraints);
        }

        public static void RestoreDefaultVisualizationConstraints()
        {
            RenderingConstraints.RestoreDefaults();
        }

        public static CMVisualizationConstraints GetVisualizationConstraints()
        {
            return RenderingConstraints.VisualizationConstraints;
        }

        public static Dictionary<string, CMRgb> GetColorSchemeForSourceMode()
        {
            return PointCloudRenderer.Instance.GetColorSchemeForSourceMode();
        }

        public static CMRgb GetDefaultColorForColorMode()
        {
            return PointCloudRenderer.Instance.DefaultColorForColorMode;
        }

        public static void SetDefaultColorForColorMode(CMRgb color)
        {
            // Writes the renderer property that GetDefaultColorForColorMode reads back.
            PointCloudRenderer.Instance.DefaultColorForColorMode = color;
        }

        public static CMRgb GetRgbFromIntensity(short intensity)
        {
            return PointCloudRenderer.Instance.GetRgbFromIntensity(intensity);
        }

        public static void FilterBy2DPoints(ref List<List<CMPoint2D>> boundaries, CMHorizontalExcludeSide horizontalExcludeType)
        {
            // Filters are set on the PointCloudFilter singleton, which ClearFilters resets; each
            // filter input is passed on as it is.
            PointCloudFilter.Instance.FilterBy2DPoints(boundaries, horizontalExcludeType);
        }

        public static void FilterBy2DHPoints(ref List<CMLine2DH> filter2DHs, CMHorizontalExcludeSide horizontalExcludeType)
        {
            PointCloudFilter.Instance.FilterBy2DHPoints(filter2DHs, horizontalExcludeType);
        }

        public static void FilterByTin(ref List<CMTinDefinition> tins, bool hidePointsOutside)
        {

            PointCloudFilter.Instance.FilterByTin(tins, hidePointsOutside);
        }

        public static void FilterByIntensityValue(short intensity, bool hidePtsWithThisIntensity)
        {
            PointCloudFilter.Instance.FilterByIntensityValue(intensity, hidePtsWithThisIntensity);
        }

        public static void FilterByIntensityValueSet(List<short> intensities, bool hidePtsWithTheseIntensities)
        {
            PointCloudFilter.Instance.FilterByIntensityValueSet(intensities, hidePtsWithTheseIntensities);
        }

        public static void FilterByIntensityRange(short minIntensity, short maxIntensity, bool hideInsideRange)
        {
            PointCloudFilter.Instance.FilterByIntensityRange(minIntensity, maxIntensity, hideInsideRange);
        }

        public static void FilterPointsUsingFilenames(List<string> files, bool hidePointsOfTheseFiles)
        {
            PointCloudFilter.Instance.FilterPointsUsingFileNames(files, hidePointsOfTheseFiles);
        }

        public static void FilterByClassification(List<int> classificationValues, bool hidePointsOfTheseClassificationValues)
        {
            PointCloudFilter.Instance.FilterByClassification(classificationValues, hidePointsOfTheseClassificationValues);
        }
        public static void FilterByExclusionBounds(ref CMCrossSecCreationPoint creationPoints)
        {
            PointCloudFilter.Instance.FilterByExclusionBounds(creationPoints);
        }

        public static void ClearFilters()
        {
            PointCloudFilter.Instance.ClearFilters();
        }

        /// <summary>
        ///     This method returns the point cloud points for rendering.
        /// </summary>
        /// <param name="pointLimit">Returned point list is bounded by this number,
        /// (<see cref="CMVisualizationConstraints::NumPointLimit"/>).</param>
        /// <param name="minSpacing">Minimum distance between points. It is the point
        /// to point spacing, (CMVisualizationConstraints::GraemSpacing)</param>
        /// <returns><see cref="CMPoint3D"/></returns>
        public static List<CMPoint3D> GetCloudPoints(int pointLimit, double minSpacing)
        {
            // Of the three GetCloudPoints overloads, this one covers the whole cloud, the next
            // limits by TIN surfaces, and the last limits by 2D boundary polygons; all send
            // pointLimit and minSpacing to the simplification singleton.
            return PointCloudSimplification.Instance.GetCloudPoints(pointLimit, minSpacing);
        }

        /// <summary>
        /// This method returns the point cloud points for rendering.
        /// </summary>
        /// <param name="tins">Filtering Boundaries in form of TIN(<see cref="CMTinDefinition"/>) </param>
        /// <param name="pointLimit">Returned point list is bounded by this number,
        /// (<see cref="CMVisualizationConstraints::NumPointLimit"/>).</param>
        /// <param name="minSpacing">Minimum distance between points. It is the point to point
        /// spacing, (CMVisualizationConstraints::GraemSpacing)</param>
        /// <returns><see cref="CMPoint3D"/></returns>
        public static List<CMPoint3D> GetCloudPoints(List<CMTinDefinition> tins, int pointLimit, double minSpacing)
        {
            return PointCloudSimplification.Instance.GetCloudPoints(tins, pointLimit, minSpacing);
        }

        /// <summary>
        /// This method returns the point cloud points for rendering.
        /// </summary>
        /// <param name="boundaries2D">Filtering Boundaries</param>
        /// <param name="pointLimit">Returned point list is bounded by this number,
        /// (<see cref="CMVisualizationConstraints::NumPointLimit"/>).</param>
        /// <param name="minSpacing">Minimum distance between points. It is the point to
        /// point spacing, (CMVisualizationConstraints::GraemSpacing).</param>
        /// <returns><see cref="CMPoint3D"/></returns>
        public static List<CMPoint3D> GetCloudPoints(List<List<CMPoint2D>> boundaries2D, int pointLimit, double minSpacing)
        {
            return PointCloudSimplification.Instance.GetCloudPoints(boundaries2D, pointLimit, minSpacing);
        }
        #region static
        /// <summary>
        /// This method converts the 2D coordinate of a point on the view port to the corresponding 3D
        /// coordinate in world space.
        /// The 3D coordinate is found by intersecting a ray cast from the eye(camera) position with the
        /// nearest point cloud triangle.
        /// </summary>
        /// <param name="viewportPickPoint">2D point on view port to be converted to 3D world space.</param>
        /// <returns><see cref="CMPoint3D"/></returns>
        public static CMPoint3D ScreentoWorldCoordinates(ref CMPoint2D viewportPickPoint)
        {
            return PointCloudFilter.Instance.ScreenToWorldCoordinates(viewportPickPoint);
        }

        public static bool CreateCategoryFieldForPointcloud(int defaultCategoryValue)
        {
            // Category creation and fence assignment go to PointCloudCategory, while filtering by
            // category goes to PointCloudFilter; each passes the library's result back unchanged.
            return PointCloudCategory.Instance.CreateCategoryField(defaultCategoryValue);
        }

        public static bool SetCategoryValuesByFence(ref List<CMPoint2D> points, int categoryValue)
        {

            return PointCloudCategory.Instance.SetCategoryValuesByFence(points, categoryValue);
        }

        public static void FilterPointsByCategory(int categoryValue)
        {
            PointCloudFilter.Instance.FilterPointsByCategory(categoryValue);
        }
        #endregion

        public static List<CMPoint3D> FindPointsByGrid(CMHeightType heightType, ref CMPointXYD position, double gridSubHeight,
             double gridSubWidth, int gridCountHeight, int gridCountWidth, ICMProgressIndicator progress)
        {
            // The plain and deep grid searches take the same arguments and differ only in the
            // library method they call.
            return PointCloudFilter.Instance.FindPointsByGrid(heightType, position, gridSubHeight,
                            gridSubWidth, gridCountHeight, gridCountWidth, progress);
        }

        public static List<CMPoint3D> FindPointsByGridDeep(CMHeightType heightType, ref CMPointXYD position, double gridSubHeight, double gridSubWidth, int gridCountHeight, int gridCountWidth, ICMProgressIndicator progress)
        {
            return PointCloudFilter.Instance.FindPointsByGridDeep(heightType, position, gridSubHeight,
                gridSubWidth, gridCountHeight, gridCountWidth, progress);
        }
        public static void LoadPointsIntoCache(ref List<CMCrossSecCreationPoint> creationPoints, ICMProgressIndicator progress)
        {
            // The two cache overloads feed different singletons: creation points go to
            // PointCloudXSection, and a 2D boundary goes to PointCloudFilter.
            PointCloudXSection.Instance.LoadPointsIntoCache(creationPoints, progress);
        }
        public static void LoadPointsIntoCache(ref List<CMPoint2D> boundary, ICMProgressIndicator progress)
        {
            PointCloudFilter.Instance.LoadPointsIntoCache(boundary, progress);
        }
        public static List<CMPoint3D> CollectXSecPoints(ref CMCrossSecCreationPoint position,
            bool isFromCache, bool isApplyExclusionBounds, bool isNegateExclusionBounds)
        {
            // isFromCache is passed to the same PointCloudXSection instance that the
            // creation-point LoadPointsIntoCache overload loads.
            return PointCloudXSection.Instance.CollectXSecPoints(position, isFromCache, isApplyExclusionBounds,
                                                                  isNegateExclusionBounds);

        }
        public static List<CMPointOH> ProjectXSecPtson2DPlane(ref List<CMPoint3D> points, ref CMPointXYZD position)
        {
            // This method and Project2DPtson3DPlane are static utility calls that need no cloud:
            // one maps 3D points to CMPointOH on the plane at position, and the other maps
            // CMPointOH polylines back to lists of 3D points.
            return CloudModuleUtility.ProjectXSecPointsOn2DPlane(points, position);
        }


        public static List<List<CMPoint3D>> Project2DPtson3DPlane(ref List<List<CMPointOH>> polyLine,
            ref CMPointXYZD position)
        {
            return CloudModuleUtility.Project2DPointsOn3DPlane(polyLine, position);
        }

        public static List<KeyValuePair<double, List<List<CMPointOH>>>> XSecGenerator(
            SimplificationParameters xSecParam,
            SamplingParameters sampleParameters, ref CMCrossSecCreationPoint position,
            ImageProcessParameters imageParameters, TriangulationParameters triangulationParameter,
            ICMProgressIndicator progress)
        {
            // Returns the library's list of double keys, each paired with its polylines;
            // CancelPolylineGeneration below asks the same singleton to abort.
            return PointCloudXSection.Instance.XSecGenerator(xSecParam, sampleParameters, position, imageParameters,
                                                                triangulationParameter, progress);
        }

        public static void CancelPolylineGeneration()
        {
            // Calls AbortXSectionGeneration on the same PointCloudXSection instance that
            // XSecGenerator runs on.
            PointCloudXSection.Instance.AbortXSectionGeneration();
        }
        /// <summary>
        /// Returns a boxed ValueType, so callers must cast to the concrete type.
        /// </summary>
        public static ValueType ComputeDeviation(ref List<CMPointOH> xSecPoints, ref List<List<CMPointOH>> polylinePoints)
        {
            return Deviation.ComputeDeviation(xSecPoints, polylinePoints);
        }

        public static bool Convert(string sourceFileName, string destinationFolderName,
            ICMProgressIndicator progress)
        {
            // Static converter call that needs no cloud and returns the library's success flag.
            return PointCloudConverter.Convert(sourceFileName, destinationFolderName, progress);
        }

        public static bool Export(string destinationFileName, double minDistance, bool removeDuplicate2DPoints,
                                  double toleranceForXandY, CMReduceType reduceType, bool includeCloudInfo,
                                  ICMProgressIndicator progress)
        {
            // Export goes through the simplification singleton, whereas SaveAs goes through objPC;
            // both return the library's success flag.
            return PointCloudSimplification.Instance.Export(destinationFileName, minDistance, removeDuplicate2DPoints,
                                                            toleranceForXandY, reduceType, includeCloudInfo, progress);
        }

        public static List<string> GetStations()
        {
            // Station methods act on whichever job the last Import stored, and fail with a
            // NullReferenceException if no Import has run.
            return objScanJob.GetStations();
        }

        public static List<string> GetScans(int stationID)
        {
            return objScanJob.GetScans(stationID);
        }

        public static StationInfo GetStationInfo(int stationID)
        {
            return objScanJob.GetStationInfo(stationID);

        }

        public static void EnableStation(int stationID, List<string> scans)
        {
            // Of the two EnableStation overloads, this one passes a list of scans for the station
            // and the other passes a plain on/off flag.
            objScanJob.EnableStation(stationID, scans);
        }

        public static void EnableStation(int stationID, bool enable)
        {
            objScanJob.EnableStation(stationID, enable);
        }


        public static void SetTransform(int stationID, CMTransformations transformations)
        {
            // Forwards to the job's SetTransformation for the given station.
            objScanJob.SetTransformation(stationID, transformations);
        }

        public static void Generate(string filename, string targetfolder, ICMProgressIndicator progress)
        {
            // Runs Generate on the current job, whichever Import overload produced it.
            objScanJob.Generate(filename, targetfolder, progress);
        }

        public static string GetPanoramicPicture(int stationID, int scanID)
        {
            return objScanJob.GetPanoramicPicture(stationID, scanID);
        }
    }
}
