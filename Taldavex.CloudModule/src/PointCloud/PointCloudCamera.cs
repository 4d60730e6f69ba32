/*
 * Adapts a geometry Camera into the point cloud engine's ICamera interface. It does this by
 * converting the frustum planes, viewport sizes and image-plane geometry into named-value types
 * once, in the constructor. After that the state is only read through getter properties. Clone
 * gives the copy its own Clone() results for every reference field, instead of the references that
 * MemberwiseClone would share with the original.
 */
using LeicaGeosystems.ApiFramework.Tuples;
using LeicaGeosystems.Geometry;
using LeicaGeosystems.LinearAlgebra;
using LeicaGeosystems.PointCloudEngine.PointClouds;
using System;
using System.Collections.Generic;
using System.Linq;
using Taldavex.CloudModule.Utilities;
using LeicaGeosystems.PointCloudEngine.PointClouds.Visualization;

namespace Taldavex.CloudModule.PointCloud
{
    class PointCloudCamera : ICamera, ICloneable
    {
        /// <summary>
        /// Filled in the constructor in the same order as camera.Frustum.BoundaryPlanes enumerates
        /// them; Clone rebuilds it as a new List.
        /// </summary>
        private ICollection<NVPlane> _frustumBoundaryPlanes;

        private NVDouble2D _viewportWidth;

        private readonly int _horizontalResolution;

        private readonly int _verticalResolution;

        private NVPlane _imagePlane;

        private NVDouble3D _imageOrigin;

        private NVDouble3D _imageMajorAxis;

        /// <summary>
        /// Stays null unless the source viewport is a PerspectiveViewport, so readers of EyePoint
        /// must handle null.
        /// </summary>
        private NVDouble3D _eyePoint;

        /// <summary>
        /// Read from the camera itself for every projection type, unlike _eyePoint, which comes
        /// only from a perspective viewport.
        /// </summary>
        private Point3D _eyePointForOrthographic;

        private Vector3D _upVector;

        private readonly bool _isOrthographic;

        private readonly double _fieldOfView;

        public ICollection<NVPlane> FrustumBoundaryPlanes
        {
            get { return _frustumBoundaryPlanes; }
        }

        public NVDouble2D ViewportWidth
        {
            get { return _viewportWidth; }
        }

        public int HorizontalResolution
        {
            get { return _horizontalResolution; }
        }

        public int VerticalResolution
        {
            get { return _verticalResolution; }
        }

        public NVPlane ImagePlane
        {
            get { return _imagePlane; }
        }

        public NVDouble3D ImageOrigin
        {
            get { return _imageOrigin; }
        }

        public NVDouble3D ImageMajorAxis
        {
            get { return _imageMajorAxis; }
        }

        public NVDouble3D EyePoint
        {
            get { return _eyePoint; }
        }

        public Point3D EyePointForOrthographic
        {
            get { return _eyePointForOrthographic; }
        }

        public Vector3D UpVector
        {
            get { return _upVector; }
        }

        public bool IsOrthographic
        {
            get { return _isOrthographic;}
        }

        public double FieldOfView
        {
            get { return _fieldOfView;}
        }

        /// <summary>
        /// This constructor is used to convert the LeicaGeosystems.Geometry.Camera class to LeicaGeosystems.PointCloudEngine.PointClouds.Visualization.ICamera interface
        /// </summary>
        /// <param name="camera">Represents a Camera class</param>
        public PointCloudCamera(Camera camera)
        {
            // Each library Plane is converted separately, so the collection holds exactly as many
            // planes as the frustum reports.
            _frustumBoundaryPlanes = new List<NVPlane>();
            foreach (Plane p in camera.Frustum.BoundaryPlanes)
            {
                _frustumBoundaryPlanes.Add(NamedValuesConverter.PlaneToNVPlane(p));
            }

            Viewport viewport = camera.Viewport;
            // The viewport width is first copied into a local because the converter takes it by
            // ref, and C# does not allow a property to be passed by ref.
            Vector2D viewportWidthAsVector2D = viewport.ViewportWidth;
            _viewportWidth = NamedValuesConverter.Vector2DToNVDouble2D(ref viewportWidthAsVector2D);
            _horizontalResolution = viewport.HorizontalResolution;
            _verticalResolution = viewport.VerticalResolution;
            _imagePlane = NamedValuesConverter.PlaneToNVPlane(viewport.ImagePlane);
            // Origin and major axis come from the same ImagePlane already converted into
            // _imagePlane, but they are stored separately for the ImageOrigin and ImageMajorAxis
            // getters.
            _imageOrigin = NamedValuesConverter.Point3DToNVDouble3D(viewport.ImagePlane.Origin);
            _imageMajorAxis = NamedValuesConverter.Vector3DToNVDouble3D(viewport.ImagePlane.MajorAxis);
            // An "as" cast yields null for orthographic or other viewport types, and in that case
            // _eyePoint keeps its default of null.
            PerspectiveViewport perspectiveViewport = viewport as PerspectiveViewport;
            if (perspectiveViewport != null)
            {
                _eyePoint = NamedValuesConverter.Point3DToNVDouble3D(perspectiveViewport.EyePoint);
            }
            _eyePointForOrthographic = camera.EyePoint;
            _upVector = camera.UpVector;
            _isOrthographic = camera.IsOrthographic;
            _fieldOfView = camera.FieldOfView;
        }

        public object Clone()
        {

            // MemberwiseClone copies the value fields (resolutions, orthographic flag, field of
            // view) as they are; the lines after it replace each reference field with a cloned
            // object.
            var clone = (PointCloudCamera)MemberwiseClone();
            clone._frustumBoundaryPlanes =
                (from p in _frustumBoundaryPlanes select (NVPlane)p.Clone()).ToList();
            clone._viewportWidth = (NVDouble2D)_viewportWidth.Clone();
            clone._imagePlane = (NVPlane)_imagePlane.Clone();
            clone._imageOrigin = (NVDouble3D)_imageOrigin.Clone();
            clone._imageMajorAxis = (NVDouble3D)_imageMajorAxis.Clone();
            // This null check matches the constructor, where only perspective viewports set
            // _eyePoint; without it, cloning an orthographic camera would throw.
            if (_eyePoint != null)
            {
                clone._eyePoint = (NVDouble3D)_eyePoint.Clone();
            }
            clone._eyePointForOrthographic = (Point3D)_eyePointForOrthographic.Clone();
            clone._upVector = (Vector3D)_upVector.Clone();
            return clone;
        }
    }
}
