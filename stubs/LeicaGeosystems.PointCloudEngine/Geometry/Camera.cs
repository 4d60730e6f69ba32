// Stand-in for the point cloud engine (not available here): the camera, its viewport and frustum, written from their callers.
using System;
using System.Collections.Generic;
using System.Linq;
using LeicaGeosystems.LinearAlgebra;

namespace LeicaGeosystems.Geometry
{
    /// <summary>
    /// A camera looking from the eye at the target. The image plane passes through the target, normal to the view
    /// direction; FieldOfView (degrees) spans its height and the resolutions give its aspect. Screen points are
    /// normalised: (0, 0) is the image origin (the target) and (1, 1) the upper right corner.
    /// </summary>
    public class Camera
    {
        private readonly Point3D _target;

        public Camera(Point3D eyePoint, Point3D targetPoint, Vector3D upVector, int horizontalResolution, int verticalResolution)
        {
            EyePoint = eyePoint;
            _target = targetPoint;
            HorizontalResolution = horizontalResolution;
            VerticalResolution = verticalResolution;
            FieldOfView = 40;
            var right = ViewDir.Cross(upVector).Normalized();
            UpVector = right.Cross(ViewDir);
        }

        public bool IsOrthographic { get; set; }
        public double FieldOfView { get; set; }
        public Point3D EyePoint { get; private set; }
        public Vector3D UpVector { get; private set; }
        public Vector3D ViewDir { get { return (_target - EyePoint).Normalized(); } }
        private Vector3D Right { get { return ViewDir.Cross(UpVector); } }
        private int HorizontalResolution { get; set; }
        private int VerticalResolution { get; set; }
        private double Distance { get { return (_target - EyePoint).Length; } }
        private double HalfHeight { get { return Distance * Math.Tan(FieldOfView * Math.PI / 360.0); } }
        private double HalfWidth { get { return HalfHeight * HorizontalResolution / VerticalResolution; } }

        public Viewport Viewport
        {
            get
            {
                var imagePlane = new Plane(ViewDir, _target, Right);
                var width = new Vector2D(2 * HalfWidth, 2 * HalfHeight);
                return IsOrthographic
                    ? new Viewport(width, HorizontalResolution, VerticalResolution, imagePlane)
                    : new PerspectiveViewport(width, HorizontalResolution, VerticalResolution, imagePlane, EyePoint);
            }
        }

        /// <summary>The planes bounding the view, normals inward: near (at the eye) and the four sides.</summary>
        public Frustum Frustum
        {
            get
            {
                var planes = new List<Plane> { new Plane(ViewDir, EyePoint, Right) };
                var corners = new[] { Screen(-1, -1), Screen(1, -1), Screen(1, 1), Screen(-1, 1) };
                for (var i = 0; i < 4; i++)
                {
                    var a = corners[i];
                    var b = corners[(i + 1) % 4];
                    var normal = IsOrthographic
                        ? (b - a).Cross(ViewDir).Normalized()
                        : (a - EyePoint).Cross(b - EyePoint).Normalized();
                    if (normal.Dot(_target - a) < 0)
                    {
                        normal = -normal;
                    }
                    planes.Add(new Plane(normal, a, b - a));
                }
                return new Frustum(planes);
            }
        }

        public Point3D ScreenToWorldCoordinates(Point2D screenPoint)
        {
            return Screen(screenPoint.X, screenPoint.Y);
        }

        /// <summary>The cone of points within pixelTolerance pixels of the ray through the screen point, long enough to pass the box.</summary>
        public Cone ConeThroughScreenPoint(Point2D screenPoint, double pixelTolerance, Box3D bounds)
        {
            var onImage = ScreenToWorldCoordinates(screenPoint);
            var tolerance = pixelTolerance * 2 * HalfWidth / HorizontalResolution;
            var cone = IsOrthographic
                ? new Cone { Origin = onImage - ViewDir * Distance, Axis = ViewDir, RadiusOrigin = tolerance, RadiusEnd = tolerance }
                : new Cone { Origin = EyePoint, Axis = (onImage - EyePoint).Normalized() };
            cone.Height = Math.Max(bounds.Corners().Max(c => (c - cone.Origin).Dot(cone.Axis)), 0);
            if (!IsOrthographic)
            {
                cone.RadiusEnd = tolerance / (onImage - EyePoint).Length * cone.Height;
            }
            return cone;
        }

        private Point3D Screen(double x, double y)
        {
            return _target + Right * (x * HalfWidth) + UpVector * (y * HalfHeight);
        }
    }

    public class Frustum
    {
        public Frustum(IEnumerable<Plane> boundaryPlanes) { BoundaryPlanes = boundaryPlanes.ToList(); }
        public IList<Plane> BoundaryPlanes { get; private set; }
    }

    public class Viewport
    {
        public Viewport(Vector2D viewportWidth, int horizontalResolution, int verticalResolution, Plane imagePlane)
        {
            ViewportWidth = viewportWidth;
            HorizontalResolution = horizontalResolution;
            VerticalResolution = verticalResolution;
            ImagePlane = imagePlane;
        }

        public Vector2D ViewportWidth { get; private set; }
        public int HorizontalResolution { get; private set; }
        public int VerticalResolution { get; private set; }
        public Plane ImagePlane { get; private set; }
    }

    public class PerspectiveViewport : Viewport
    {
        public PerspectiveViewport(Vector2D viewportWidth, int horizontalResolution, int verticalResolution, Plane imagePlane, Point3D eyePoint)
            : base(viewportWidth, horizontalResolution, verticalResolution, imagePlane)
        {
            EyePoint = eyePoint;
        }

        public Point3D EyePoint { get; private set; }
    }
}
