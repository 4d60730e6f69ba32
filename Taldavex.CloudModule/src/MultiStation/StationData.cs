/*
 * Defines station and scan records. StationInfo holds a station's id, name and position, and
 * internal structs group a station's info with its scans and each scan with its file and panorama
 * image.
 */
using System.Collections.Generic;

namespace Taldavex.CloudModule.MultiStation
{
    internal struct StationData
    {
        internal StationInfo StationInfo
        {
            get;
            set;
        }
        internal List<Scan> Scans
        {
            get;
            set;
        }
    }
    /// <summary>
    /// ScanJob.Generate turns this into a translation, with Easting as X, Northing as Y, and
    /// OrthogonalHeight plus InstrumentHeight as Z. A default value has a null id and name and zero
    /// coordinates, and ScanJob.GetStationInfo returns it for unknown stations.
    /// </summary>
    public struct StationInfo
    {
        public string StationId
        {
            get;
            set;
        }
        public string StationName
        {
            get;
            set;
        }
        public double Northing
        {
            get;
            set;
        }
        public double Easting
        {
            get;
            set;
        }
        public double OrthogonalHeight
        {
            get;
            set;
        }
        public double InstrumentHeight
        {
            get;
            set;
        }
    }
    internal struct Scan
    {
        internal string ScanName
        {
            get;
            set;
        }
        internal string ScanFilePath
        {
            get;
            set;
        }
        internal PanoramaImageInfo PanoramaImageInfo
        {
            get;
            set;
        }
    }
    internal struct PanoramaImageInfo
    {
        internal string PanoImageId
        {
            get;
            set;
        }
        internal string PanoImageFilePath
        {
            get;
            set;
        }
    }
}
