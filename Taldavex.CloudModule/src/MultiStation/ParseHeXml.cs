/*
 * Reads a HeXML survey file into a list of stations, each with its scans and panorama image paths,
 * and does all of it inside the constructor. A first pass over the root's Survey builds stations
 * from InstrumentSetup elements and their coordinates. A second pass over the nested
 * HexagonLandXML survey attaches scans to those stations by id. Panorama files from an Images
 * folder beside the file are then handed to the scans in order, but only when their count equals
 * the number of scans found. Missing sections are logged and leave the list partly or fully empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Globalization;
using System.IO;

using log4net;
using System.Reflection;

namespace Taldavex.CloudModule.MultiStation
{
    internal class ParseHeXml
    {
        private string _heXMLFilePath;
        /// <summary>
        /// Filled in place by the constructor; the property hands out this same list, not a copy.
        /// </summary>
        private List<StationData> _stationsDataSource;

        /// <summary>
        /// One logger for the class, named after ParseHeXml through reflection.
        /// </summary>
        private static readonly ILog SLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        internal List<StationData> StationsDataSource
        {
            get { return _stationsDataSource; }
        }

        /// <summary>
        /// Parses right away, so any parse failure surfaces from the constructor itself.
        /// </summary>
        public ParseHeXml(string heXmlFilePath)
        {
            _stationsDataSource = new List<StationData>();
            _heXMLFilePath = heXmlFilePath;
            ReadXml(_heXMLFilePath);
        }
                               
        private void ReadXml(string heXmlFilePath)
        {
            try
            {
                // DTDs are prohibited and no resolver is set, so loading fetches no external
                // entities or documents.
                XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                XElement rootElement;
                using (XmlReader reader = XmlReader.Create(heXmlFilePath, readerSettings))
                {
                    rootElement = XDocument.Load(reader).Root;
                }

                if (rootElement != null)
                {
                    // The value of the root's own xmlns attribute becomes the namespace for the
                    // Survey, InstrumentSetup and InstrumentPoint lookups, and later for
                    // DocFileRef.
                    XNamespace heXmlNamespace = rootElement.Attribute("xmlns").Value;
                    XElement surveyElement = rootElement.Element(heXmlNamespace + "Survey");

                    if (surveyElement != null)
                    {
                        IEnumerable<XElement> instrumentSetupElements = surveyElement.Elements(heXmlNamespace + "InstrumentSetup");
                        foreach (XElement insSetup in instrumentSetupElements)
                        {
                            StationInfo station = new StationInfo();

                            station.StationId = insSetup.Attribute("id").Value;
                            station.StationName = insSetup.Attribute("stationName").Value;
                            
                            string insHeight = insSetup.Attribute("instrumentHeight").Value;
                            // Parsed with the invariant culture, so "1.5" reads as 1.5 whatever
                            // the machine locale is; a non-numeric value throws a FormatException,
                            // which the catch below does not handle.
                            station.InstrumentHeight = Convert.ToDouble(insHeight, System.Globalization.CultureInfo.InvariantCulture);
                            
                            // The point text is split on single spaces: "100.5 200.25 12.0" gives
                            // Northing 100.5, Easting 200.25 and OrthogonalHeight 12.0, and any
                            // parts after the third are ignored.
                            string[] point = insSetup.Element(heXmlNamespace + "InstrumentPoint").Value.ToString(CultureInfo.InvariantCulture).Split(' ');
                            if (point.Length >= 3)
                            {
                                // in 'International' sys unit; results of MultyStationAdjustment service are in meter so there is no point of storing data in Feet.
                                station.Northing = Convert.ToDouble(point[0], System.Globalization.CultureInfo.InvariantCulture);
                                station.Easting = Convert.ToDouble(point[1], System.Globalization.CultureInfo.InvariantCulture);
                                station.OrthogonalHeight = Convert.ToDouble(point[2], System.Globalization.CultureInfo.InvariantCulture);
                                // Only stations with all three coordinates enter the list, so a
                                // setup rejected here also gets no scans in the second pass.
                                _stationsDataSource.Add(new StationData { StationInfo = station, Scans = new List<Scan>() });
                            }
                            else
                            {
                                SLog.Error(string.Format("Northing, easting and OrthogonalHeight are not present for the station: '{0}' in the HeXML file: {1}", station.StationId, heXmlFilePath));
                            }
                        }
                        // Runs only after every station is in place, because scans are attached by
                        // matching the station ids collected here.
                        ParseHexagonLandXml(rootElement, heXmlNamespace);
                    }
                    else
                    {
                        SLog.Error(string.Format("Survey Element is not found in the HexagonLandXML namespace in the file: {0}", heXmlFilePath));
                    }
                }
            }
            catch (XmlException xmlEx)
            {
                // Malformed XML is logged and passed on, so the import fails as it does for a
                // missing attribute and the caller keeps its previous job.
                SLog.Error("ParseHeXML:ReadXML", xmlEx);
                throw;
            }
        }

        /// <summary>
        /// Attaches scans to stations from the HexagonLandXML section, whose namespace is read from
        /// that element rather than from the root. Each InstrumentSetup's uniqueID is matched to a
        /// station id from the first pass; setups with no match are skipped without a log, and a
        /// scan is kept only if it has a DocFileRef.
        /// </summary>
        private void ParseHexagonLandXml(XElement rootElement, XNamespace heXmlNamespace)
        {
            // Finding Hexagon LandXML element with out any prefix
            XNamespace hexaLandXmlNamespace = null;

            // Matches children by local name only, since their namespace is not yet known; the
            // query is deferred and runs again for both Count and First.
            IEnumerable<string> hexaLandXmlNamespaces = from e in rootElement.Elements()
                                                  where e.Name.LocalName.ToString(CultureInfo.InvariantCulture) == "HexagonLandXML"
                                                  select e.Attribute("xmlns").Value;

            // Zero matches take the same path as several matches: the error is logged and no scans
            // are read.
            if (hexaLandXmlNamespaces.Count() == 1)
            {
                hexaLandXmlNamespace = hexaLandXmlNamespaces.First();
            }
            else
            {
                SLog.Error(string.Format("{0}{1}", "ParseHeXMl:ParseHexagonLandXML", "There are more than one HexagonLandXML elements are exists in the HeXMl"));
                return; 
            }

            XElement hexaLandXmlElement = rootElement.Element(hexaLandXmlNamespace + "HexagonLandXML");

            if (hexaLandXmlElement != null)
            {
                XElement surveyElement = hexaLandXmlElement.Element(hexaLandXmlNamespace + "Survey");
                if (surveyElement != null)
                {
                    List<string> panoramicImageFiles = GetPanoramicImageFiles();
                    int totalScans = 0;
                    IEnumerable<XElement> instrumentSetupElements = surveyElement.Elements(hexaLandXmlNamespace + "InstrumentSetup");
                    foreach (XElement insSetup in instrumentSetupElements)
                    {
                        string stationId = insSetup.Attribute("uniqueID").Value;
                        int stationIndex = -1;
                        // A linear search that stops at the first station with the same id, so
                        // when ids repeat, the scans go to the earliest of those stations.
                        for (int i = 0, l = _stationsDataSource.Count; i < l; i++)
                        {
                            if (stationId == _stationsDataSource[i].StationInfo.StationId)
                            {
                                stationIndex = i;
                                break;
                            }
                        }
                        if (-1 != stationIndex)
                        {
                            // Got the station index; So, now start searching for the scans.                    
                            IEnumerable<XElement> scanElements = insSetup.Elements(hexaLandXmlNamespace + "Scan");

                            foreach (XElement scanElement in scanElements)
                            {
                                string scanName = scanElement.Attribute("name").Value;
                                // DocFileRef is looked up in the root namespace, not in the
                                // HexagonLandXML namespace used for the Scan element around it.
                                XElement docFileRefElement = scanElement.Element(heXmlNamespace + "DocFileRef");
                                if (docFileRefElement != null)
                                {
                                    string docName = docFileRefElement.Attribute("name").Value;
                                    string docLocation = docFileRefElement.Attribute("location").Value;
                                    // Example: location "D:\Job" and name "S01" give
                                    // "D:\Job\S01.sdb".
                                    string scanFilePath = Path.Combine(docLocation, docName + ".sdb");
                                    // The panorama path starts empty and is replaced only when the
                                    // image mapping below succeeds.
                                    Scan scan = new Scan { ScanName = scanName, ScanFilePath = scanFilePath, PanoramaImageInfo = new PanoramaImageInfo { PanoImageFilePath = string.Empty } };
                                    _stationsDataSource[stationIndex].Scans.Add(scan);
                                    // Counts only the scans that were kept, which is the number
                                    // the image count must equal.
                                    totalScans++;
                                }
                                else
                                {
                                    SLog.Error(string.Format("DocFileRef element is empty for the scan: '{0}' in the HeXML file: {1}", scanName, _heXMLFilePath));
                                }
                            }
                        }
                    }

                    MapPanoramaImagesToScans(panoramicImageFiles, totalScans);
                }
            }
        }

        /// <summary>
        /// Panoramas are given out in order: station order first, then scan order, against the files
        /// of the Images folder in name order. Only an exact count match assigns any; otherwise all stay
        /// empty.
        /// </summary>
        private void MapPanoramaImagesToScans(List<string> panoramicImageFiles, int scansCount)
        {
            // Mapping Panoramic images to the appropriate scans.
            if (scansCount > 0)
            {
                // Example: stations with 2 and 1 scans and files a, b, c give a and b to the first
                // station's scans and c to the second station's scan; four files assign none.
                if (scansCount == panoramicImageFiles.Count)
                {
                    // Never reset between stations, so it always points at the image for the
                    // current scan across the whole survey.
                    int imagesCount = 0;
                    for (int s = 0, sl = _stationsDataSource.Count; s < sl; s++)
                    {
                        for (int sc = 0, sel = _stationsDataSource[s].Scans.Count; sc < sel; sc++)
                        {
                            Scan scan = _stationsDataSource[s].Scans[sc];
                            scan.PanoramaImageInfo = new PanoramaImageInfo { PanoImageFilePath = panoramicImageFiles[imagesCount++] };
                            _stationsDataSource[s].Scans[sc] = scan;
                        }
                    }
                }
                else
                {
                    SLog.Warn("Number Of PanoramaImages are not equal to the number of Scans present");
                }
            }
        }

        /// <summary>
        /// Collect panoramic images from image folder present along with the heXmLfile.
        /// </summary>
        private List<string> GetPanoramicImageFiles()
        {
            List<string> resultantImageNames = new List<string>();
            // For "C:\Job\survey.xml" this is "C:\Job\Images"; a bare file name with no folder
            // gives the relative path "Images".
            string imageFolderPath = Path.Combine(Path.GetDirectoryName(_heXMLFilePath), "Images");
            if (Directory.Exists(imageFolderPath))
            {
                // Directory.GetFiles order is not guaranteed, so the files are taken in name order,
                // which decides which image goes to which scan.
                string[] fileNames = Directory.GetFiles(imageFolderPath);
                Array.Sort(fileNames, StringComparer.OrdinalIgnoreCase);
                foreach (string fileName in fileNames)
                {
                    // The extension is dropped before the length check, so a file of any type with
                    // a 22-character stem is kept, and files with other stem lengths never count
                    // toward the match.
                    string scanName = Path.GetFileNameWithoutExtension(fileName);
                    // No need to verify that name is valid or not; just, need to check that this is an image file or not
                    // so, with the length alone, we can say that this is an image file(or not)                    
                    if (scanName.Length == 22)
                    {
                        resultantImageNames.Add(fileName);
                    }
                }
            }
            // An empty list when the folder is missing; if scans exist, the count check then logs
            // a warning and leaves every panorama path empty.
            return resultantImageNames;
        }
    }
}
