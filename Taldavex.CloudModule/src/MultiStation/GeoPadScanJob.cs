/*
 * Turns a caller-supplied station list and station-to-scan-name map into the job's per-station
 * collections, pointing every scan name at a .sdb file in one folder. Import checks all three
 * inputs first and logs an error instead of throwing when any of them is null or empty. Station
 * indices are the keys of the scan map, and each one is matched to station info by its position in
 * the info dictionary. Stations with no scans get neither file paths nor info.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Taldavex.CloudModule.MultiStation
{
    public class GeoPadScanJob : ScanJob
    {
        public void Import(string sdbFilePath, Dictionary<string, StationInfo> stationInfo,
                                Dictionary<int, List<string>> stationToScanMap)
        {
            SLog.Info("Enter GeoPadScanJob::Import().");

            // Runs before the input check, so it takes effect even when the input is then rejected
            // and nothing is rebuilt.
            ClearCollections();

            if (stationInfo != null && stationInfo.Count > 0 && stationToScanMap != null
                && stationToScanMap.Count > 0 && !string.IsNullOrEmpty(sdbFilePath))
            {
                StationIndexToScanFilePathsMap = new Dictionary<int, List<string>>(stationInfo.Count);
                StationIndexToTransformationMap = new Dictionary<int, DataHolders.CMTransformations>(stationInfo.Count);
                StationIndexToStationInfoMap = new Dictionary<int, StationInfo>(stationInfo.Count);
                // Names follow the info dictionary's enumeration order, the same order the
                // positional lookup below uses, so name N and info N belong to the same station.
                StationNames = stationInfo.Values.Select(station => station.StationName).ToList();

                StationIndexToScanFilePathsMap = new Dictionary<int, List<string>>(stationInfo.Count);
                StationScansSelectionMap = new Dictionary<int, List<string>>(stationInfo.Count);

                // Holds the caller's dictionary object itself, so it also lists stations whose
                // empty scan lists get no file paths below.
                StationIndexToScanNamesMap = stationToScanMap;

                foreach (int stationIndex in stationToScanMap.Keys)
                {
                    List<string> scansInStations = stationToScanMap[stationIndex];
                    if (scansInStations != null && scansInStations.Count > 0)
                    {
                        List<string> scanFilePaths = new List<string>();
                        foreach (string sdbFileName in scansInStations)
                        {
                            string scanFile = string.Empty;
                            // A trailing separator is kept so the path never holds a doubled
                            // separator.
                            if (sdbFilePath.EndsWith(System.IO.Path.DirectorySeparatorChar))
                            {
                                 // Example on Windows: folder "C:\Scans\" and scan "S01" give
                                 // "C:\Scans\S01.sdb", the same result Path.Combine gives for
                                 // "C:\Scans".
                                 scanFile = sdbFilePath + sdbFileName + ".sdb";                                
                            }
                            else
                            {
                                 scanFile = System.IO.Path.Combine(sdbFilePath, sdbFileName + ".sdb");
                            }
                            scanFilePaths.Add(scanFile);
                        }

                        // Looks up stationInfo by position, not by key, so station index N must be
                        // the Nth entry of stationInfo; an index past its end is logged and gets
                        // no info.
                        if (0 <= stationIndex && stationIndex < stationInfo.Count)
                        {
                            StationIndexToStationInfoMap.Add(stationIndex, stationInfo.ElementAt(stationIndex).Value);
                        }
                        else
                        {
                            SLog.Error(string.Format("There is no station info for the Station:{0}", stationIndex));
                        }
                        // Added even when no station info was found, so this map can hold keys
                        // that the info map lacks.
                        StationIndexToScanFilePathsMap.Add(stationIndex, scanFilePaths);
                    }
                    else
                    {
                        SLog.Error(string.Format("There are No scans for the Station:{0}", stationIndex));
                    }
                }
            }
            else
            {
                SLog.Error("InputData is Invalid");
            }
            SLog.Info("Exit GeoPadScanJob::Import().");
        }
    }
}
