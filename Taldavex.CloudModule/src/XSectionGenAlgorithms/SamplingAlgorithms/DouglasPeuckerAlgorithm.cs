using Taldavex.CloudModule.DataHolders;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Taldavex.CloudModule.XSectionGenAlgorithms.SamplingAlgorithms
{
	/// <summary>
	/// Implements the Douglas-Peucker algorithm for resampling the points of a polyline that are given in a vector of points. 
	/// </summary>
	public static class DouglasPeuckerAlgorithm
	{
		/// <summary>
		/// Resamples a polyline
		/// </summary>
		/// <param name="pointList">The vector of the points of the polyline</param>
		/// <param name="epsilon">The static distance parameter of the algorithm</param>
		/// <returns>A new set of points that describe the polylines</returns>
		public static List<List<CMPointOH>> SamplePolyline(List<List<CMPointOH>> pointList,
														   double epsilon)
		{
			List<List<CMPointOH>> results = new List<List<CMPointOH>>();
			if (pointList != null)
			{
				for (int i = 0, listCount = pointList.Count; i < listCount; i++)
				{
					results.Add(SimplifyPolyline(pointList[i], epsilon));
				}
			}
			return results;
		}

		/// <summary>
		/// The implementation of the Douglas-Peucker algorithm which is accounted to simplify a polyline
		/// </summary>
		/// <param name="pointList">The point list of the polyline</param>
		/// <param name="epsilon">The static distance parameter of the algorithm</param>
		/// <returns>New simplified points of the polyline</returns>
		private static List<CMPointOH> SimplifyPolyline(List<CMPointOH> pointList,
														double epsilon)
		{
			var dmax = 0.0;
			var index = 0;

			// Two or fewer points are returned as the same list instance, not a copy.
			if (pointList.Count < 3) return pointList;

			// Only interior points are tested; the endpoints are always kept.
			for (int i = 1; i < pointList.Count - 1; i++)
			{
				var d = PerpendicularDistance(
					pointList[i], pointList.First(),
					pointList.Last());

				if (d > dmax)
				{
					index = i;
					dmax = d;
				}
			}

			// Only a point beyond epsilon, and off the chord, forces a split, so an epsilon of zero
			// or below keeps every point with any offset from the chord and never splits at index 0.
			if (dmax > epsilon && index > 0)
			{
				// Both halves include the split point so each recursion keeps it as an endpoint.
				var results = SimplifyPolyline(pointList.Take(index + 1).ToList(), epsilon);
				var rightResults = SimplifyPolyline(pointList.Skip(index).ToList(), epsilon);

				// Skips the first right point, which is the split point already ending the left
				// half.
				results.AddRange(rightResults.Skip(1));
				return results;
			}

			return new List<CMPointOH> { pointList.First(), pointList.Last() };
		}

		/// <summary>
		/// Finds the perpendicular distance of a point from the points of a line
		/// </summary>
		/// <param name="p">The given point</param>
		/// <param name="point1">First point of the line</param>
		/// <param name="point2">Second point of the line</param>
		/// <returns>The perpendicular distance</returns>
		private static double PerpendicularDistance(CMPointOH p,
													CMPointOH point1,
													CMPointOH point2)
		{
			// Works in the SideOffset and Height plane only, so distance is measured within the
			// cross-section.
			double dx = point2.SideOffset - point1.SideOffset,
				   dy = point2.Height - point1.Height;
			double length = Math.Sqrt(dx * dx + dy * dy);
			// When the chord endpoints coincide the line is undefined, so the plain distance to
			// that point is used instead.
			if (length == 0) return CMPointOH.Distance(p, point1);
			// The cross product of the chord with the offset to p, divided by the chord length;
			// for chord (0,0)-(4,0) and p at (1,3) this gives 12 / 4 = 3.
			return (Math.Abs(dy * (p.SideOffset - point1.SideOffset) - dx * (p.Height - point1.Height)) / length);
		}
	}
}
