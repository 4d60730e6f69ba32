using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Taldavex.CloudModule.DataHolders;
using Taldavex.CloudModule.Interfaces;
using Taldavex.CloudModule.PointCloud.Exceptions;
using Taldavex.CloudModule.Utilities;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.Geometry;
using LeicaGeosystems.LinearAlgebra;
using LeicaGeosystems.PointCloudEngine;
using LeicaGeosystems.PointCloudEngine.PointClouds;
using LeicaGeosystems.PointCloudEngine.PointClouds.Visualization;
using log4net;
using Camera = LeicaGeosystems.Geometry.Camera;
using System.Globalization;


namespace Taldavex.CloudModule.PointCloud
{
    /// <summary>
    /// Provides mechanisms to set the camera position and calculate the list of all points that can be displayed given the <see cref="CameraParameters" /> and other constraints.
    /// This is a singleton class.
    /// </summary>
    public sealed partial class PointCloudRenderer
    {
        private static readonly ILog SLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static PointCloudRenderer _sPointCloudRenderer;
        private Task _readBlocksTask;
        private PointCloud _pointCloudInstance;
        private CancellationTokenSource _readBlocksCancellationTokenSource;
        private IVisualizationConstraints _visualizationConstraints;
        private List<CMRgb> _colorsForSourceMode;
        private List<double> _identityMatrix;
        private CMRgb _defaultColor;
        private short _minIntensity;
        private short _maxIntensity;
        private double _scale;
        private bool _isColorRequested;
        private bool _isIntensityRequested;
        private bool _isSourceRequested;
        private bool _isClassificationRequested;
        private bool _isHeightRequested;
        private readonly object _locker = new object();

        private delegate void ReadFromFieldBuffers(int offset, int records, List<double> transformations);
        private ReadFromFieldBuffers ReadPoints;

        /// <summary>
        /// Event that is raised when a set of points that are read as a result of calling SetCamera is ready. This callback function will receive a list of points and if there are more points to follow.
        /// </summary>
        public event PointCloudDataEventHandler DataLoaded;


