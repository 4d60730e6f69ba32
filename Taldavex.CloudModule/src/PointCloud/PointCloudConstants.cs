/*
 * Holds the point cloud module's shared literals in one place: a default colour, numeric limits
 * and batch sizes, file extensions, XML element and attribute names, path separators and native
 * library file names. Every member except SDefaultColor is a const, so its value is compiled into
 * each caller, and changing one means rebuilding the assemblies that use it. SDefaultColor is
 * static readonly, so it is read at run time and every user shares that one instance.
 */
using Taldavex.CloudModule.DataHolders;

namespace Taldavex.CloudModule.PointCloud
{
    public static class PointCloudConstants
    {
        /// <summary>
        /// Mid grey, with all three channels set to 128.
        /// </summary>
        public static readonly CMRgb SDefaultColor = new CMRgb { Red = 128, Green = 128, Blue = 128 };

        public const int FiveHundredThousand = 500000;

        public const int TwoHundredThousand = 200000;

        public const int GradientCount = 50;

        public const int OneMillion = 1000000;

        /// <summary>
        /// 255 is the largest value a byte can hold.
        /// </summary>
        public const int MaxCategoryFieldValue = 255;

        public const int DataSourceCacheSize = 10000;

        public const int NoOfASPRSClassificationTypes = 32;

        public const int PanoramaImageFileLength = 22;

        public const string UserDefinedText = "UserDefined";

        public const string FileNameText = "Filename";

        public const string ASPRSClassificationText = "ASPRSClassification";

        /// <summary>
        /// Each extension includes the leading dot, the same form Path.GetExtension returns, so the
        /// two can be compared directly.
        /// </summary>
        public const string GeoFileExtension = ".geo";

        public const string LasFileExtension = ".las";

        public const string AscFileExtension = ".asc";

        public const string E57FileExtension = ".e57";

        public const string GdmFileExtension = ".gdm";

        public const string SdbFileExtension = ".sdb";

        public const string XyzFileExtension = ".xyz";

        public const string YxzFileExtension = ".yxz";

        public const string JpgFileExtension = ".jpg";

        public const string PciFileExtension = ".pci";

        public const string PcsFileExtension = ".pcs";

        public const string PcitFileExtension = ".pcit";

        public const string PcstFileExtension = ".pcst";

        public const string PcsxFileExtension = ".pcsx";

        public const string PcixFileExtension = ".pcix";

        public const string PcgFileExtension = ".pcg";

        public const string XcfFileExtension = ".xcf";

        public const string XmlFileExtension = ".xml";

        public const string DotDelimiter = ".";

        /// <summary>
        /// This string holds the same character as BackwardSlash; one is for string operations and
        /// the other for char-based calls such as Split.
        /// </summary>
        public const string Backslash = @"\";

        public const string CgalAssemblyName = "libmpfr-4.dll";

        public const string CgalDependentAssemblyName = "libgmp-10.dll";

        public const string TempPcgFileName = "Final.pcg";

        /// <summary>
        /// These names must match the XML documents exactly, since XML names are case-sensitive.
        /// </summary>
        public const string XmlNameSpace = "xmlns";

        public const string NameElement = "name";

        public const string HexagonLandXmlElement = "HexagonLandXML";

        public const string SurveyElement = "Survey";

        public const string StationElement = "InstrumentSetup";

        public const string InstrumentPointElement = "InstrumentPoint";

        public const string InstrumentHeight = "instrumentHeight";

        public const string StationName = "stationName";

        public const string ScanElement = "Scan";

        public const string IdElement = "id";

        public const string UniqueIdElement = "uniqueID";

        public const string PanoramaImageElement = "PanoramaImage";

        public const string DocFileRefElement = "DocFileRef";

        public const string Location = "location";

        public const string ImagesFolder = "Images";

        public const string PointcloudGroup = "pointCloudGroup";

        public const string Pointclouds = "pointClouds";

        public const string Pointcloud = "pointCloud";

        /// <summary>
        /// This is the parent-directory segment used in relative paths.
        /// </summary>
        public const string RelativepathSpecifier = "..";

        public const char BackwardSlash = '\\';

        public const char ForwardSlash = '/';

        /// <summary>
        /// Equals the smallest positive normalized IEEE 754 double; double.Epsilon is smaller,
        /// because it is subnormal.
        /// </summary>
        public const double MinPositiveDouble = 2.2250738585072014e-308;
    }
}
