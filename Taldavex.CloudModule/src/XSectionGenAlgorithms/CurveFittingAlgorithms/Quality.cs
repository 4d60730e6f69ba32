using Taldavex.CloudModule.DataHolders;
using System.Collections.Generic;

namespace Taldavex.CloudModule.XSectionGenAlgorithms.CurveFittingAlgorithms
{
	/// <summary>
	/// Implements the improvement of the quality of polylines
	/// </summary>
	public static class Quality
	{
		/// <summary>
		/// Determines whether three points are on the same polyline
		/// </summary>
		/// <param name="first">First point</param>
		/// <param name="second">Second point</param>
		/// <param name="third">Third Point</param>
		/// <returns>True, if all the points are on the same line. Otherwise, false.</returns>
		private static bool AreOnSameLine(CMPointOH first,
										  CMPointOH second,
										  CMPointOH third)
		{
			// B lies on segment AC exactly when AB + BC equals AC; for points 0, 1 and 3 along one
			// axis that is 1 + 2 = 3.
			double ab = CMPointOH.Distance(first, second),
				   bc = CMPointOH.Distance(second, third),
				   ac = CMPointOH.Distance(third, first);
			// The sums are compared with exact equality, so only points whose distances add up bit
			// for bit count as on one line.
			if (ab + bc == ac) return true;
			else return false;
		}

		/// <summary>
		/// Removes extra points (points that don't increase the quality of the polyline) from the polylines
		/// </summary>
		/// <param name="multiple">The polylines to be processed</param>
		/// <returns>The polylines without the extra points</returns>
		private static List<List<CMPointOH>> RemoveExtraPoints(List<List<CMPointOH>> multiple)
		{
			List<List<CMPointOH>> result = new List<List<CMPointOH>>();
			for (int i = 0, multipleCount = multiple.Count; i < multipleCount; i++) 
			{
				List<CMPointOH> list = new List<CMPointOH>();
				int jCount = multiple[i].Count; int j = 0;
				for (; j < jCount - 2; j++)
				{
					int index = j;
					CMPointOH a = multiple[i][index], 
							  b = multiple[i][index + 1], 
							  c = multiple[i][index + 2];
					bool foundDeletingPosition = false;
					list.Add(a);
					// Walks forward while each triple is collinear, so a run of points on one line
					// collapses to its first point.
					while(AreOnSameLine(a, b, c))
					{
						foundDeletingPosition = true;
						// Stops one triple before the end so that index + 2 stays inside the list.
						if (index >= jCount - 3)
						{
							index = jCount - 2;
							break;
						}
						index++;
						a = multiple[i][index];
						b = multiple[i][index + 1];
						c = multiple[i][index + 2];
					}
					// Resumes after the run; the loop increment then moves past the last checked
					// start point.
					if (foundDeletingPosition) j = index;
				}
				// Copies the last points the triple loop cannot reach, so lists of fewer than
				// three points come back unchanged.
				for (; j < jCount; j++) list.Add(multiple[i][j]);
				result.Add(list);
			}
			return result;
		}
		/// <summary>
		/// Improves the given polylines. Each polyline with at least two points is replaced by the midpoints of its consecutive points, and the points that lie on a straight line are removed afterwards.
		/// </summary>
		/// <param name="multiple">The polylines to be improved -containes more than one polyline-</param>
		/// <returns>The new polylines</returns>
		public static List<List<CMPointOH>> Improve(List<List<CMPointOH>> multiple)
		{
			List<List<CMPointOH>> result = new List<List<CMPointOH>>();
			for (int i = 0, multipleCount = multiple.Count; i < multipleCount; i++)
			{
				List<CMPointOH> list = new List<CMPointOH>();
				int jCount = multiple[i].Count;
				// Empty or single-point polylines have no midpoints and are copied as they are.
				if (jCount < 2) list.AddRange(multiple[i]);
				else
				{
					// A polyline of n points gives n - 1 midpoints, so (0,0), (2,0), (2,2) becomes
					// (1,0), (2,1).
					for (int j = 0; j < jCount - 1; j++)
						list.Add((multiple[i][j] + multiple[i][j + 1]) / 2);
				}
				result.Add(list);
			}
			return RemoveExtraPoints(result);
		}
	}
}