        /// <summary>
        /// Constructor.
        /// </summary>
        private PointCloudRenderer()
        {
            _identityMatrix = new List<double> { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
            _defaultColor = PointCloudConstants.SDefaultColor;
        }

        /// <summary>
        /// Method to get the instance of the <see cref="PointCloudRenderer" /> class.
        /// </summary>
        /// 
        /// <returns>Single instance of the class.</returns>
        public static PointCloudRenderer Instance
        {
            get
            {
                // Creation is not locked, so the first access should come from a single thread.
                if (_sPointCloudRenderer == null)
                {
                    _sPointCloudRenderer = new PointCloudRenderer();
                }

                return _sPointCloudRenderer;
            }
        }

        /// <summary>
        /// Get/Set default color for the default color mode.
        /// </summary>
        /// <returns>Default color.</returns>
        public CMRgb DefaultColorForColorMode
        {
            get
            {
                return _defaultColor;
            }

            set
            {
                _defaultColor = value;
            }
        }

        /// <summary>
        /// Get color schema for the source mode. 
        /// </summary>
        internal List<CMRgb> ColorsForSourceMode
        {
            get
            {
                if (_colorsForSourceMode == null)
                {
                    _colorsForSourceMode = new List<CMRgb>(6);
                    _colorsForSourceMode.Add(new CMRgb { Red = 0, Green = 0, Blue = 255 });
                    _colorsForSourceMode.Add(new CMRgb { Red = 0, Green = 255, Blue = 255 });
                    _colorsForSourceMode.Add(new CMRgb { Red = 0, Green = 255, Blue = 0 });
                    _colorsForSourceMode.Add(new CMRgb { Red = 255, Green = 165, Blue = 0 });
                    _colorsForSourceMode.Add(new CMRgb { Red = 255, Green = 0, Blue = 255 });
                    _colorsForSourceMode.Add(new CMRgb { Red = 255, Green = 0, Blue = 0 });
                }

                return _colorsForSourceMode;
            }
        }

        /// <summary>
        /// Get or set <see cref="PointCloudCamera"/> which encapsulates the API <see cref="Camera"/>.
        /// </summary>
        internal PointCloudCamera CloudModuleCamera { get; set; }

        /// <summary>
        /// Get/Set the list of the <see cref="CMPointData"/> calculated as a result of calling SetCamera.
        /// </summary>
        internal List<CMPointData> PointCloudPoints { get; set; }

        /// <summary>
        /// Get or set color ranges for <see cref="CMPointColorMode.Height"/> color schema.
        /// </summary>
        internal List<CMRgbHeightRange> ColorRanges { get; set; }

        /// <summary>
        /// Get or set flag to determine the color of the point.
        /// </summary>
        internal bool IsGrayscale { get; set; }

        /// <summary>
        /// Get/Set color schema for the <see cref="CMPointColorMode.ASPRSClassification"/> color mode.
        /// </summary>
        internal List<CMRgb> ASPRSClassificationColors { get; set; }

        /// <summary>
        /// Get or set visualization manager instance.
        /// </summary>
        internal IVisualizationManagerCacheable VisualizationManagerCacheable { get; set; }

        /// <summary>
        /// Gets or sets the list of the all the blocks that are visible from the current camera position.
        /// </summary>
        internal List<IList<byte>> BlockIds { get; set; }

        /// <summary>
        /// Method to initialize before calling SetCamera() method.
        /// </summary>
        /// 
        /// <param name="pointCloudInstance"><see cref="PointCloud"/> object which is returned after opening a point cloud file in <see cref="PointCloudManager"/>.</param>
        public void Initialize(PointCloud pointCloudInstance)
        {
            _pointCloudInstance = pointCloudInstance;
        }
        
        /// <summary>
        /// Method to free all the resources used by PointCloudRenderer.
        /// </summary>
        internal void Close()
        {
            // Cancel the reading of blocks first
            AbortSetCamera();

            if (CloudModuleCamera != null)
            {
                CloudModuleCamera = null;
            }

            if (PointCloudPoints != null)
            {
                PointCloudPoints.Clear();
                PointCloudPoints = null;
            }

            if (VisualizationManagerCacheable != null)
            {
                VisualizationManagerCacheable.Dispose();
                VisualizationManagerCacheable = null;
            }

            if (_readBlocksTask != null)
            {
                _readBlocksTask.Dispose();
                _readBlocksTask = null;
            }

            if (_readBlocksCancellationTokenSource != null)
            {
                _readBlocksCancellationTokenSource.Dispose();
                _readBlocksCancellationTokenSource = null;
            }

            if (BlockIds != null)
            {
                BlockIds.Clear();
                BlockIds = null;
            }

            if (ASPRSClassificationColors != null)
            {
                ASPRSClassificationColors.Clear();
                ASPRSClassificationColors = null;
            }

            if (ColorRanges != null)
            {
                ColorRanges.Clear();
                ColorRanges = null;
            }

            _minIntensity = _maxIntensity = 0;
            IsGrayscale = _isHeightRequested = false;
            _scale = 0;
            _isColorRequested = _isSourceRequested = _isIntensityRequested = _isClassificationRequested = false;
            _defaultColor = PointCloudConstants.SDefaultColor;
        }

        /// <summary>
        /// Method to release the resources before exiting the application.
        /// </summary>
        internal void Exit()
        {
            Close();

            _identityMatrix = null;
            _pointCloudInstance = null;
            _colorsForSourceMode = null;
            DataLoaded = null;
            // Dropping the singleton lets the next Instance access build a fresh renderer.
            _sPointCloudRenderer = null;
        }

        /// <summary>
        /// Method to get the list of points to be displayed as a result of the current position of the camera.
        /// User may pass his own implementation of the <see cref="ICMProgressIndicator"/> to retrieve the progress of loading points.
        /// </summary>
        /// 
        /// <param name="camPara">A Parameter that encapsulates position of the camera.</param>
        /// <param name="horizontalResolution">Horizontal resolution of the screen which will present the points.</param>
        /// <param name="verticalResolution">Vertical resolution of the screen which will present the points.</param>
        /// <param name="progress">User may pass an instance of a class which implements <see cref="ICMProgressIndicator"/> to get the progress of reading points.</param>
        public void SetCamera(CameraParameters camPara, int horizontalResolution, int verticalResolution, ICMProgressIndicator progress = null)
        {
            SLog.Info("Enter SetCamera");

            if (_pointCloudInstance != null)
            {
                // Points are delivered only through DataLoaded, so without a subscriber the
                // background work would have nowhere to send them.
                if (DataLoaded == null)
                {
                    throw new ObjectNullReferenceException("DataLoaded is NULL. Register a callback to DataLoaded before calling SetCamera.");
                }
                
                // A non-null BlockIds means a previous SetCamera is still streaming. The new call
                // is dropped rather than queued; call AbortSetCamera first to replace it.
                if (BlockIds != null)
                {
                    SLog.Warn("SetCamera is called before the previous SetCamera function has completed its operation.");
                    SLog.Info("Exit SetCamera");
                    return;
                }

                var eyePt = new Point3D(camPara.EyePoint.X, camPara.EyePoint.Y, camPara.EyePoint.Z);
                var targetPt = new Point3D(camPara.TargetPoint.X, camPara.TargetPoint.Y, camPara.TargetPoint.Z);
                var upVector = new Vector3D(camPara.UpVector.X, camPara.UpVector.Y, camPara.UpVector.Z);
                
                var cam = new Camera(eyePt, targetPt, upVector, horizontalResolution, verticalResolution)
                              {
                                  IsOrthographic = camPara.IsOrthographic,
                                  FieldOfView = camPara.FieldOfView
                              };
                CloudModuleCamera = new PointCloudCamera(cam);
                
                if (_pointCloudInstance.VisualizationManager == null)
                {
                    _pointCloudInstance.CreateVisualizationManager();
                }
                _isColorRequested = _pointCloudInstance.VisualizationManager.RequestedPropertyTypes.Fields.Contains(WellKnownFields.ColorProperty);
                _isIntensityRequested = _pointCloudInstance.VisualizationManager.RequestedPropertyTypes.Fields.Contains(WellKnownFields.IntensityProperty);
                if (_isIntensityRequested)
                {
                    var intensityBounds = _pointCloudInstance.GetIntensityBounds();
                    _minIntensity = intensityBounds.MinIntensity;
                    _maxIntensity = intensityBounds.MaxIntensity;
                    // When every point has the same intensity, the scale is left unchanged so
                    // there is no division by zero. The private GetRgbFromIntensity then falls
                    // back to the default colour only when _scale is 0.
                    if (_maxIntensity != _minIntensity)
                    {
                        // Maps the intensity range onto 0..4 for the HSV conversion. For example,
                        // with min 0 and max 1000 the scale is 0.004, so intensity 500 maps to
                        // 2.0.
                        _scale = 4.0 / (_maxIntensity - _minIntensity);
                    }
                }
                _isSourceRequested = _pointCloudInstance.VisualizationManager.RequestedPropertyTypes.Fields.Contains(_pointCloudInstance.FilenameField);
                _isClassificationRequested = _pointCloudInstance.VisualizationManager.RequestedPropertyTypes.Fields.Contains(_pointCloudInstance.ASPRSClassificationField);
                if (_isClassificationRequested)
                {
                    // ASPRS mode needs a colour table indexed by class number. Without one,
                    // SetCamera returns before any reading starts.
                    if (ASPRSClassificationColors == null || ASPRSClassificationColors.Count == 0)
                    {
                        SLog.Warn("Please set color schema for the ASPRS classified points");
                        SLog.Info("Exit SetCamera");
                        return;
                    }
                }

                // Must run after the request flags above are set, because the choice of reader is
                // made from those flags.
                SelectReadPoints();

                _visualizationConstraints = new VisualizationConstraints
                                               {
                                                   MaxDisplayPointCount = Utilities.RenderingConstraints.VisualizationConstraints.MaxDisplayPointLimit,
                                                   MaxLoadPointCount = Utilities.RenderingConstraints.VisualizationConstraints.MaxLoadPointLimit,
                                                   MaxRenderError = Utilities.RenderingConstraints.VisualizationConstraints.RenderError
                                               };

                VisualizationManagerCacheable = _pointCloudInstance.VisualizationManager as IVisualizationManagerCacheable;
                if (VisualizationManagerCacheable != null)
                {
                    // Captured before OnChangeCamera so the background task can detect when the
                    // monitor has been replaced.
                    var oldMonitor = VisualizationManagerCacheable.PinningProgressMonitor;
                    VisualizationManagerCacheable.OnChangeCamera(CloudModuleCamera, _visualizationConstraints);
                    
                    BlockIds = new List<IList<byte>>();
                    _readBlocksCancellationTokenSource = new CancellationTokenSource();
                    
                    // The cancellation token source is passed only as the task's state object, not
                    // as its cancellation token. Cancellation is therefore observed solely by the
                    // polling inside ReadBlocksDataAndSendPoints.
                    _readBlocksTask = Task.Factory.StartNew(delegate(object args)
                                                                {
                                                                    try
                                                                    {
                                                                        ReadBlockIdsAndSendPoints(oldMonitor, progress);
                                                                    }
                                                                    catch (Exception)
                                                                    {
                                                                        // A failed read still frees SetCamera and ends with an
                                                                        // empty last batch; the fault is logged by the wait.
                                                                        PointCloudPoints?.Clear();
                                                                        BlockIds = null;
                                                                        DataLoaded(this, new DataPointEventArgs { data = new List<CMPointData>(0), isLast = true });
                                                                        throw;
                                                                    }
                                                                }, _readBlocksCancellationTokenSource);
                }
                else
                {
                    SLog.Error("VisualizationManager Cacheable is null");
                }

            }
            else
            {
                SLog.Error("point cloud is not opened.");
            }

            SLog.Info("Exit SetCamera.");
        }

        /// <summary>
        /// Method to abort <see cref="SetCamera"/>.
        /// </summary>
        public void AbortSetCamera()
        {
            SLog.Info("Enter AbortSetCamera.");

            // Cancelling an already-cancelled source is skipped. The wait that follows still runs
            // either way.
            if (_readBlocksCancellationTokenSource != null && !_readBlocksCancellationTokenSource.IsCancellationRequested)
            {
                _readBlocksCancellationTokenSource.Cancel();
            }

            // Blocks the caller until the background read has finished. A DataLoaded handler that
            // calls this would wait on its own task.
            WaitForSetCameraToFinish();
            
            SLog.Info("Exit AbortSetCamera.");
        }

        /// <summary>
        /// Method to get the position of the camera based on the rotation values given by the user, such as, whether to use orthographic mode or not.
        /// </summary>
        /// 
        /// <param name="rotateVertical">Vertical angle in degrees.</param>
        /// <param name="rotateHorizontal">Horizontal angle in degrees.</param>
        /// <param name="zoomFact">Zoom factor.</param>
        /// <param name="panValueX">Panning in horizonal direction.</param>
        /// <param name="panValueY">Panning in vertical direction.</param>
        /// <param name="isOrthographic">true if orthographic mode needs to be set for camera, false otherwise.</param>
        /// 
        /// <returns><see cref="CameraParameters"/> object which encapsulates camera parameters.</returns>
        public CameraParameters GetCameraParameters(double rotateVertical, double rotateHorizontal, double zoomFact, double panValueX, double panValueY, bool isOrthographic)
        {
            SLog.Info("Enter GetCameraParameters.");

            var cameraParameters = new CameraParameters();

            if (_pointCloudInstance != null)
            {
                //Get the bounding box for the point cloud given as input
                CMBoundingBox bbox = _pointCloudInstance.GetBoundingBox(false);

                //Get the maximum of the difference between the corresponding values along all axis in the minimum and maximum points of the bounding box
                double maxDistance = Math.Max(Math.Max(Math.Abs(bbox.Min.X - bbox.Max.X), Math.Abs(bbox.Min.Y - bbox.Max.Y)), Math.Max(Math.Abs(bbox.Min.X - bbox.Max.X), Math.Abs(bbox.Min.Z - bbox.Max.Z))) * 2.0;

                //Get field of view considering zoom factor
                double fieldOfView = 40.0 * zoomFact;

                // Vertical is the polar angle from +Z and horizontal is the azimuth in the XY
                // plane. For example, vertical 0 puts the eye straight above the centre.
                var verticalRadians = rotateVertical * Math.PI / 180.0;
                var horizontalRadians = rotateHorizontal * Math.PI / 180.0;
                
                //Calculate 3D point for eyepoint
                var eyePoint = new CMPoint3D
                {
                    X = maxDistance * Math.Cos(horizontalRadians) * Math.Sin(verticalRadians) + (bbox.Min.X + bbox.Max.X) / 2.0,
                    Y = maxDistance * Math.Sin(verticalRadians) * Math.Sin(horizontalRadians) + (bbox.Min.Y + bbox.Max.Y) / 2.0,
                    Z = maxDistance * Math.Cos(verticalRadians) + (bbox.Min.Z + bbox.Max.Z) / 2.0
                };

                //Calculate 3D point for targetpoint
                var targetPoint = new CMPoint3D
                {
                    X = (bbox.Min.X + bbox.Max.X) / 2.0,
                    Y = (bbox.Min.Y + bbox.Max.Y) / 2.0,
                    Z = (bbox.Min.Z + bbox.Max.Z) / 2.0
                };

                //Calculate the cross product and form up vector for the camera parameters
                var upVector = new CMPoint3D
                {
                    X = -Math.Cos(horizontalRadians) * Math.Cos(verticalRadians),
                    Y = -Math.Sin(horizontalRadians) * Math.Cos(verticalRadians),
                    Z = Math.Sin(verticalRadians)
                };

                var toTarget = new CMPoint3D { X = targetPoint.X - eyePoint.X, Y = targetPoint.Y - eyePoint.Y, Z = targetPoint.Z - eyePoint.Z };

                //Calculate pan if value is non zero
                if (0 != panValueX)
                {
                    // The pan axis is perpendicular to both the view direction and the up vector,
                    // so horizontal panning moves sideways on screen.
                    var cross = CloudModuleUtility.Normalize(CloudModuleUtility.Cross(toTarget, upVector));

                    // Each component is scaled by the box extent along its own axis. A pan value
                    // of 1 therefore moves roughly one box width in that direction, and eye and
                    // target move together so the view direction is preserved.
                    eyePoint.X = eyePoint.X + cross.X * panValueX * Math.Abs(bbox.Min.X - bbox.Max.X);
                    eyePoint.Y = eyePoint.Y + cross.Y * panValueX * Math.Abs(bbox.Min.Y - bbox.Max.Y);
                    eyePoint.Z = eyePoint.Z + cross.Z * panValueX * Math.Abs(bbox.Min.Z - bbox.Max.Z);

                    targetPoint.X = targetPoint.X + cross.X * panValueX * Math.Abs(bbox.Min.X - bbox.Max.X);
                    targetPoint.Y = targetPoint.Y + cross.Y * panValueX * Math.Abs(bbox.Min.Y - bbox.Max.Y);
                    targetPoint.Z = targetPoint.Z + cross.Z * panValueX * Math.Abs(bbox.Min.Z - bbox.Max.Z);
                }

                //Calculate pan in y direction. Eyepoint and target point are moved by the same distance 
                if (0 != panValueY)
                {
                    eyePoint.X = eyePoint.X + upVector.X * panValueY * Math.Abs(bbox.Min.X - bbox.Max.X);
                    eyePoint.Y = eyePoint.Y + upVector.Y * panValueY * Math.Abs(bbox.Min.Y - bbox.Max.Y);
                    eyePoint.Z = eyePoint.Z + upVector.Z * panValueY * Math.Abs(bbox.Min.Z - bbox.Max.Z);

                    targetPoint.X = targetPoint.X + upVector.X * panValueY * Math.Abs(bbox.Min.X - bbox.Max.X);
                    targetPoint.Y = targetPoint.Y + upVector.Y * panValueY * Math.Abs(bbox.Min.Y - bbox.Max.Y);
                    targetPoint.Z = targetPoint.Z + upVector.Z * panValueY * Math.Abs(bbox.Min.Z - bbox.Max.Z);
                }

                //Set the calculated values to CameraParameters
                cameraParameters.EyePoint = eyePoint;
                cameraParameters.TargetPoint = targetPoint;
                cameraParameters.UpVector = upVector;
                cameraParameters.FieldOfView = fieldOfView;
                cameraParameters.IsOrthographic = isOrthographic;
            }
            else
            {
                SLog.Error("Point cloud is not opened.");
            }

            SLog.Info("Exit GetCameraParameters.");

            return cameraParameters;
        }

        /// <summary>
        /// To set color schema for the <see cref="CMPointColorMode.Height"/> color schema.
        /// </summary>
        /// 
        /// <param name="heightColors">List of <see cref="CMRgbHeight"/> that represents different colors at various heights along the Z axis.</param>
        /// <param name="useHeight">True if height value needs to be used for the color mode, false if height field of the point is to be used.</param>
        /// <param name="useGradient">True to use gradient method (maximum 50 gradient rings will be used), false if single colors are to be used in between the given color ranges.</param>
        public void SetColorSchemeForHeights(List<CMRgbHeight> heightColors, bool useHeight, bool useGradient)
        {
            SLog.Info("Enter SetColorSchemeForHeights");

            // There is no null check on the point cloud here, so this call requires Initialize to
            // have been called with an open cloud.
            CMBoundingBox boundingBox = _pointCloudInstance.GetBoundingBox(false);
            if (null != heightColors && heightColors.Count > 0)
            {
                ColorRanges = new List<CMRgbHeightRange>();
                var minHeight = boundingBox.Min.Z;
                // The 0.002 margin lifts the top of the range above the highest point. Because
                // range tests use Height < MaxHeight, this keeps the topmost points inside a band.
                var maxHeight = boundingBox.Max.Z + 0.002;
                // Works on a copy because the helper functions sort or rebuild the list. The
                // caller's list keeps its order.
                var tempHeightColors = heightColors.Take(heightColors.Count).ToList();
                if (useHeight)
                {
                    tempHeightColors = FindValidColorHeightsWithHeight(tempHeightColors, maxHeight, minHeight);
                }
                else
                {
                    tempHeightColors = FindValidColorHeightsWithoutHeight(tempHeightColors, useGradient, maxHeight, minHeight);
                }
                FindColorRanges(tempHeightColors, useGradient, useHeight);
            }
            else
            {
                SLog.Info("The number of colors is zero");
            }

            SLog.Info("Exit SetColorSchemeForHeights");
        }

        /// <summary>
        /// Method to set the color schema for the <see cref="CMPointColorMode.Height"/> color mode.
        /// </summary>
        /// 
        /// <param name="colorMode">Enum that represents different color mode that can be set for a point.</param>
        public void SetColorMapping(CMPointColorMode colorMode)
        {
            SLog.Info("Enter SetColorMapping.");

            if (_pointCloudInstance != null)
            {
                if (_pointCloudInstance.VisualizationManager == null)
                {
                    _pointCloudInstance.CreateVisualizationManager();
                }
                IsGrayscale = false;
                _isHeightRequested = false;
                FieldDescription requestedField = null;

                switch (colorMode)
                {
                    case CMPointColorMode.Color:
                        if (_pointCloudInstance.HasColor)
                        {
                            requestedField = WellKnownFields.ColorProperty;
                        }
                        break;

                    case CMPointColorMode.Intensity:
                        if (_pointCloudInstance.HasIntensity)
                        {
                            requestedField = WellKnownFields.IntensityProperty;
                        }
                        break;

                    case CMPointColorMode.Grayscale:
                        IsGrayscale = true;
                        if (_pointCloudInstance.HasColor)
                        {
                            requestedField = WellKnownFields.ColorProperty;
                        }
                        else if (_pointCloudInstance.HasIntensity)
                        {
                            requestedField = WellKnownFields.IntensityProperty;
                        }
                        break;

                    case CMPointColorMode.Height:
                        _isHeightRequested = true;
                        break;

                    case CMPointColorMode.Source:
                        // A field index greater than 0 is treated as present. Index 0 is not
                        // accepted here.
                        if (_pointCloudInstance.GetIndexOfField("Filename") > 0)
                        {
                            requestedField = _pointCloudInstance.FilenameField;
                        }
                        break;

                    case CMPointColorMode.ASPRSClassification:
                        if (_pointCloudInstance.GetIndexOfField("ASPRSClassification") > 0)
                        {
                            requestedField = _pointCloudInstance.ASPRSClassificationField;
                        }
                        break;
                }

                IList<FieldDescription> requestedFields;
                if (requestedField != null)
                {
                    requestedFields = new List<FieldDescription>
                                                      {
                                                           WellKnownFields.Location3DProperty,
                                                          requestedField
                                                     };
                }
                else
                {
                    requestedFields = new List<FieldDescription>
                                                      {
                                                          WellKnownFields.Location3DProperty
                                                     };
                }
                // The location field is always requested first, with at most one colour-related
                // field after it. The readers depend on this field order.
                _pointCloudInstance.VisualizationManager.RequestedPropertyTypes.Fields = requestedFields;
                var fieldBufferCount = _pointCloudInstance.VisualizationManager.RequestedPropertyTypes.Fields.Count;
                if (_pointCloudInstance.FieldBuffers != null)
                {
                    _pointCloudInstance.FieldBuffers.Clear();
                }
                // Allocates one buffer per requested field, sized for PointBufferCapacity points
                // of that field's packed size. Each stream read fills at most that many points.
                for (var i = 0; i < fieldBufferCount; i++)
                {
                    _pointCloudInstance.FieldBuffers.Add(new FieldBuffer(new byte[_pointCloudInstance.PointBufferCapacity * _pointCloudInstance.VisualizationManager.RequestedPropertyTypes.Fields[i].Type.GetBytePackingSize()], 0));
                }
            }
            else
            {
                SLog.Error("Point cloud is not opened.");
            }
            SLog.Info("Exit SetColorMapping.");
        }
        
        /// <summary>
        /// Method to set the color schema for the <see cref="CMPointColorMode.ASPRSClassification"/> color mode.
        /// </summary>
        /// 
        /// <param name="colorsForASPRSClassification">List of <see cref="CMRgb"/> representing colors for each ASPRS classification value. The index in this vector represents the ASPRS class number, and the stored <see cref="CMRgb"/> structure represents the color value associated with it</param>.
        public void SetColorSchemeForASPRSClassification(List<CMRgb> colorsForASPRSClassification)
        {
            SLog.Info("Enter SetColorSchemeForASPRSClassification");

            ASPRSClassificationColors = colorsForASPRSClassification;

            SLog.Info("Exit SetColorSchemeForASPRSClassification");
        }

        /// <summary>
        /// Method to get color schema for the source mode. Filenames will be mapped to the color returned by this method.
        /// </summary>
        /// 
        /// <returns><see cref="Dictionary{TKey,TValue}"/> which has filename as key and <see cref="CMRgb"/> as value.</returns>
        public Dictionary<string, CMRgb> GetColorSchemeForSourceMode()
        {
            SLog.Info("Enter GetColorSchemeForSourceMode");

            var sourceColors = new Dictionary<string, CMRgb>(0);

            if (_pointCloudInstance.Properties3D != null)
            {
                if (_pointCloudInstance.GetIndexOfField("Filename") > 0)
                {
                    var filenameList = _pointCloudInstance.PointCloudFiles;
                    var colorCount = ColorsForSourceMode.Count;

                    for (int i = 0, j = filenameList.Count; i < j; i++)
                    {
                        // Colours are assigned by file index and cycle through the six colours, so
                        // the seventh file reuses the first colour. Of files sharing a name in
                        // different folders, the first gives the name its colour.
                        sourceColors.TryAdd(Path.GetFileName(filenameList[i]), ColorsForSourceMode[i % colorCount]);
                    }
                }
                else
                {
                    var warningMessage = string.Format("{0} {1}"
                                    , "Filename category is not created for the point cloud group"
                                    , _pointCloudInstance.Properties3D.Location.ToString());
                    SLog.Warn(warningMessage);
                }
            }
            else
            {
                SLog.Error("Point cloud group file is not opened");
            }

            SLog.Info("Exit GetColorSchemeForSourceMode");

            return sourceColors;
        }

        /// <summary>
        /// Method to get the RGB color mapped to a given intensity value.
        /// </summary>
        /// 
        /// <param name="intensity">Input intensity to be converted to RGB.</param>
        /// 
        /// <returns>Color value for the given intensity.</returns>
        public CMRgb GetRgbFromIntensity(short intensity)
        {
            // Recomputes the bounds and overwrites the shared scale fields. These are the same
            // fields that a running SetCamera uses for colouring.
            var colorValue = DefaultColorForColorMode;

            SLog.Info("Enter GetRgbFromIntensity");

            if (_pointCloudInstance != null && _pointCloudInstance.Properties3D != null)
            {
                var intensityBounds = _pointCloudInstance.GetIntensityBounds();
                _minIntensity = intensityBounds.MinIntensity;
                _maxIntensity = intensityBounds.MaxIntensity;
                if (_maxIntensity != _minIntensity)
                {

                    _scale = 4.0 / (_maxIntensity - _minIntensity);
                    colorValue = CloudModuleUtility.GetRgbFromHsv(_scale * (intensity - _minIntensity));
                }
            }
            else
            {
                SLog.Error("Point cloud is not opened.");
            }

            SLog.Info("Exit GetRgbFromIntensity");

            return colorValue;
        }

        #region Private functions
        private CMRgb GetRgbFromIntensity(short intensity, short minIntensity, double scale)
        {
            var colorValue = DefaultColorForColorMode;
            if (0 != scale)
            {
                colorValue = CloudModuleUtility.GetRgbFromHsv(scale * (intensity - minIntensity));//Intensities are mapped to colors using HSV.
            }

            return colorValue;
        }

        /// <summary>
        /// Method to fill colors for a height range.
        /// </summary>
        /// 
        /// <param name="heightColors">List of <see cref="CMRgbHeight"/> that represents different colors at various heights along the Z axis.</param>
        /// <param name="maxHeight">Maximum height value.</param>
        /// <param name="minHeight">Minimum height value.</param>
        /// 
        /// <returns>List of <see cref="CMRgbHeight"/> that represents different colors at various heights along the Z axis.</returns>
        private List<CMRgbHeight> FindValidColorHeightsWithHeight(List<CMRgbHeight> heightColors, double maxHeight, double minHeight)
        {
            // Sorting relies on CMRgbHeight's own comparison. The scan below assumes ascending
            // heights, so the first value above the max can end the loop.
            heightColors.Sort();

            var colorHeight = new List<CMRgbHeight>();

            var firstIndex = -1;
            var secondIndex = -1;

            for (var i = 0; i < heightColors.Count; i++)
            {
                if (heightColors[i].Height < minHeight)
                {
                    // Keeps the last stop below the cloud's minimum, so the band that contains
                    // minHeight starts from the stop just beneath it.
                    firstIndex = i;
                }

                if (heightColors[i].Height >= minHeight && heightColors[i].Height <= maxHeight)
                {
                    colorHeight.Add(heightColors[i]);
                }

                if (heightColors[i].Height > maxHeight)
                {
                    secondIndex = i;
                    break;
                }
            }

            // When no stop lies below the minimum, a stop is added at minHeight with the lowest
            // stop's colour, so the bands always reach down to the bottom of the cloud.
            if (-1 == firstIndex)
            {
                var first = new CMRgbHeight
                                {
                                    Height = minHeight,
                                    Rgb = heightColors.First().Rgb

                };
                colorHeight.Insert(0, first);
            }
            else
            {
                colorHeight.Insert(0, heightColors[firstIndex]);
            }

            // Likewise closes the top at maxHeight with the highest stop's colour when no stop
            // lies above it.
            if (-1 == secondIndex)
            {
                var second = new CMRgbHeight
                {
                    Height = maxHeight,
                    Rgb = heightColors.Last().Rgb

                };
                colorHeight.Add(second);
            }
            else
            {
                colorHeight.Add(heightColors[secondIndex]);
            }
            return colorHeight;
        }

        /// <summary>
        /// Method to fill colors for a height range.
        /// </summary>
        /// 
        /// <param name="heightColors">List of <see cref="CMRgbHeight"/> that represents different colors at various heights along the Z axis.</param>
        /// <param name="useGradient">True to use gradient method (maximum 50 gradient rings will be used), false if single colors are to be used in between the given color ranges.</param>
        /// <param name="maxHeight">Maximum height value.</param>
        /// <param name="minHeight">Minimum height value.</param>
        /// 
        /// <returns>List of <see cref="CMRgbHeight"/> that represents different colors at various heights along the Z axis.</returns>
        private List<CMRgbHeight> FindValidColorHeightsWithoutHeight(List<CMRgbHeight> heightColors, bool useGradient, double maxHeight, double minHeight)
        {
            var colorHeight = new List<CMRgbHeight>();
            var sizeOfHeightColors = heightColors.Count;
            var heightStep = 0.0;
            // A single colour has nothing to blend, so it takes one band as without a gradient.
            useGradient = useGradient && sizeOfHeightColors > 1;
            if (useGradient)
            {
                // With a gradient, the n colours become n stops that include both ends. For
                // example, 3 colours over 0..10 give stops at 0, 5 and 10.
                heightStep = (maxHeight - minHeight) / (sizeOfHeightColors - 1);
            }
            else
            {
                // Without a gradient, each colour gets an equal band and a closing stop is added
                // at maxHeight. For example, 2 colours over 0..10 give 0, 5 and 10.
                heightStep = (maxHeight - minHeight) / sizeOfHeightColors;
            }

            for (int i = 0; i < sizeOfHeightColors; i++)
            {
                var item = new CMRgbHeight { Height = minHeight + i * heightStep, Rgb = heightColors[i].Rgb };
                colorHeight.Add(item);
            }
            if (!useGradient)
            {
                colorHeight.Add(new CMRgbHeight { Height = maxHeight, Rgb = heightColors.Last().Rgb });
            }
            return colorHeight;
        }

        /// <summary>
        /// Method to fill colors for respecive color heights.
        /// </summary>
        /// 
        /// <param name="heightColors">List of <see cref="CMRgbHeight"/> that represents different colors at various heights along the Z axis.</param>
        /// <param name="useGradient">True to use gradient method (maximum 50 gradient rings will be used), false if single colors are to be used in between the given color ranges.</param>
        /// <param name="useHeight">True if height value needs to be used for the color mode, false if point height is to be used.</param>
        private void FindColorRanges(List<CMRgbHeight> heightColors, bool useGradient, bool useHeight)
        {
            var sizeOfHeightsandColors = heightColors.Count;
            // n stops produce n-1 ranges. Each range takes the colour of its lower stop.
            for (int i = 0; i < sizeOfHeightsandColors - 1; i++)
            {
                var heightRange = new CMRgbHeightRange();
                var firstHeight = heightColors[i].Height;
                var secondHeight = heightColors[i + 1].Height;
                heightRange.MinHeight = firstHeight;
                heightRange.MaxHeight = secondHeight;
                heightRange.Rgb = heightColors[i].Rgb;
                if (useGradient)
                {
                    // Adjacent stops with the same colour need no gradient, so that range is
                    // painted with one solid colour.
                    if (!heightColors[i].Rgb.Equals(heightColors[i + 1].Rgb))
                    {
                        heightRange.GradientColors = FindGradientColors(heightColors[i].Rgb, heightColors[i + 1].Rgb, secondHeight, firstHeight);
                    }
                }
                ColorRanges.Add(heightRange);
            }
        }

        /// <summary>
        /// Method to fill gradient colors in between the given color ranges.
        /// </summary>
        /// 
        /// <param name="firstColor">First Rgb color encapsulated in <see cref="CMRgb"/>.</param>
        /// <param name="secondColor">Second Rgb color encapsulated in <see cref="CMRgb"/>.</param>
        /// <param name="maxHeight">Maximum height.</param>
        /// <param name="minHeight">Minimum height.</param>
        /// 
        /// <returns>List of <see cref="CMRgbHeightRange"/> that represents different colors within a particular height range.</returns>
        private List<CMRgbHeightRange> FindGradientColors(CMRgb firstColor, CMRgb secondColor, double maxHeight, double minHeight)
        {
            // Splits the range into 51 slices whose colours step in fiftieths from the first
            // colour to the second. For example, from red 0 to red 100 the slice colours are 0, 2,
            // 4 and so on up to 100.
            var height = (maxHeight - minHeight) / 51;
            var redChange = (((float)(secondColor.Red - firstColor.Red)) / Convert.ToDouble(PointCloudConstants.GradientCount));
            var greenChange = (((float)(secondColor.Green - firstColor.Green)) / Convert.ToDouble(PointCloudConstants.GradientCount));
            var blueChange = (((float)(secondColor.Blue - firstColor.Blue)) / Convert.ToDouble(PointCloudConstants.GradientCount));
            var gradientRanges = new List<CMRgbHeightRange>(51);
            for (int i = 0; i <= PointCloudConstants.GradientCount; i++)
            {
                var gradientRange = new CMRgbHeightRange();
                gradientRange.MinHeight = minHeight + height * i;
                gradientRange.MaxHeight = gradientRange.MinHeight + height;
                gradientRange.Rgb = new CMRgb { Red = (byte)(firstColor.Red + (redChange * i)), Green = (byte)(firstColor.Green + (greenChange * i)), Blue = (byte)(firstColor.Blue + (blueChange * i)) };
                gradientRanges.Add(gradientRange);
            }

            return gradientRanges;
        }

        /// <summary>
        /// Method to send points to the listener based on the block ids and their data.
        /// </summary>
        /// 
        /// <param name="oldMonitor">Pinning progress  monitor.</param>
        /// <param name="progress">Progress indicator to get the progress of points reading.</param>
        private void ReadBlockIdsAndSendPoints(IVProgressMonitor oldMonitor, ICMProgressIndicator progress)
        {
            if (_pointCloudInstance != null && _pointCloudInstance.VisualizationManager != null)
            {
                var monitor = _pointCloudInstance.VisualizationManager.PinningProgressMonitor;
                // Spins until the visualization manager swaps in a new pinning monitor after
                // OnChangeCamera. This ensures the block list is requested only after the camera
                // change has taken effect.
                while (monitor == oldMonitor)
                {
                    Thread.Sleep(1);
                    monitor = _pointCloudInstance.VisualizationManager.PinningProgressMonitor;
                }

                // Collects every visible block id before any data is read. The later loop depends
                // on BlockIds already being complete.
                using (IVUniformIterator<NVBlockDescriptionEx> blockIter = VisualizationManagerCacheable.GetBlockList(CloudModuleCamera, _visualizationConstraints))
                {
                    while (blockIter.HasNext)
                    {
                        NVBlockDescriptionEx nVBlockDescriptionEx = blockIter.GetNext();
                        BlockIds.Add(nVBlockDescriptionEx.BlockId);
                    }
                }

                SLog.Info("No. of blocks found : " + BlockIds.Count.ToString(CultureInfo.InvariantCulture));

                ReadBlocksDataAndSendPoints(monitor, progress);
            }
            else
            {
                SLog.Error("Point cloud is not opened.");
            }
        }

        /// <summary>
        /// Method to read block data and send points to the user.
        /// </summary>
        /// 
        /// <param name="monitor">Pinning progress monitor.</param>
        /// <param name="progress">Progress indicator.</param>
        private void ReadBlocksDataAndSendPoints(IVProgressMonitor monitor, ICMProgressIndicator progress)
        {
            SLog.Info("Enter ReadBlocksDataAndSendPoints. Thread ID = " + Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture));

            long pointsSent = 0;
            var size = BlockIds.Count;
            if (size != 0)
            {
                long pointsRead = 0;

                long pointCount = _pointCloudInstance.GetPointCount();

                lock (_locker)
                {
                    if (PointCloudPoints == null)
                    {
                        // Pre-sizes the list to the whole cloud when it is small. Otherwise it
                        // reserves 500000 points, the mid-block flush threshold, plus one buffer's
                        // worth of points, because the list can overshoot the threshold by up to
                        // one read.
                        if (pointCount < PointCloudConstants.FiveHundredThousand)
                        {
                            PointCloudPoints = new List<CMPointData>((int)pointCount);
                        }
                        else
                        {
                            PointCloudPoints = new List<CMPointData>(PointCloudConstants.FiveHundredThousand + _pointCloudInstance.PointBufferCapacity);
                        }
                    }

                    if (null != progress)
                    {
                        progress.Update(0);
                    }

                    // ReSharper disable LoopCanBeConvertedToQuery
                    while (size > 0)
                    {
                        // The returned list is index-aligned with BlockIds. A null entry means
                        // that block's data is not ready yet, so the block stays in BlockIds and
                        // is requested again on the next pass of the while loop.
                        var blockDataList = VisualizationManagerCacheable.GetBlockDataList(BlockIds);

                        for (var i = 0; i < blockDataList.Count; ++i)
                        {
                            // On cancellation, listeners still receive one final empty batch with
                            // isLast set, so they can always rely on a terminating callback.
                            // BlockIds is cleared first so SetCamera will accept a new call.
                            if (_readBlocksCancellationTokenSource.IsCancellationRequested)
                            {
                                SLog.Info("The SetCamera is cancelled by the user.");
                                SLog.Info("Completed loading points. Points sent : " + pointsSent.ToString(CultureInfo.InvariantCulture));
                                SLog.Info("Exit ReadBlocksDataAndSendPoints. Thread ID = " + Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture));
                                var data = new DataPointEventArgs
                                               {
                                                   data = new List<CMPointData>(0), 
                                                   isLast = true
                                               };
     
                                // BlockIds acts as the "busy" flag that SetCamera checks. It has
                                // to be null before DataLoaded fires, so a listener can start a
                                // new SetCamera from inside the callback.
                                BlockIds = null;
                                DataLoaded(this, data);
                                return;
                            }

                            if (blockDataList[i] != null)
                            {
                                // size counts the blocks still to be delivered. It drops only when
                                // a block's data actually arrives, and the outer loop ends when it
                                // reaches 0.
                                --size;

                                if (blockDataList[i].RecordCount > 0)
                                {
                                    ReadBlockDataAndSendPoints(blockDataList[i], ref pointsRead, ref pointsSent, monitor, progress);
                                }

                                // Removes the block from both lists at the same index so they stay
                                // aligned. The index is then stepped back so the element that
                                // shifted into slot i is not skipped.
                                BlockIds.RemoveAt(i);
                                blockDataList.RemoveAt(i);
                                --i;
                            }
                        }

                        // Flushes the accumulated points to DataLoaded once more than 200000
                        // points have been read beyond what has already been sent, or once every
                        // block is done. The final batch, where size is 0, is the only one marked
                        // isLast.
                        if ((pointsRead > (pointsSent + PointCloudConstants.TwoHundredThousand)) || size == 0)
                        {
                            var currentResult = new DataPointEventArgs { data = PointCloudPoints };

                            pointsSent += PointCloudPoints.Count;
                            if (size == 0)
                            {
                                currentResult.isLast = true;

                                if (progress != null)
                                {
                                    progress.Update(1.0f);
                                }

                                SLog.Info("Completed loading points. Points sent : " + pointsSent.ToString(CultureInfo.InvariantCulture));

                                // Cleared before the final DataLoaded for the same reason: a
                                // SetCamera issued from inside the callback would otherwise be
                                // ignored as still running.
                                BlockIds = null;
                                DataLoaded(this, currentResult);
                                // The listener receives PointCloudPoints itself rather than a
                                // copy, and the list is cleared right after the callback returns.
                                // A listener that needs the points later must copy them during the
                                // callback.
                                PointCloudPoints.Clear();
                            }
                            else
                            {
                                DataLoaded(this, currentResult);
                                PointCloudPoints.Clear();
                               
                                CloudModuleUtility.UpdateProgress(monitor, progress);
                            }
                        }
                    }
                }
            }
            else
            {
                SLog.Info("No points found at this camera position.");
                var data = new DataPointEventArgs
                {
                    data = new List<CMPointData>(0),
                    isLast = true
                };

                BlockIds = null;
                DataLoaded(this, data);
            }

