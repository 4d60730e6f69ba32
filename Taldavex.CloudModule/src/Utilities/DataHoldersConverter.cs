using Taldavex.CloudModule.DataHolders;
using LeicaGeosystems.ApiFramework.Tuples;
using LeicaGeosystems.Geometry;
using LeicaGeosystems.LinearAlgebra;

namespace Taldavex.CloudModule.Utilities
{
	/// <summary>
	/// Class responsible for converting data representation of geometric primitives between the Data Holder classes of 
	/// the CloudModule and LGS Geometry classes
	/// </summary>
	public static class DataHoldersConverter
	{
		/// <summary>
		/// Converts thr bounding box to a Box3D from the LGS.Geometry.
		/// </summary>
		/// <param name="boundingBox">Bounding box to be converted.</param>
		/// <returns>Box3D equivalent to the input bounding box.</returns>
		public static Box3D CMBoundingBoxToBox3D(CMBoundingBox boundingBox)
		{
			// Copies Min and Max field by field; no reordering is done, so a box whose Min exceeds
			// Max stays that way.
			Point3D min = new Point3D() { X = boundingBox.Min.X, Y = boundingBox.Min.Y, Z = boundingBox.Min.Z };
			return new Box3D(min, new Point3D() { X = boundingBox.Max.X, Y = boundingBox.Max.Y, Z = boundingBox.Max.Z });
		}

		/// <summary>
		/// Converts a NVDouble3D to a CMPoint3D
		/// </summary>
		/// <param name="nvDouble3D">NVDouble3D to be converted.</param>
		/// <returns>CMPoint3D equivalent to the NVDouble3D.</returns>
		public static CMPoint3D NVDouble3DToCMPoint3D(this NVDouble3D nvDouble3D)
		{
			// Takes the three coordinates as they are, without scaling or changing axes.
			return new CMPoint3D() { X = nvDouble3D.X, Y = nvDouble3D.Y, Z = nvDouble3D.Z };
		}

		/// <summary>
		/// Converts a CMPoint3D to NVDouble3D
		/// </summary>
		/// <param name="point">CMPoint3D to be converted.</param>
		/// <returns>NVDouble3D equivalent to the CMPoint3D.</returns>
		public static NVDouble3D CMPoint3DToNVDouble3D(CMPoint3D point)
		{
			// The reverse of NVDouble3DToCMPoint3D, so a round trip keeps X, Y and Z unchanged.
			return new NVDouble3D() { X = point.X, Y = point.Y, Z = point.Z };
		}

	}
}
