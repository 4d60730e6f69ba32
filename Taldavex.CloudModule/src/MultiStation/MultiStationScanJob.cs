/*
 * Loads a multi-station job from a HeXML file into the per-station collections. Import rejects
 * names that do not end in .xml with a FormatException, lets ParseHeXml read and parse the file,
 * and then ReadFromDataSource fills the names, info, scan names, scan paths and panorama paths,
 * keyed by station position. The selection and transformation maps are only created empty, sized
 * to the station count.
 */
using System;
using System.Collections.Generic;

namespace Taldavex.CloudModule.MultiStation
{
    public class MultiStationScanJob : ScanJob
    {
        public void Import(string heXMLFileName)
        {
            SLog.Info("Enter MultiStationScanJob::Import().");

            // A null or empty name returns without clearing or loading anything.
            if (!string.IsNullOrEmpty(heXMLFileName))
            {
                ClearCollections();
                // The check ignores case: "Job.XML" passes, and "Job.txt" throws after
                // ClearCollections has already run.
                if (heXMLFileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    ParseHeXml heXmlParser = new ParseHeXml(heXMLFileName);
                    List<StationData> sourceData = heXmlParser.StationsDataSource;
                    ReadFromDataSource(sourceData);
                    
                    // Created after ReadFromDataSource because StationNames is only set there; the
                    // count sets capacity, not content.
                    StationScansSelectionMap = new Dictionary<int, List<string>>(StationNames.Count);
                    StationIndexToTransformationMap = new Dictionary<int, DataHolders.CMTransformations>(StationNames.Count);
                }
                else
                {
                    throw new FormatException("Not a valid file to 'Import'.");
                }
            }
            SLog.Info("Exit MultiStationScanJob::Import().");
        }

       
        private void ReadFromDataSource(List<StationData> stationsDataSource)
        {
            int noOfStations = stationsDataSource.Count;
            StationNames = new List<string>(noOfStations);
            StationIndexToStationInfoMap = new Dictionary<int, StationInfo>(noOfStations);
            StationIndexToScanNamesMap = new Dictionary<int, List<string>>(noOfStations);
            StationIndexToScanFilePathsMap = new Dictionary<int, List<string>>(noOfStations);
            StationIndexToPanoramaMap = new Dictionary<int, List<string>>(noOfStations);

            // The loop index becomes the station key, so keys run from 0 to count-1 in the order
            // the stations appear in the source list.
            for (int stationIndex = 0; stationIndex < noOfStations; stationIndex++)
            {
                StationData station = stationsDataSource[stationIndex];
                int scansCount = station.Scans.Count;

                List<string> scanNames = new List<string>(scansCount);                
                List<string> scanFilesPath = new List<string>(scansCount);                
                List<string> panoramaFilesPath = new List<string>(scansCount);
                                
                // The three lists get one entry per scan in the same order, so entry i of each
                // list describes the same scan.
                foreach (Scan scan in station.Scans)
                {
                    scanNames.Add(scan.ScanName);
                    scanFilesPath.Add(scan.ScanFilePath);
                    // Coming from ParseHeXml, every scan carries a PanoramaImageInfo, and its path
                    // is empty when no image was mapped.
                    panoramaFilesPath.Add(scan.PanoramaImageInfo.PanoImageFilePath);                    
                } 
                
                StationNames.Add(station.StationInfo.StationName);
                StationIndexToStationInfoMap.Add(stationIndex, station.StationInfo);
                StationIndexToScanNamesMap.Add(stationIndex, scanNames);
                StationIndexToScanFilePathsMap.Add(stationIndex, scanFilesPath);
                StationIndexToPanoramaMap.Add(stationIndex, panoramaFilesPath);
            }
        }        
    }
}
