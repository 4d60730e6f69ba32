///@file PointCloud.cs
///@brief This file contains the types, methods, functions etc. to access PointCloudEngine functionality.
namespace Taldavex.CloudModule.PointCloud
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;

    using DataHolders;
    using Exceptions;
    using Interfaces;

    using log4net;

    using LeicaGeosystems.ApiFramework.Core;
    using LeicaGeosystems.ApiFramework.DataManagement;
    using LeicaGeosystems.ApiFramework.Properties;
    using LeicaGeosystems.ApiFramework.Properties.Queries.Utilities;
    using LeicaGeosystems.ApiFramework.Tuples;
    using LeicaGeosystems.Exceptions;
    using LeicaGeosystems.Geometry;
    using LeicaGeosystems.PointCloudEngine;
    using LeicaGeosystems.PointCloudEngine.PointClouds;
    using LeicaGeosystems.PointCloudEngine.PointClouds.Levels;
    using LeicaGeosystems.PointCloudEngine.PointClouds.Queries;
    using LeicaGeosystems.PointCloudEngine.PointClouds.Queries.Utilities;
    using LeicaGeosystems.PointCloudEngine.PointClouds.Simplification;
    using LeicaGeosystems.PointCloudEngine.PointClouds.Utilities;
    using LeicaGeosystems.PointCloudEngine.PointClouds.Visualization;

    using Utilities;

    /// <summary>
    /// Represents the PointCloud module of CloudModule dll
    /// </summary>
    public class PointCloud
    {
        /// <summary>
        /// Logs
        /// </summary>
        private static readonly ILog SLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// MetaData of the pointcloud
        /// </summary>
        private List<KeyValuePair<string, string>> _metadata;

        /// <summary>
        /// Property fields of the point cloud
        /// </summary>
        private List<KeyValuePair<string, string>> _propertyFields;

        /// <summary>
        /// Color modes supported by the point cloud
        /// </summary>
        private List<CMPointColorMode> _colorModes;

        /// <summary>
        /// Number of points in the point cloud
        /// </summary>
        private long _noOfPointsInCloud = long.MinValue;

        /// <summary>
        /// Index of User defined property field of a point cloud
        /// </summary>
        private int _indexOfUserDefinedField = int.MinValue;

        /// <summary>
        /// Bounding box of the point cloud
        /// </summary>
        private CMBoundingBox _boundingBox;

        /// <summary>
        /// Intensity of the point cloud
        /// </summary>
        private CMIntensityBounds _intensityBounds;

        /// <summary>
        /// Gets the properties of the point cloud
        /// </summary>
        internal IRProperties3D Properties3D { get; private set; }

        /// <summary>
        /// Gets the visualization manager of pointcloudengine
        /// </summary>
        internal IVisualizationManager VisualizationManager { get; private set; }

        /// <summary>
        /// Gets the field buffer of the point cloud
        /// </summary>
        internal List<FieldBuffer> FieldBuffers { get; private set; }

        /// <summary>
        /// Gets the files of the point cloud
        /// </summary>
        internal List<string> PointCloudFiles { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the point cloud file has 
        /// color property
        /// </summary>
        internal bool HasColor { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the point cloud file has 
        /// Intensity property
        /// </summary>
        internal bool HasIntensity { get; private set; }

        /// <summary>
        /// Gets the capacity of the point buffer
        /// </summary>
        internal int PointBufferCapacity { get; private set; }

        /// <summary>
        /// Gets the User defined field
        /// </summary>
        internal FieldDescription UserDefinedField { get; private set; }

        /// <summary>
        /// Gets the File name field
        /// </summary>
        internal FieldDescription FilenameField { get; private set; }

        /// <summary>
        /// Gets the Asprs classification field
        /// </summary>
        internal FieldDescription ASPRSClassificationField { get; private set; }

        /// <summary>
        /// Gets the Category instance
        /// </summary>
        public PointCloudCategory CategoryInstance
        {
            get
            {
                // Each helper getter reads the static Instance of its own type rather than a field
                // of this object. Initialize binds every helper to this cloud, and Close and Exit
                // reach them through the same getters.
                return PointCloudCategory.Instance;
            }
        }

        /// <summary>
        /// Gets the Converter instance
        /// </summary>        
        public PointCloudConverter ConverterInstance
        {
            get
            {
                return PointCloudConverter.Instance;
            }
        }

        /// <summary>
        /// Gets the Renderer instance
        /// </summary>        
        public PointCloudRenderer RendererInstance
        {
            get
            {
                return PointCloudRenderer.Instance;
            }
        }

        /// <summary>
        /// Gets the Filter instance
        /// </summary>
        public PointCloudFilter FilterInstance
        {
            get
            {
                return PointCloudFilter.Instance;
            }
        }

        /// <summary>
        /// Gets the XSection instance
        /// </summary>
        public PointCloudXSection XSectionInstance
        {
            get
            {
                return PointCloudXSection.Instance;
            }
        }

        /// <summary>
        /// Gets the Simplification instance
        /// </summary>
        public PointCloudSimplification SimplificationInstance
        {
            get
            {
                return PointCloudSimplification.Instance;
            }
        }

        /// <summary>
        /// Initializes a new instance of the PointCloud class
        /// </summary>
        public PointCloud()
        {
            SLog.Info("Enter PointCloud");
            // The engine services are set up from the executable's configuration before the
            // helpers are bound. Exit tears these down in the reverse order: helpers first, then
            // PceServices.Terminate.
            PceServices.Initialize(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None));
            Initialize();
            SLog.Info("Exit PointCloud");
        }

        /// <summary>
        /// Gets pce file format filter
        /// </summary> 
        public static string GetReadFileFormatsFilter()
        {
            // Static, so it needs no open cloud. It only forwards the filter string that
            // PointCloudUtility builds for readable formats.
            return PointCloudUtility.SupportedReadFileFormatsFilter();
        }

        /// <summary>
        /// Opens the files as point cloud
        /// </summary>
        public bool Open(List<string> files, bool enableFilterByFile)
        {
            var isSuccess = false;
            SLog.Info("Enter Open");

            // Every open first closes, also when no cloud is open, so cached counts, boxes,
            // metadata and buffers from the previous files, or from calls made without a cloud,
            // never leak into the new one.
            Close();

            try
            {
                // A copy of the caller's list is kept before conversion. PointCloudFiles therefore
                // holds the paths as given, for example an .las name, and not the .pci files made
                // from them.
                PointCloudFiles = new List<string>(files.Count);
                PointCloudFiles.AddRange(files);

                // Listed raw formats are converted to .pci next to their source and replaced by
                // that path. A file whose conversion fails is dropped, so the count checked below
                // can shrink, even to zero.
                files = HandleNonPointCloudFiles(files);

                // Several files are merged by writing a .pcg container and opening that. A single
                // file is opened directly, and an empty list opens nothing.
                if (files.Count > 1)
                {
                    if (enableFilterByFile)
                    {
                        // Only the multi-file branch adds a Filename category field. With one file
                        // there is no other source to tell points apart by.
                        files = CategoryInstance.AddCategoryFieldToFiles(files, "Filename");
                    }

                    // Every file is mapped to a null transform. The paths must be distinct,
                    // because ToDictionary throws ArgumentException on a duplicate key and nothing
                    // here catches it.
                    Dictionary<string, NVTransform> gpcFiles = files.ToDictionary(v => v, v => (NVTransform)null);
                    string pcgFile = "Final.pcg";
                    // The container is written under a relative name, so it lands in the current
                    // working directory. GetFullPath resolves against that same directory to log
                    // and open it.
                    var isCreated = CloudModuleUtility.CreatePcg(gpcFiles, pcgFile);
                    pcgFile = Path.GetFullPath(pcgFile);
                    if (isCreated)
                    {
                        // Relative references inside the container are rewritten before it is
                        // opened. If creation failed, Properties3D stays null and Open returns
                        // false.
                        CloudModuleUtility.UpdateRelativePathForPciFiles(pcgFile);
                        this.Properties3D = PointCloudUtility.Open(pcgFile);
                        SLog.Info("Pcg file is created at: " + Path.GetDirectoryName(pcgFile));
                    }
                    else
                    {
                        SLog.Fatal("Failed to create Pcg file");
                    }
                }
                else if (files.Count == 1)
                {
                    // A single .pcg is opened as is. The remaining lines swap the recorded file
                    // list for the files it references.
                    Properties3D = PointCloudUtility.Open(files[0]);

                    // get the filesnames of the individual pointcloud files as a list from gpc/pcg files to used in restore settings.
                    if (files[0].EndsWith(".pcg", true, null))
                    {
                        // This replaces the copy made at the top of the method, so for a .pcg
                        // input PointCloudFiles names the referenced files and not the .pcg
                        // itself.
                        PointCloudFiles = CloudModuleUtility.GetGpcReferencesFilepaths(files[0]);
                    }
                }
                else
                {
                    // Reached when the input was empty or every listed conversion failed.
                    // Properties3D stays null, so the method returns false.
                    SLog.Error("No point cloud files to open");
                }

                // Success means only that a Properties3D was obtained, whichever branch ran.
                isSuccess = Properties3D != null ? true : false;
            }
            catch (LicensingException exception)
            {
                SLog.Fatal(exception.Message);
                // Only licensing failures are translated, into the module's own LicenceException.
                // Any other exception from conversion, container creation or opening reaches the
                // caller unchanged.
                throw new LicenceException("Pce license file(Pce.Svensk.SDK.xml) is missing");
            }

            SLog.Info("Exit Open");
            return isSuccess;
        }

        /// <summary>
        /// Gets the point count of a pointcloud
        /// </summary>
        public long GetPointCount()
        {
            // long.MinValue marks "not read yet", because a real count is never negative. After
            // the first call the value is cached, even a 0 read while no cloud was open, until
            // Close restores the marker.
            if (long.MinValue == _noOfPointsInCloud)
            {
                SLog.Info("Enter GetPointCount");

                _noOfPointsInCloud = 0;

                if (Properties3D != null)
                {
                    var intrinsicmetadata = Properties3D.IntrinsicMetadata;

                    if (intrinsicmetadata != null)
                    {
                        // The record count comes from the intrinsic metadata, and 0 is used when
                        // that field is absent. A cloud with no metadata object also reports 0.
                        _noOfPointsInCloud = intrinsicmetadata.GetLongByName("Standard.Metadata.RecordCount", 0);
                    }

                    var filename = Path.GetFileName(Properties3D.Location.ToString());
                    SLog.Info("Point Count in " + filename + " is " + _noOfPointsInCloud.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    SLog.Error("Point cloud is not opened.");
                }

                SLog.Info("Exit GetPointCount");
            }

            return _noOfPointsInCloud;
        }

        /// <summary>
        /// Gets the index of user defined field
        /// </summary>
        public int GetIndexOfUserDefinedField()
        {
            if (int.MinValue == _indexOfUserDefinedField)
            {
                SLog.Info("Enter GetIndexOfUserDefinedField");

                // The result is cached the same way as the point count, with int.MinValue as the
                // unset marker. That includes the -1 that GetIndexOfField returns when no cloud is
                // open.
                _indexOfUserDefinedField = GetIndexOfField("UserDefined");

                SLog.Info("Exit GetIndexOfUserDefinedField");
            }

            return _indexOfUserDefinedField;
        }

        /// <summary>
        /// Gets the bounding box of a pointcloud
        /// </summary>
        public CMBoundingBox GetBoundingBox(bool isFilteredBoundingBoxRequested = false)
        {
            if (_boundingBox == null)
            {
                SLog.Info("Enter GetBoundingBox");

                // The box object is created and cached before any reading. When no cloud is open,
                // or the metadata lacks the bounding box field, the cache keeps a box whose Min
                // and Max were never set from the cloud, and later calls return it.
                _boundingBox = new CMBoundingBox();
                if (Properties3D != null)
                {
                    var intrinsicmetadata = Properties3D.IntrinsicMetadata;
                    var nvbbox = new NVBox3D();
                    if (intrinsicmetadata != null && intrinsicmetadata.HasNamedField("PointCloudEngine.Metadata.BoundingBox"))
                    {
                        // The engine stores the extent as an NVBox3D. Its corners are converted
                        // one by one into the module's CMPoint3D type.
                        nvbbox = (NVBox3D)intrinsicmetadata.GetValueByName("PointCloudEngine.Metadata.BoundingBox");
                        _boundingBox.Min = nvbbox.Min.NVDouble3DToCMPoint3D();
                        _boundingBox.Max = nvbbox.Max.NVDouble3DToCMPoint3D();
                    }
                }
                else
                {
                    SLog.Error("Point cloud is not opened.");
                }
            }

            // Filtering clips a copy, so the cached box keeps the full extent.
            var boundingBox = _boundingBox;
            if (isFilteredBoundingBoxRequested)
            {
                // The filter receives a new box built from the cached corners. Whatever it returns
                // is handed back for this call only, and the full-extent cache stays as it was.
                boundingBox = this.FilterInstance.GetFilteredBoundingBox(new CMBoundingBox(_boundingBox.Min, _boundingBox.Max));
            }

            SLog.Info("Exit GetBoundingBox");

            return boundingBox;
        }

        /// <summary>
        /// Gets the intrinsic metadata of a pointcloud
        /// </summary>
        public List<KeyValuePair<string, string>> GetIntrinsicMetadata()
        {
            if (_metadata == null)
            {
                SLog.Info("Enter GetIntrinsicMetadata");

                _metadata = new List<KeyValuePair<string, string>>();

                if (Properties3D != null)
                {
                    var intrinsicmetadata = Properties3D.IntrinsicMetadata;
                    if (intrinsicmetadata != null)
                    {
                        // The flattened list replaces the empty one assigned above. Without
                        // metadata the empty list stays cached until Close clears it.
                        _metadata = GetNamedValues(string.Empty, intrinsicmetadata);
                    }
                }
                else
                {
                    SLog.Error("Point cloud is not opened.");
                }

                SLog.Info("Exit GetIntrinsicMetadata");
            }

            return _metadata;
        }

        /// <summary>
        /// Gets the list of properties of a pointcloud
        /// </summary>
        public List<KeyValuePair<string, string>> GetProperties()
        {
            if (_propertyFields == null)
            {
                SLog.Info("Enter GetProperties");

                _propertyFields = new List<KeyValuePair<string, string>>();

                if (Properties3D != null)
                {
                    // Each pair is the field's name id and its type name, in the order the
                    // property type lists its fields.
                    _propertyFields = Properties3D.PropertyType.Fields.Select(
                        fd => new KeyValuePair<string, string>(fd.Name.Id, fd.Type.TypeName))
                        .ToList();
                }
                else
                {
                    SLog.Error("Point cloud is not opened.");
                }

                SLog.Info("Exit GetProperties");
            }

            return _propertyFields;
        }

        /// <summary>
        /// Gets the available color modes of a pointcloud
        /// </summary>
        public List<CMPointColorMode> GetAvailableColorModes()
        {
            // Built once per open cloud. When no cloud is open, an empty list is cached and
            // returned until Close clears it.
            if (_colorModes == null)
            {
                SLog.Info("Enter GetAvailableColorModes");

                _colorModes = new List<CMPointColorMode>();

                if (Properties3D != null)
                {
                    // Modes that need data are added only when the cloud carries the matching
                    // field. The order is always Color, Intensity, Source, ASPRS classification.
                    if (Properties3D.PropertyType.Fields.Contains(WellKnownFields.ColorProperty))
                    {
                        _colorModes.Add(CMPointColorMode.Color);
                    }

                    if (Properties3D.PropertyType.Fields.Contains(WellKnownFields.IntensityProperty))
                    {
                        _colorModes.Add(CMPointColorMode.Intensity);
                    }

                    // Source and ASPRS classification are checked against the field descriptions
                    // made in Initialize. Their Contains test therefore depends on those
                    // descriptions comparing equal to the cloud's own fields.
                    if (Properties3D.PropertyType.Fields.Contains(FilenameField))
                    {
                        _colorModes.Add(CMPointColorMode.Source);
                    }

                    if (Properties3D.PropertyType.Fields.Contains(ASPRSClassificationField))
                    {
                        _colorModes.Add(CMPointColorMode.ASPRSClassification);
                    }

                    // Height and Grayscale are offered for every open cloud and are always last.
                    // An open cloud with no optional fields therefore yields exactly these two
                    // modes.
                    _colorModes.Add(CMPointColorMode.Height);
                    _colorModes.Add(CMPointColorMode.Grayscale);
                }
                else
                {
                    SLog.Error("Point cloud is not opened.");
                }

                SLog.Info("Exit GetAvailableColorModes");
            }

            return _colorModes;
        }

        /// <summary>
        /// Gets the intensity bounds of a pointcloud
        /// </summary>
        public CMIntensityBounds GetIntensityBounds()
        {
            // A cache still equal to the default struct counts as unread. Close restores the
            // default to force a fresh read for the next cloud.
            if (_intensityBounds.Equals(default(CMIntensityBounds)))
            {
                SLog.Info("Enter GetIntensityBounds");

                _intensityBounds = new CMIntensityBounds();
                if (Properties3D != null)
                {
                    var intrinsicmetadata = Properties3D.IntrinsicMetadata;
                    if (intrinsicmetadata != null && intrinsicmetadata.HasNamedField("PointCloudEngine.Metadata.IntensityBounds"))
                    {
                        var intensitybounds = (NVBounds)intrinsicmetadata.GetValueByName("PointCloudEngine.Metadata.IntensityBounds");
                        if (intensitybounds != null)
                        {
                            // Index 0 holds the lower bound and index 1 the upper, both read as
                            // shorts. For example, stored bounds of 0 and 2047 give
                            // CMIntensityBounds(0, 2047).
                            var minshort = intensitybounds.GetShortByIndex(0);
                            var maxshort = intensitybounds.GetShortByIndex(1);
                            _intensityBounds = new CMIntensityBounds(minshort, maxshort);
                        }
                    }
                }
                else
                {
                    SLog.Error("Point cloud is not opened.");
                }

                SLog.Info("Exit GetIntensityBounds");
            }

            return _intensityBounds;
        }

        /// <summary>
        /// Saves the pointcloud as another file
        /// </summary>
        public bool SaveAs(
                        string location, 
                        bool saveCompleteFile = false,
                        bool includeOptionalFields = true, 
                        ICMProgressIndicator progress = null)
        {
            var isSucceeded = false;

            SLog.Info("Enter SaveAs");
            if (Properties3D != null)
            {
                if (progress != null)
                {
                    // The caller's indicator is reset to 0 before any work starts. The later
                    // progress updates come from the engine monitor.
                    progress.Update(0);
                }

                IVProgressMonitor monitor = null;
                // The field list is chosen before the try block. Without optional fields, only the
                // 3D location is written.
                var fieldDescriptions = GetWritableFields(location, includeOptionalFields);

                try
                {
                    // The whole cloud is written when asked, when no visualization manager exists,
                    // or when the manager has no filter. Only otherwise does a query built from
                    // the active filter limit which points are saved.
                    if (saveCompleteFile || VisualizationManager == null || VisualizationManager.HasFilter == false)
                    {
                        monitor = PointCloudUtility.SaveAs(Properties3D, fieldDescriptions, location).Monitor;
                    }
                    else
                    {
                        // An empty PointCloudQueryConstraint is passed, so the filter alone
                        // decides which points the query returns.
                        monitor = PointCloudUtility.SaveQueryAs(
                                                        PointCloudUtility.CreateQuery(
                                                                            Properties3D,
                                                                            VisualizationManager.Filter,
                                                                            new PointCloudQueryConstraint(),
                                                                            fieldDescriptions),
                                                        location).Monitor;
                    }

                    // The wait blocks until the engine finishes, forwarding progress meanwhile.
                    // The using block disposes the monitor even when waiting throws.
                    using (monitor)
                    {
                        CloudModuleUtility.AsyncWaitAndUpdateProgress(monitor, progress);
                    }

                    // Success is judged only by the target file existing once the wait returns. No
                    // result is read from the monitor.
                    if (File.Exists(location))
                    {
                        isSucceeded = true;
                    }
                }
                catch (Exception exception)
                {
                    // Any failure while saving is logged and reported as false instead of being
                    // thrown to the caller.
                    SLog.Fatal(exception.ToString());
                }
            }
            else
            {
                SLog.Error("Point cloud is not opened.");
            }

            SLog.Info("Exit SaveAs");

            return isSucceeded;
        }

        /// <summary>
        /// Closes the pointcloud
        /// </summary>
        public void Close()
        {
            SLog.Info("Enter Close");
            // Only an open cloud is released, but the cached values are reset every time, so that
            // values cached while no cloud was open never reach the next one. Close can be called
            // repeatedly, as Open and Exit do.
            if (Properties3D != null)
            {
                // The helpers are closed first, while the cloud and its visualization manager
                // still exist. Then the manager is disposed before the Properties3D it was created
                // from.
                CloseInstances();

                if (VisualizationManager != null)
                {
                    VisualizationManager.Dispose();
                    VisualizationManager = null;
                }

                Properties3D.Dispose();
                Properties3D = null;
            }

            HasColor = false;
            HasIntensity = false;

            // The sentinels written here are the same values the lazy getters test. Each of them
            // therefore re-reads its value from the next opened cloud.
            _noOfPointsInCloud = long.MinValue;
            _indexOfUserDefinedField = int.MinValue;
            _boundingBox = null;
            _intensityBounds = default(CMIntensityBounds);
            PointBufferCapacity = 0;

            // The list caches and buffers are set to null, not just emptied. The lazy getters test
            // for null, so they rebuild on the next call.
            UnInitializeCollections();

            SLog.Info("Exit Close");
        }

        /// <summary>
        /// Exits the pointcloud module
        /// </summary>
        public void Exit()
        {
            SLog.Info("Enter Exit");
            // Close runs first so the cloud and caches are released while the helpers are still
            // initialized. The helpers are then exited, and the engine services are shut down
            // last.
            Close();
            UnInitialize();
            PceServices.Terminate();
            SLog.Info("Exit Exit");
        }

        /// <summary>
        /// Creates the visualization manager
        /// </summary>
        internal void CreateVisualizationManager()
        {
            try
            {
                if (Properties3D != null)
                {
                    VisualizationManager = PointCloudUtility.CreateVisualizationManager(Properties3D);
                }
                else
                {
                    // This exception is not a DataManagementException, so it passes the catch
                    // below and reaches the caller as InvalidOperationException.
                    throw new InvalidOperationException("Point cloud is not opened.");
                }
            }
            catch (DataManagementException exception)
            {
                // A manager that was partly assigned before the engine failed is disposed and
                // cleared. Callers then see a null manager instead of a half-built one.
                if (VisualizationManager != null)
                {
                    VisualizationManager.Dispose();
                    VisualizationManager = null;
                }

                SLog.Fatal(exception.ToString());
                
                // Since at least 1 point cloud file not supporting visualization is passed, throwing exception.
                throw new NotSupportedException("Failed to create a visualization manager for the point cloud.");
            }

            // Color is requested whenever the cloud has it. HasColor records this for the
            // intensity check just below.
            if (Properties3D.PropertyType.Fields.Contains(WellKnownFields.ColorProperty))
            {
                VisualizationManager.RequestedPropertyTypes.Fields.Add(WellKnownFields.ColorProperty);
                HasColor = true;
            }

            // Intensity is requested for display only when there is no color. HasIntensity and the
            // cached bounds are still set whenever the field exists.
            if (Properties3D.PropertyType.Fields.Contains(WellKnownFields.IntensityProperty))
            {
                if (!HasColor)
                {
                    VisualizationManager.RequestedPropertyTypes.Fields.Add(WellKnownFields.IntensityProperty);
                }

                // Calling the getter here fills the intensity cache while the cloud is open, so
                // later callers get the stored bounds.
                this.GetIntensityBounds(); // It accesses the point cloud to get the intensity bounds.
                HasIntensity = true;
            }

            // The widest packing size among the requested fields sets how many points every buffer
            // can hold.
            var maxByteSize = int.MinValue;
            var requestedPropertyCount = VisualizationManager.RequestedPropertyTypes.Fields.Count;
            for (var i = 0; i < requestedPropertyCount; i++)
            {
                var bytePackingSize = VisualizationManager.RequestedPropertyTypes.Fields[i].Type.GetBytePackingSize();
                if (bytePackingSize > maxByteSize)
                {
                    maxByteSize = bytePackingSize;
                }
            }

            // Integer division gives a point count that fits the widest field in 84872 bytes. For
            // example, with requested sizes 12 and 4, the capacity is 84872 / 12 = 7072 points.
            PointBufferCapacity = 84872 / maxByteSize;
            // One buffer per requested field, in the same order, each sized capacity times its own
            // packing size. With the sizes above, that gives 84864 and 28288 bytes, so every
            // buffer holds the same 7072 points.
            FieldBuffers = new List<FieldBuffer>(requestedPropertyCount);
            for (var i = 0; i < requestedPropertyCount; i++)
            {
                FieldBuffers.Add(new FieldBuffer(
                                        new byte[PointBufferCapacity * VisualizationManager.RequestedPropertyTypes.Fields[i].Type.GetBytePackingSize()],
                                        0));
            }
        }

        /// <summary>
        /// This function gets the index of the field
        /// </summary>
        internal int GetIndexOfField(string fieldname)
        {
            var indexOfField = -1;
            if (Properties3D != null)
            {
                // With a cloud open, the index comes straight from the property type's name
                // lookup. Without one, the method logs and returns -1.
                indexOfField = Properties3D.PropertyType.GetIndexOfName(fieldname);
            }
            else
            {
                SLog.Error("Point cloud is not opened.");                
            }

            return indexOfField;
        }

        /// <summary>
        /// Initializes the category, renderer, converter, filter and cross section instances
        /// </summary>
        private void Initialize()
        {
            // Each helper is handed this object before any cloud is open. They must therefore work
            // with a PointCloud whose Properties3D is still null.
            CategoryInstance.Initialize(this);
            ConverterInstance.Initialize(this);
            FilterInstance.Initialize(this);
            RendererInstance.Initialize(this);
            XSectionInstance.Initialize(this);
            SimplificationInstance.Initialize(this);

            // These descriptions are made once per object and are not reset by Close.
            // GetAvailableColorModes compares the cloud's fields against them.
            UserDefinedField = CloudModuleUtility.CreateFieldDescription("UserDefined");
            FilenameField = CloudModuleUtility.CreateFieldDescription("Filename");
            ASPRSClassificationField = CloudModuleUtility.CreateFieldDescription("ASPRSClassification");
        }

        /// <summary>
        /// Closes the category, renderer, converter, filter and cross section instances
        /// </summary>
        private void CloseInstances()
        {
            // Every helper is closed in turn, each behind its own null check, so one missing
            // instance does not stop the rest. Exit follows the same pattern through UnInitialize.
            if (CategoryInstance != null)
            {
                CategoryInstance.Close();
            }

            if (ConverterInstance != null)
            {
                ConverterInstance.Close();
            }

            if (FilterInstance != null)
            {
                FilterInstance.Close();
            }

            if (RendererInstance != null)
            {
                RendererInstance.Close();
            }

            if (SimplificationInstance != null)
            {
                SimplificationInstance.Close();
            }

            if (XSectionInstance != null)
            {
                XSectionInstance.Close();
            }
        }

        /// <summary>
        /// Exits the category, renderer, converter, filter and cross section instances
        /// </summary>
        private void UnInitialize()
        {
            // Exit on the helpers is called only from Exit, after Close has already closed them.
            if (CategoryInstance != null)
            {
                CategoryInstance.Exit();
            }

            if (ConverterInstance != null)
            {
                ConverterInstance.Exit();
            }

            if (FilterInstance != null)
            {
                FilterInstance.Exit();
            }

            if (RendererInstance != null)
            {
                RendererInstance.Exit();
            }

            if (SimplificationInstance != null)
            {
                SimplificationInstance.Exit();
            }

            if (XSectionInstance != null)
            {
                XSectionInstance.Exit();
            }
        }

        /// <summary>
        /// UnInitialize the collections associated with the pointcloud
        /// </summary>
        private void UnInitializeCollections()
        {
            // Each cache is emptied and then set to null. Null is the marker that makes its getter
            // rebuild, or in the case of FieldBuffers, marks that CreateVisualizationManager must
            // run again.
            if (_metadata != null)
            {
                _metadata.Clear();
                _metadata = null;
            }

            if (_propertyFields != null)
            {
                _propertyFields.Clear();
                _propertyFields = null;
            }

            if (_colorModes != null)
            {
                _colorModes.Clear();
                _colorModes = null;
            }

            if (FieldBuffers != null)
            {
                FieldBuffers.Clear();
                FieldBuffers = null;
            }

            if (PointCloudFiles != null)
            {
                PointCloudFiles.Clear();
                PointCloudFiles = null;
            }
        }

        /// <summary>
        /// Converts the non point cloud files into pci files
        /// </summary>
        private static List<string> HandleNonPointCloudFiles(List<string> fileNames)
        {
            // The result keeps the input order, and converted files take the place of their
            // sources.
            var result = new List<string>(fileNames.Count);
            foreach (var file in fileNames)
            {
                // Extensions are matched ignoring case, using the current culture because the
                // culture argument is null. For example, "scan.LAS" is converted, while .pcg, .pci
                // and unlisted formats pass through unchanged.
                if (file.EndsWith(".geo", true, null)
                    || file.EndsWith(".las", true, null)
                    || file.EndsWith(".e57", true, null)
                    || file.EndsWith(".sdb", true, null)
                    || file.EndsWith(".xyz", true, null)
                    || file.EndsWith(".yxz", true, null)
                    || file.EndsWith(".asc", true, null)
                    || file.EndsWith(".gdm", true, null))
                {
                    var folder = Path.GetDirectoryName(file);
                    if (PointCloudConverter.Convert(file, folder, null))
                    {
                        var filename = Path.GetFileName(file);
                        // The output path is rebuilt as folder plus name with the extension
                        // replaced by .pci, so it must match where the converter writes.
                        var outputFilename = Path.Combine(folder, Path.ChangeExtension(filename, ".pci"));
                        result.Add(outputFilename);
                    }
                }
                else
                {
                    // Files that need no conversion are added unchanged, including names whose
                    // extension the engine cannot read.
                    result.Add(file);
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the metadata as key value pair of pointcloud
        /// </summary>
        private List<KeyValuePair<string, string>> GetNamedValues(string prefix, INamedValues namedValues)
        {
            // The named values are flattened into display rows in field order. A nested group
            // contributes a header row followed by its own rows.
            var keyValuePairs = new List<KeyValuePair<string, string>>(namedValues.TypeInfo.Fields.Count);
            for (var i = 0; i < namedValues.TypeInfo.Fields.Count; i++)
            {
                var value = namedValues.GetValueByIndex(i);

                // The prefix is put in front of every name. It is empty at the top level and six
                // spaces for nested entries.
                var name = prefix + namedValues.TypeInfo.Fields[i].Name.Id;
                // Exact type comparisons are used here, so a subclass of these vector types falls
                // through to the ToString branch at the end.
                if (value.GetType() == typeof(NVBox3D))
                {
                    var valueBox3D = (NVBox3D)value;
                    var element = string.Format(CultureInfo.InvariantCulture,
                        "Min[X:{0},Y:{1},Z:{2}], Max[X:{3},Y:{4},Z:{5}]",
                        valueBox3D.Min.X, valueBox3D.Min.Y, valueBox3D.Min.Z, valueBox3D.Max.X, valueBox3D.Max.Y, valueBox3D.Max.Z);
                    keyValuePairs.Add(new KeyValuePair<string, string>(name, element));
                }
                else if (value.GetType() == typeof(NVDouble3D))
                {
                    var valueDouble3D = (NVDouble3D)value;
                    var element = string.Format(CultureInfo.InvariantCulture,
                        "[X:{0},Y:{1},Z:{2}]", valueDouble3D.X, valueDouble3D.Y, valueDouble3D.Z);
                    keyValuePairs.Add(new KeyValuePair<string, string>(name, element));
                }
                else if (value.GetType() == typeof(NVDouble2D))
                {
                    var valueDouble2D = (NVDouble2D)value;
                    var element = string.Format(CultureInfo.InvariantCulture,
                        "[X:{0},Y:{1}]", valueDouble2D.X, valueDouble2D.Y);
                    keyValuePairs.Add(new KeyValuePair<string, string>(name, element));
                }
                else if (typeof(NVNamedValues).IsAssignableFrom(value.GetType()))
                {
                    // The group's own row has a single space as its value, and its children follow
                    // with the six-space prefix. For example, a group "Scan" holding "Count" = 5
                    // gives ("Scan", " ") and then ("      Count", "5").
                    var valueNVNamedValues = (NVNamedValues)value;
                    keyValuePairs.Add(new KeyValuePair<string, string>(name, " "));
                    // The literal prefix is passed instead of prefix plus padding, so deeper
                    // nesting levels are indented the same six spaces as the first.
                    var nestedKeyValuePairs = GetNamedValues("      ", valueNVNamedValues);
                    if (nestedKeyValuePairs.Count > 0)
                    {
                        keyValuePairs.AddRange(nestedKeyValuePairs);
                    }
                }
                else
                {
                    // All other value types are shown by their own ToString, which is not bound to
                    // the invariant culture used by the formats above.
                    keyValuePairs.Add(new KeyValuePair<string, string>(name, value.ToString()));
                }
            }

            return keyValuePairs;
        }

        /// <summary>
        /// Gets the list of writable fields
        /// </summary> 
        private IList<FieldDescription> GetWritableFields(string location, bool includeOptionalFields)
        {
            IList<FieldDescription> list = null;

            if (Properties3D != null)
            {
                list = new List<FieldDescription>();
                // With optional fields, every field of the cloud is written in its own order.
                if (includeOptionalFields)
                {
                    foreach (var fieldDescription in Properties3D.PropertyType.Fields)
                    {
                        list.Add(fieldDescription);
                    }
                }
                else
                {
                    // Without optional fields, only the 3D location is written, so the saved file
                    // keeps point positions alone.
                    list.Add(WellKnownFields.Location3DProperty);
                }
            }
            else
            {
                SLog.Error("Point cloud is not opened.");                
                // With no open cloud, an empty list is returned instead of null. SaveAs checks for
                // an open cloud before calling this.
                list = new List<FieldDescription>(0);
            }

            return list;
        }
    }
}