            // ReSharper restore LoopCanBeConvertedToQuery

            SLog.Info("Exit ReadBlocksDataAndSendPoints. Thread ID = " + Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Method to read block data and send points.
        /// </summary>
        /// 
        /// <param name="nVBlockDataEx"><see cref="NVBlockDataEx"/> which contains block info and its data.</param>
        /// <param name="pointsRead">Count of points read so far.</param>
        /// <param name="pointsSent">Count of points sent so far.</param>
        /// <param name="monitor">Pinning progress monitor.</param>
        /// <param name="progress">Progress indicator.</param>
        private void ReadBlockDataAndSendPoints(NVBlockDataEx nVBlockDataEx, ref long pointsRead, ref long pointsSent, IVProgressMonitor monitor, ICMProgressIndicator progress)
        {
            using (PropertyStream pStream = nVBlockDataEx.Data.GetStream())
            {
                List<double> transform = nVBlockDataEx.TransformMatrix?.ToList();

                // When a block has no transform, points are taken as-is through the identity
                // matrix.
                if (transform == null)
                {
                    transform = _identityMatrix;
                }

                // Each read fills at most PointBufferCapacity points into the shared field
                // buffers. A return of 0 marks the end of the block.
                var pointsReadPerIteration = pStream.Read(_pointCloudInstance.FieldBuffers, _pointCloudInstance.PointBufferCapacity);
                while (pointsReadPerIteration != 0)
                {
                    pointsRead += pointsReadPerIteration;

                    // ReadPoints converts the buffer contents into PointCloudPoints before the
                    // next read overwrites the buffers.
                    ReadPoints(0, pointsReadPerIteration, transform);

                    pointsReadPerIteration = pStream.Read(_pointCloudInstance.FieldBuffers, _pointCloudInstance.PointBufferCapacity);

                    // Hands points to the listener in the middle of a block once the list holds
                    // more than 500000. This keeps the list near the capacity reserved for it,
                    // which is 500000 plus one buffer's worth of points.
                    if (PointCloudPoints.Count > PointCloudConstants.FiveHundredThousand)
                    {
                        var currentResult = new DataPointEventArgs {data = PointCloudPoints};

                        pointsSent += PointCloudPoints.Count;

                        DataLoaded(this, currentResult);
                        PointCloudPoints.Clear();

                        CloudModuleUtility.UpdateProgress(monitor, progress);
                    }
                }
            }
        }

        /// <summary>
        /// Method to use the right read method among the kinds of reads available.
        /// </summary>
        private void SelectReadPoints()
        {
            ReadPoints = null;
            // Only the first requested kind is used, in this priority order. Height mode has no
            // requested field, so it applies only when none of the field-based modes is requested.
            if (_isColorRequested)
            {
                ReadPoints = ReadPointsWithColor;
            }
            else if (_isIntensityRequested)
            {
                ReadPoints = ReadPointsWithIntensity;
            }
            else if (_isClassificationRequested)
            {
                ReadPoints = ReadPointsWithASPRSClassification;
            }
            else if (_isHeightRequested)
            {
                ReadPoints = ReadPointsWithHeight;
            }
            else if (_isSourceRequested)
            {
                ReadPoints = ReadPointsWithSource;
            }
            else
            {
                ReadPoints = ReadPointsWithDefaultColor;
            }
        }

        /// <summary>
        /// Method to get the transformed location only.
        /// </summary>
        /// 
        /// <param name="x">X value of the point.</param>
        /// <param name="y">Y value of the point.</param>
        /// <param name="z">Z value of the point.</param>
        /// <param name="transformations">Transformation matrix.</param>
        /// 
        /// <returns>Transformed location in <see cref="CMPoint3D"/> structure.</returns>
        private CMPoint3D GetTransformedLocation(double x, double y, double z, List<double> transformations)
        {
            // The 16 values are read column-major, with the translation in elements 12 to 14. The
            // fourth row is ignored, so no perspective divide is applied.
            var xTransformed = transformations[0] * x + transformations[4] * y + transformations[8] * z + transformations[12];
            var yTransformed = transformations[1] * x + transformations[5] * y + transformations[9] * z + transformations[13];
            var zTransformed = transformations[2] * x + transformations[6] * y + transformations[10] * z + transformations[14];
            return new CMPoint3D(xTransformed, yTransformed, zTransformed);
        }

        /// <summary>
        /// Method to get color for a point that's height is between given color ranges.
        /// </summary>
        /// 
        /// <param name="pointHeight">The height of the point.</param>
        /// 
        /// <returns>Color.</returns>
        private CMRgb GetColorBasedOnHeight(double pointHeight)
        {
            var color = new CMRgb();
            foreach (var colorHeight in ColorRanges)
            {
                // Bands are half-open, so a height on a shared boundary belongs to the upper band.
                // A height matching no band is logged and coloured black, the default CMRgb.
                if (pointHeight >= colorHeight.MinHeight && pointHeight < colorHeight.MaxHeight)
                {
                    if (colorHeight.GradientColors != null)
                    {
                        foreach (var gradientColor in colorHeight.GradientColors)
                        {
                            if (pointHeight >= gradientColor.MinHeight && pointHeight < gradientColor.MaxHeight)
                            {
                                color = gradientColor.Rgb;
                                return color;
                            }
                        }
                    }
                    else
                    {
                        color = colorHeight.Rgb;
                        return color;
                    }
                }
            }
           
            SLog.Error("No color found to associate for a point with height : " + pointHeight);
            return color;
        }


        /// <summary>
        /// Method used to wait for the abort of SetCamera to finish.
        /// </summary>
        private void WaitForSetCameraToFinish()
        {
            // Wait till abort setcamera operation ends.
            if (_readBlocksTask != null
                && _readBlocksTask.Status != TaskStatus.Canceled
                && _readBlocksTask.Status != TaskStatus.RanToCompletion)
            {
                // Faults in the reading task are logged here and not rethrown, so AbortSetCamera
                // and Close still complete.
                try
                {
                    _readBlocksTask.Wait();
                }
                catch (AggregateException ae)
                {
                    // ReSharper disable LoopCanBeConvertedToQuery
                    foreach (var e in ae.InnerExceptions)
                    {
                        SLog.Fatal(e.ToString());
                    }
                    // ReSharper restore LoopCanBeConvertedToQuery
                }
            }
        }
       
        #endregion
    }
}
