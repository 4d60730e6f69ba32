/*
 * Keeps per-station scan data for a multi-station job and turns a chosen subset of scans into one
 * point cloud group file. Derived classes fill the protected maps, all keyed by station index. The
 * public methods read those maps and record which scans are selected per station and which
 * transformation each station uses. Generate then resolves each selected scan name to a file path
 * and converts each file to a .pci in that file's directory. It tags the files with a category
 * field when there are several, and writes the group pairing each file with its station's
 * transformation. The query and selection methods do nothing or return empty results when their
 * map is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;

using Taldavex.CloudModule.DataHolders;
using Taldavex.CloudModule.Interfaces;
using Taldavex.CloudModule.Utilities;
using Taldavex.CloudModule.PointCloud;

namespace Taldavex.CloudModule.MultiStation
{
    public abstract class ScanJob
    {
        /// <summary>
        /// One logger shared by every instance and derived class, named after ScanJob through
        /// reflection on the declaring type.
        /// </summary>
        protected static readonly log4net.ILog SLog = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// GetStations hands out this very list, so changes by callers reach the job, and
        /// ClearCollections empties lists callers already hold.
        /// </summary>
        protected List<string> StationNames
        {
            get;
            set;
        }
        /// <summary>
        /// Station details per index; stations missing here read as a default StationInfo.
        /// </summary>
        protected Dictionary<int, StationInfo> StationIndexToStationInfoMap
        {
            get;
            set;
        }
        /// <summary>
        /// Scan names per station, in an order that must match StationIndexToScanFilePathsMap,
        /// because GetScanFilePaths pairs the two lists by position.
        /// </summary>
        protected Dictionary<int, List<string>> StationIndexToScanNamesMap
        {
            get;
            set;
        }
        /// <summary>
        /// File path per scan, parallel to the same station's scan-name list.
        /// </summary>
        protected Dictionary<int, List<string>> StationIndexToScanFilePathsMap
        {
            get;
            set;
        }
        /// <summary>
        /// Panorama file per scan, read by position in GetPanoramicPicture.
        /// </summary>
        protected Dictionary<int, List<string>> StationIndexToPanoramaMap
        {
            get;
            set;
        }
        /// <summary>
        /// Transformation set per station by SetTransformation; stations missing here get one built
        /// from StationInfo in Generate.
        /// </summary>
        protected Dictionary<int, CMTransformations> StationIndexToTransformationMap
        {
            get;
            set;
        }
        /// <summary>
        /// Selected scan names per station. An empty list marks a disabled station, and Generate
        /// uses only stations whose list is non-empty.
        /// </summary>
        protected Dictionary<int, List<string>> StationScansSelectionMap
        {
            get;
            set;
        }
        /// <summary>
        /// Returns the stored list itself, not a copy, or a new empty list when no names are set.
        /// </summary>
        public virtual List<string> GetStations()
        {
            SLog.Info("Enter GetStations.");
            List<string> stations = new List<string>(0);
            if (null != StationNames)
            {
                stations = StationNames;
            }
            SLog.Info("Exit GetStations.");
            return stations;
        }
        /// <summary>
        /// Returns a default StationInfo (null strings, zero coordinates) when the map is null or
        /// has no entry, since TryGetValue sets the out value to default on a miss.
        /// </summary>
        public virtual StationInfo GetStationInfo(int stationIndex)
        {
            SLog.Info("Enter GetStationInfo.");
            StationInfo stationInfo = new StationInfo();
            if (null != StationIndexToStationInfoMap)
            {
                StationIndexToStationInfoMap.TryGetValue(stationIndex, out stationInfo);
            }
            SLog.Info("Exit GetStationInfo.");
            return stationInfo;
        }
        /// <summary>
        /// Returns the stored list itself when found and non-null, else a new empty list, so
        /// callers can always enumerate the result.
        /// </summary>
        public virtual List<string> GetScans(int stationIndex)
        {
            SLog.Info("Enter GetScans.");
            List<string> scans = new List<string>(0);
            List<string> foundScans;
            if (null != StationIndexToScanNamesMap && StationIndexToScanNamesMap.TryGetValue(stationIndex, out foundScans) && null != foundScans)
            {
                scans = foundScans;
            }
            SLog.Info("Exit GetScans.");
            return scans;
        }
        /// <summary>
        /// Returns string.Empty when there is no map, no entry for the station, or scanIndex is
        /// outside 0 to Count-1. With two files stored, index 2 or -1 gives empty.
        /// </summary>
        public virtual string GetPanoramicPicture(int stationIndex, int scanIndex)
        {
            SLog.Info("Enter GetPanoramicPicture");
            string panoramaFile = string.Empty;
            List<string> panoList = new List<string>();
            if ((null != StationIndexToPanoramaMap) && StationIndexToPanoramaMap.TryGetValue(stationIndex, out panoList))
            {
                if (0 <= scanIndex && scanIndex < panoList.Count)
                {
                    panoramaFile = panoList[scanIndex];
                }
            }
            SLog.Info("Exit GetPanoramicPicture");
            return panoramaFile;
        }
        /// <summary>
        /// Turns a whole station on or off. Enabling selects every scan from GetScans; disabling
        /// keeps the key with an empty list rather than removing it. Nothing happens when the
        /// selection map is null.
        /// </summary>
        public virtual void EnableStation(int stationIndex, bool enable)
        {
            SLog.Info("Enter EnableStation.");
            if (null != StationScansSelectionMap)
            {
                List<string> scanNames = new List<string>(GetScans(stationIndex));
                if (StationScansSelectionMap.ContainsKey(stationIndex))
                {
                    if (enable)
                    {
                        // Stores a copy of the station's scan names, so clearing it later on
                        // disable leaves the station's scan names intact.
                        StationScansSelectionMap[stationIndex] = scanNames;
                    }
                    else
                    {
                        // Clears the selection in place.
                        StationScansSelectionMap[stationIndex].Clear();
                    }
                }
                else
                {
                    // With no entry yet, one is added either way, so a disabled station is
                    // recorded with an empty selection.
                    if (enable)
                    {
                        StationScansSelectionMap.Add(stationIndex, scanNames);
                    }
                    else
                    {
                        StationScansSelectionMap.Add(stationIndex, new List<string>());
                    }
                }
            }
            SLog.Info("Exit EnableStation.");
        }
        /// <summary>
        /// Replaces the station's selection with the given names, and null means select none. The
        /// list is stored as passed, without a copy. Later edits by the caller change the
        /// selection, and disabling through the other overload clears the caller's list. Names are
        /// not checked here; names absent from the station's scans are dropped in GetScanFilePaths.
        /// </summary>
        public virtual void EnableStation(int stationIndex, List<string> scanNames)
        {
            SLog.Info("Enter EnableStation.");
            List<string> toBeEnabledScans = scanNames;
            if (null == toBeEnabledScans)
            {
                toBeEnabledScans = new List<string>();
            }
            if (null != StationScansSelectionMap)
            {
                if (StationScansSelectionMap.ContainsKey(stationIndex))
                {
                    StationScansSelectionMap[stationIndex] = toBeEnabledScans;
                }
                else
                {
                    StationScansSelectionMap.Add(stationIndex, toBeEnabledScans);
                }
            }
            SLog.Info("Exit EnableStation.");
        }
        /// <summary>
        /// Adds or replaces the station's transformation and does nothing when the map is null.
        /// Generate uses it in place of the one derived from StationInfo.
        /// </summary>
        public virtual void SetTransformation(int stationIndex, CMTransformations transformations)
        {
            SLog.Info("Enter SetTransformation.");
            if (null != StationIndexToTransformationMap)
            {
                if (StationIndexToTransformationMap.ContainsKey(stationIndex))
                {
                    StationIndexToTransformationMap[stationIndex] = transformations;
                }
                else
                {
                    StationIndexToTransformationMap.Add(stationIndex, transformations);
                }
            }
            SLog.Info("Exit SetTransformation.");
        }
        /// <summary>
        /// Writes a point cloud group at targetFolder plus fileName from the selected scans. Bad
        /// input is logged, not thrown. A missing scan file is logged as a warning and skipped,
        /// while other exceptions from conversion or grouping propagate. Progress runs from 0 and
        /// is set to 1.0 only when the group file is created.
        /// </summary>
        public virtual void Generate(string fileName, string targetFolder, ICMProgressIndicator progress = null)
        {
            SLog.Info("Enter Generate.");
            if (!string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(targetFolder))
            {
                if (null != StationScansSelectionMap && StationScansSelectionMap.Count > 0)
                {
                    // Stations with an empty selection are left out, and the order follows the
                    // dictionary's enumeration.
                    List<int> selectedStations = StationScansSelectionMap.Where(stationScans => (stationScans.Value.Count > 0))
                        .Select(stationScans => stationScans.Key).ToList();
                    if (selectedStations.Count > 0)
                    {
                        // scansCount is above zero here because every station in selectedStations has
                        // at least one selected scan, so the division below is safe.
                        int scansCount = 0;
                        // Counts selected names, not resolved files, so names without a file path
                        // still take a share of progress. Stations with 3 and 1 selected scans
                        // give 4, and a step of 0.25.
                        foreach (int stationIndex in selectedStations)
                        {
                            List<string> scanNames = new List<string>();
                            StationScansSelectionMap.TryGetValue(stationIndex, out scanNames);
                            scansCount += scanNames.Count;
                        }
                        float scanProgress = 1f / scansCount;
                        float total = 0f;
                        // Reports 0 before any conversion starts.
                        if (null != progress)
                        {
                            progress.Update(total);
                        }
                        Dictionary<string, CMTransformations> filesTransformation = new Dictionary<string, CMTransformations>();
                        foreach (int stationIndex in selectedStations)
                        {
                            CMTransformations transformation = new CMTransformations();
                            // An explicit transformation wins. Otherwise only the translation is
                            // filled, and Rotation and ScaleFactor stay at their zero defaults.
                            if (null != StationIndexToTransformationMap && StationIndexToTransformationMap.ContainsKey(stationIndex))
                            {
                                transformation = StationIndexToTransformationMap[stationIndex];
                            }
                            else
                            {
                                StationInfo stationInfo = GetStationInfo(stationIndex);
                                // Easting becomes X, Northing becomes Y, and orthogonal plus
                                // instrument height becomes Z. Easting 500, Northing 200 and
                                // heights 10 and 1.5 give (500, 200, 11.5), and an unknown station
                                // gives the origin.
                                CMPoint3D position = new CMPoint3D()
                                {
                                    X = stationInfo.Easting,
                                    Y = stationInfo.Northing,
                                    Z = stationInfo.OrthogonalHeight + stationInfo.InstrumentHeight
                                };
                                transformation.Translation = position;
                            }
                            // Only selected names found in the station's scan list, with a path at
                            // the same position, turn into files.
                            List<string> scanNames = GetEnabledScans(stationIndex);
                            List<string> scanFiles = GetScanFilePaths(stationIndex, scanNames);
                            foreach (string scanFile in scanFiles)
                            {
                                // The scan's own directory is passed as the conversion target, and
                                // the .pci path below is built in that same directory.
                                string targetSubFolder = Path.GetDirectoryName(scanFile);
                                try
                                {
                                    bool converted;
                                    // With exactly one scan overall the converter gets the
                                    // progress indicator itself. Otherwise it gets null and
                                    // progress advances here by one step per file.
                                    if (1 == scansCount)
                                    {
                                        converted = PointCloudConverter.Convert(scanFile, targetSubFolder, progress);
                                    }
                                    else
                                    {
                                        converted = PointCloudConverter.Convert(scanFile, targetSubFolder, null);
                                    }
                                    // A false result adds no entry and no progress step.
                                    if (converted)
                                    {
                                        string pciFileName = Path.GetFileNameWithoutExtension(scanFile) + ".pci";
                                        string pciFilePath = Path.Combine(targetSubFolder, pciFileName);
                                        // A path met again (the same scan selected twice, or two
                                        // scans sharing a base name) keeps one entry, the last
                                        // converted.
                                        filesTransformation[pciFilePath] = transformation;
                                        if (null != progress)
                                        {
                                            total += scanProgress;
                                            progress.Update(total);
                                        }
                                    }
                                }
                                catch (FileNotFoundException fileNotFoundException)
                                {
                                    // A missing scan still advances progress so the total keeps
                                    // moving, then it is logged and skipped; no other exception
                                    // type is caught here.
                                    if (null != progress)
                                    {
                                        total += scanProgress;
                                        progress.Update(total);
                                    }
                                    SLog.Warn(fileNotFoundException.Message + fileNotFoundException.FileName);
                                }
                            }
                        }
                        // Appends a separator when missing, so folder "out" and file "site" become
                        // "out", a separator, then "site".
                        if (false == targetFolder.EndsWith(Path.DirectorySeparatorChar))
                        {
                            targetFolder = string.Format("{0}{1}", targetFolder, Path.DirectorySeparatorChar);
                        }
                        string filePath = string.Format("{0}{1}", targetFolder, fileName);
                        // With no converted files, no group is written and no error is logged.
                        if (filesTransformation.Count > 0)
                        {
                            // The categoty should be added only when there are more than 
                            // one point cloud file in the group
                            if (filesTransformation.Count > 1)
                            {
                                List<string> pciFiles = new List<string>();
                                foreach (var item in filesTransformation)
                                {
                                    pciFiles.Add(item.Key);
                                }
                                // The returned paths become the group's keys in place of the
                                // original .pci paths.
                                pciFiles = PointCloudCategory.Instance.AddCategoryFieldToFiles(pciFiles, "Filename");
                                if (pciFiles.Count() != filesTransformation.Count())
                                {
                                    // The categoty could not be added for some of the pci files in the group
                                    SLog.Error("Error while adding category field to point cloud files in pcg.");
                                }
                                else
                                {
                                    Dictionary<string, CMTransformations> updatedFilesTransformation = new Dictionary<string, CMTransformations>();
                                    // Pairs by position. ElementAt(i) walks the same unmodified
                                    // dictionary in the same order as the foreach that built the
                                    // input list, so the i-th returned path must belong to the
                                    // i-th input path.
                                    for (int fileIndex = 0; fileIndex < filesTransformation.Count(); fileIndex++)
                                    {
                                        CMTransformations transformation = filesTransformation.ElementAt(fileIndex).Value;
                                        updatedFilesTransformation[pciFiles[fileIndex]] = transformation;
                                    }
                                    filesTransformation = updatedFilesTransformation;
                                }
                            }
                            // Relative paths are updated and progress set to 1.0 only when
                            // creating the group succeeds.
                            if (CloudModuleUtility.CreatePointCloudGroup(filePath, filesTransformation))
                            {
                                CloudModuleUtility.UpdateRelativePathForPciFiles(filePath);
                                if (null != progress)
                                {
                                    progress.Update(1.0f);
                                }
                            }
                        }
                    }
                    else
                    {
                        SLog.Error("Please enable atleast one station to generate a point cloud group file");
                    }
                }
                else
                {
                    SLog.Error("Please select atleast one station to generate a point cloud group file");
                }
            }
            else
            {
                SLog.Error("Target file name is empty");
            }
            SLog.Info("Exit Generate.");
        }
        /// <summary>
        /// Empties the station names, station info, scan names, scan paths, selections and
        /// transformations in place. The collections stay allocated, and lists already handed out
        /// by GetStations or GetScans see the change. The panorama map is not touched here.
        /// </summary>
        protected void ClearCollections()
        {
            if (null != StationIndexToTransformationMap)
            {
                StationIndexToTransformationMap.Clear();
            }
            if (null != StationScansSelectionMap)
            {
                StationScansSelectionMap.Clear();
            }
            if (null != StationIndexToScanFilePathsMap)
            {
                StationIndexToScanFilePathsMap.Clear();
            }
            if (null != StationIndexToScanNamesMap)
            {
                StationIndexToScanNamesMap.Clear();
            }
            if (null != StationNames)
            {
                StationNames.Clear();
            }
            if (null != StationIndexToStationInfoMap)
            {
                StationIndexToStationInfoMap.Clear();
            }
        }
        /// <summary>
        /// Called only from Generate after the selection map has been checked as non-null; a
        /// missing or null entry yields an empty list.
        /// </summary>
        private List<string> GetEnabledScans(int stationIndex)
        {
            List<string> scanNames;
            StationScansSelectionMap.TryGetValue(stationIndex, out scanNames);
            if (null == scanNames)
            {
                scanNames = new List<string>(0);
            }
            return scanNames;
        }
        /// <summary>
        /// Maps each selected name to its position in the station's scan-name list and takes the
        /// path at that position. With scans [A, B, C], paths [a, b, c] and selection [C, Z], the
        /// result is [c], because Z is not found. A name selected twice gives its path twice, and a
        /// name listed twice among the scans resolves to its first position.
        /// </summary>
        private List<string> GetScanFilePaths(int stationIndex, List<string> scanNames)
        {
            List<string> scanFilePaths = new List<string>();
            List<string> stationScanNames = GetScans(stationIndex);
            foreach (string scan in scanNames)
            {
                int index = stationScanNames.IndexOf(scan);
                if (-1 != index)
                {
                    List<string> scanFilePathList = new List<string>();
                    StationIndexToScanFilePathsMap.TryGetValue(stationIndex, out scanFilePathList);
                    // A name whose position lies beyond the path list is skipped.
                    if (index < scanFilePathList.Count)
                    {
                        scanFilePaths.Add(scanFilePathList[index]);
                    }
                }
            }
            return scanFilePaths;
        }
    }
}
