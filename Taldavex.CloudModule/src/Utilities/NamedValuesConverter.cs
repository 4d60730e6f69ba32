using LeicaGeosystems.ApiFramework.Tuples;
using LeicaGeosystems.Geometry;
using LeicaGeosystems.LinearAlgebra;
using LeicaGeosystems.PointCloudEngine.PointClouds;
using System;

namespace Taldavex.CloudModule.Utilities
{
	/// <summary>
	/// Static class for converting between LGS Named Values and LGS Geometry types.
	/// </summary>
	public static class NamedValuesConverter
	{
		/// <summary>
		/// Converts Vector2D to a NVDouble2D
		/// </summary>
		/// <param name="vector">Vector2D to be converted.</param>
		/// <returns>NVDouble2D equivalent of vector</returns>
		public static NVDouble2D Vector2DToNVDouble2D(ref Vector2D vector)
		{
			// The vector is passed by ref but only read.
			return new NVDouble2D()
			{
				X = vector.X,
				Y = vector.Y
			};
		}

		/// <summary>
		/// Converts Point3D to a NVDouble3D
		/// </summary>
		/// <param name="point">Point3D to be converted</param>
		/// <returns>NVDouble3D equivalent of point</returns>
		public static NVDouble3D Point3DToNVDouble3D(Point3D point)
		{
			// Copies the value parameter into the by-ref overload so callers can pass
			// non-variables such as property results.
			return Point3DToNVDouble3D(ref point);
		}

		/// <summary>
		/// Converts Point3D to a NVDouble3D
		/// </summary>
		/// <param name="point">Point3D to be converted</param>
		/// <returns>NVDouble3D equivalent of point</returns>
		public static NVDouble3D Point3DToNVDouble3D(ref Point3D point)
		{
			return new NVDouble3D()
			{
				X = point.X,
				Y = point.Y,
				Z = point.Z
			};
		}

		/// <summary>
		/// Converts NVDouble3D to a Point3D
		/// </summary>
		/// <param name="point">NVDouble3D to be converted</param>
		/// <returns>Point3D equivalent of point</returns>
		public static Point3D NVDouble3DToPoint3D(NVDouble3D point)
		{
			return new Point3D(point.X, point.Y, point.Z);
		}

		/// <summary>
		/// Converts Vector3D to a NVDouble3D.
		/// </summary>
		/// <param name="vector">Vector3D to be converted</param>
		/// <returns>NVDouble3D equivalent of vector</returns>
		public static NVDouble3D Vector3DToNVDouble3D(Vector3D vector)
		{
			return new NVDouble3D()
			{
				X = vector.X,
				Y = vector.Y,
				Z = vector.Z
			};
		}

		/// <summary>
		/// Converts Plane to NVPlane.
		/// </summary>
		/// <param name="plane">Plane to be converted.</param>
		/// <returns>NVPlane equivalent of plane.</returns>
		public static NVPlane PlaneToNVPlane(Plane plane)
		{
			// Normal and Offset are copied as they are; the normal is not normalised here.
			return new NVPlane()
			{
				Normal = Vector3DToNVDouble3D(plane.Normal),
				Offset = plane.Offset
			};
		}

		/// <summary>
		/// Converts NVBox3D to a Box3D
		/// </summary>
		/// <param name="box">NVBox3D to be converted</param>
		/// <returns>Box3D equivalent of box</returns>
		public static Box3D NVBox3DToBox3D(NVBox3D box)
		{
			// Each corner goes through NVDouble3DToPoint3D, so Min and Max are copied without any
			// check on their order.
			return new Box3D(NVDouble3DToPoint3D(box.Min), NVDouble3DToPoint3D(box.Max));
		}

		/// <summary>
		/// Converts Cone to NVCone.
		/// </summary>
		/// <param name="cone">Cone to be converted.</param>
		/// <returns>NVCone equivalent of cone.</returns>
		public static NVCone ConeToNVCone(Cone cone)
		{
			// Radii and height are copied unchanged; only the axis and origin change type.
			return new NVCone()
			{
				Axis = Vector3DToNVDouble3D(cone.Axis),
				Height = cone.Height,
				Origin = Point3DToNVDouble3D(cone.Origin),
				RadiusEnd = cone.RadiusEnd,
				RadiusOrigin = cone.RadiusOrigin
			};
		}

		/// <summary>
		/// Converts Axis-Angle to a NVQuaternion
		/// </summary>
		/// <param name="rotationAxis">Rotation axis.</param>
		/// <param name="angle">Rotation angle.</param>
		/// <returns>NVQuaternion equivalent to the given axis and angle.</returns>
		public static NVQuaternion AxisAngleToNVQuaternion(Vector3D rotationAxis, double angle)
		{
			// Uses half the angle, as unit quaternions do; an angle of pi gives S = 0 and the full
			// axis in U, V and W.
			double sine = Math.Sin(angle / 2.0);
			NVQuaternion result = new NVQuaternion();
			// The result is a unit quaternion only if rotationAxis is unit length; the axis is not
			// normalised here.
			result.S = Math.Cos(angle / 2.0);
			result.U = rotationAxis.X * sine;
			result.V = rotationAxis.Y * sine;
			result.W = rotationAxis.Z * sine;
			return result;
		}

		/// <summary>
		/// Performs NVQuaternion multiplication.
		/// </summary>
		/// <param name="first">First quaternion to be multiplied</param>
		/// <param name="second">Second quaternion to be multiplied</param>
		/// <returns>Result of the multiplication. multiplied = first * second</returns>
		internal static NVQuaternion QuaternionMultiplication(NVQuaternion first, NVQuaternion second)
		{

			// Hamilton product with S as the scalar and U, V, W as i, j and k; the order of
			// operands matters, since first * second differs from second * first.
			double newScalar = (first.S * second.S) - (first.U * second.U) - (first.V * second.V) - (first.W * second.W);
			double newU = (first.S * second.U) + (first.U * second.S) + (first.V * second.W) - (first.W * second.V);
			double newV = (first.S * second.V) - (first.U * second.W) + (first.V * second.S) + (first.W * second.U);
			double newW = (first.S * second.W) + (first.U * second.V) - (first.V * second.U) + (first.W * second.S);

			return new NVQuaternion()
			{
				S = newScalar,
				U = newU,
				V = newV,
				W = newW
			};
		}
	}
}
