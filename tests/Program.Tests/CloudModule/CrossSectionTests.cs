/*
 * Checks cross-section generation on a synthetic roof-ridge cloud, which the constructor writes
 * and opens before every test. Section builds a section at a given x, LoadCache puts sections into
 * the cache, and each test then either collects the raw points or turns them into polylines with
 * GenerateAll. GenerateAll asks the generator for every cached section and returns one
 * key–polyline pair per section. Results are checked against the known ridge height for both the
 * triangulation and image-processing algorithms, with and without simplification and sampling,
 * under cancellation and for empty, flat or tiny sections. Dispose clears any cloud filter so the
 * static module starts clean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PICloudModule;
using Taldavex.CloudModule.DataHolders;
using Taldavex.CloudModule.Interfaces;
using Taldavex.CloudModule.XSectionGenAlgorithms.TriangulationAlgorithms;
using Xunit;

namespace Program.Tests.CloudModule
{
	/// <summary>Cross-sections through a roof ridge along +X (z = 2 - |y| on a 0.1 grid, x 0..10, y -3..3), so a section at x
	/// has height 2 - |offset|; sections sit between grid rows and hold 2 x 61 points.</summary>
	[Collection("CloudModule")]
	public class CrossSectionTests : IDisposable
	{
		/// <summary>
		/// Each instance writes its clouds to its own GUID-named folder, which Dispose deletes
		/// recursively.
		/// </summary>
		readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "CrossSectionTests." + Guid.NewGuid().ToString("N"))).FullName;
		/// <summary>
		/// Default-constructed parameters; the tests use them as the case with no simplification
		/// and no sampling.
		/// </summary>
		static readonly SimplificationParameters NoSimplify = new SimplificationParameters();
		static readonly SamplingParameters NoSample = new SamplingParameters();

		public CrossSectionTests()
		{
			new CloudModuleWrapper();
			string xyz = Path.Combine(dir, "ridge.xyz");
			// 101 rows in x times 61 columns in y gives 6161 points. Invariant formatting keeps
			// '.' as the decimal mark under any culture, so the reader sees the intended numbers.
			File.WriteAllLines(xyz, from i in Enumerable.Range(0, 101) from j in Enumerable.Range(-30, 61)
									select FormattableString.Invariant($"{i / 10.0} {j / 10.0} {2 - Math.Abs(j / 10.0)}"));
			Assert.True(CloudModuleWrapper.Open(new List<string> { xyz }, false));
		}

		public void Dispose()
		{
			CloudModuleWrapper.ClearFilters();
			Directory.Delete(dir, true);
		}

		/// <summary>
		/// Corridor width 0.2 around x, so a section at 2.05 spans 1.95 to 2.15 and holds the rows
		/// x = 2.0 and x = 2.1, i.e. 2 × 61 = 122 points. The same side value is used on both
		/// sides, MinHeight double.MinValue removes no points by height, and key names the section
		/// in the results.
		/// </summary>
		static CMCrossSecCreationPoint Section(double x, double key, double side = 0, List<CMExclusionBounds> exclusions = null) =>
			new CMCrossSecCreationPoint(new CMPointXYZD(x, 0, 0, 0), 0.2, side, side, double.MinValue, exclusions, key);

		static void LoadCache(params CMCrossSecCreationPoint[] sections)
		{
			List<CMCrossSecCreationPoint> list = sections.ToList();
			CloudModuleWrapper.LoadPointsIntoCache(ref list, null);
		}

		/// <summary>Generates every cached section (no section given).</summary>
		static List<KeyValuePair<double, List<List<CMPointOH>>>> GenerateAll(SimplificationParameters simplify, SamplingParameters sample,
			ImageProcessParameters image, TriangulationParameters triangulation, ICMProgressIndicator progress = null)
		{
			// A default creation point selects every section in the cache rather than a single
			// one.
			CMCrossSecCreationPoint none = default;
			return CloudModuleWrapper.XSecGenerator(simplify, sample, ref none, image, triangulation, progress);
		}

		static void AssertFollowsTheRidge(List<List<CMPointOH>> polyline, double tolerance)
		{
			List<CMPointOH> points = polyline.SelectMany(p => p).ToList();
			// The tolerance must hold for every point, so a single point off the ridge fails the
			// test.
			Assert.All(points, p => Assert.Equal(2 - Math.Abs(p.SideOffset), p.Height, tolerance));
			// The first point must lie below −2.5 and the last above 2.5, so the line runs across
			// nearly the whole 6 m width in offset order.
			Assert.True(points.First().SideOffset < -2.5 && points.Last().SideOffset > 2.5);
			// A point above 1.8 shows the peak at offset 0, height 2, was not cut off.
			Assert.Contains(points, p => p.Height > 1.8);
		}

		[Fact]
		public void CollectingFromTheCacheSeesOnlyTheLoadedSections()
		{
			CMCrossSecCreationPoint loaded = Section(2.05, 1), other = Section(7.05, 2);
			LoadCache(loaded);
			// The second argument true reads from the cache, which holds only the section at 2.05,
			// so all 122 points lie in its x range.
			List<CMPoint3D> points = CloudModuleWrapper.CollectXSecPoints(ref loaded, true, false, false);
			Assert.Equal(122, points.Count);
			Assert.All(points, p => Assert.InRange(p.X, 1.95, 2.15));
			// The section at 7.05 was never loaded, so reading it from the cache gives nothing.
			Assert.Empty(CloudModuleWrapper.CollectXSecPoints(ref other, true, false, false));
			// Reading the same section with the cache argument false goes to the cloud itself and
			// finds its 122 points.
			Assert.Equal(122, CloudModuleWrapper.CollectXSecPoints(ref other, false, false, false).Count);
		}

		[Fact]
		public void ExclusionBoundsDropThePointsInsideTheOutlineOrKeepOnlyThemWhenNegated()
		{
			// The right half of the section (offsets 0.05 to 3.5, i.e. y < 0), excluded inside.
			var outline = new List<CMPointOH> { new CMPointOH(0.05, -5), new CMPointOH(0.05, 5), new CMPointOH(3.5, 5), new CMPointOH(3.5, -5) };
			CMCrossSecCreationPoint section = Section(5.05, 1, 0, new List<CMExclusionBounds> { new CMExclusionBounds(CMExclusionBounds.ExclusionMethod.Inside, outline) });
			// With the third argument false the exclusion is not applied and all 122 points
			// return.
			Assert.Equal(122, CloudModuleWrapper.CollectXSecPoints(ref section, false, false, false).Count);
			List<CMPoint3D> kept = CloudModuleWrapper.CollectXSecPoints(ref section, false, true, false);
			// Offsets 0.05 to 3.5 cover y = −0.1 to −3.0: 30 columns × 2 rows = 60 points removed,
			// leaving 62 with y ≥ 0.
			Assert.Equal(62, kept.Count);
			Assert.All(kept, p => Assert.True(p.Y >= 0));
			// The fourth argument negates the outline and keeps only the points inside it: the 60
			// removed above.
			Assert.Equal(60, CloudModuleWrapper.CollectXSecPoints(ref section, false, true, true).Count);

			CloudModuleWrapper.FilterByExclusionBounds(ref section);
			// The filter acts on the open cloud, so reading the whole cloud afterwards yields only
			// the 62 kept points.
			Assert.Equal(62, CloudModuleWrapper.GetCloudPoints(0, 0).Count);
			// Without exclusion bounds the filter still keeps only the section.
			CloudModuleWrapper.ClearFilters();
			CMCrossSecCreationPoint plain = Section(5.05, 1);
			CloudModuleWrapper.FilterByExclusionBounds(ref plain);
			Assert.Equal(122, CloudModuleWrapper.GetCloudPoints(0, 0).Count);
		}

		[Fact]
		public void TriangulationGivesOnePolylinePerSectionOnTheRidgeAlsoSimplifiedAndSampled()
		{
			LoadCache(Section(2.05, 1), Section(7.05, 2));
			var triangulation = new TriangulationParameters(1, 0.15, 0);
			var result = GenerateAll(NoSimplify, NoSample, default, triangulation);
			// One entry per loaded section, ordered by section key.
			Assert.Equal(new[] { 1.0, 2.0 }, result.Select(r => r.Key));
			Assert.All(result, r => AssertFollowsTheRidge(r.Value, 1e-4));

			var thinned = GenerateAll(new SimplificationParameters(true, 0.15), new SamplingParameters(true, 0.05), default, triangulation);
			Assert.All(thinned, r => AssertFollowsTheRidge(r.Value, 0.1));
			// Simplifying at 0.15 and sampling at 0.05 must leave fewer than a quarter of the
			// unthinned points of the first section, while still following the ridge within 0.1.
			Assert.True(thinned[0].Value.Sum(p => p.Count) < result[0].Value.Sum(p => p.Count) / 4);
			// Points that all coincide still give a line.
			var same = new CMPoint3D(1, 2, 3);
			List<CMPoint3D> line = new Cluster3D().ComputePolyLine(new List<CMPoint3D> { same, same, same }, 0.15);
			// Identical input points still give a non-empty line, and every point of it equals the
			// input point.
			Assert.NotEmpty(line);
			Assert.All(line, p => Assert.Equal(same, p));
		}

		[Fact]
		public void ImageProcessingGivesOnePolylinePerSectionOnTheRidgeAlsoQuickSimplifiedAndSampled()
		{
			LoadCache(Section(2.05, 1), Section(7.05, 2));
			var image = new ImageProcessParameters(0.05, 0.5, 0.1, false, 0, 0);
			var result = GenerateAll(NoSimplify, NoSample, image, default);
			Assert.Equal(new[] { 1.0, 2.0 }, result.Select(r => r.Key));
			Assert.All(result, r => AssertFollowsTheRidge(r.Value, 0.1));
			// A weaker field strength makes the ridge two cells thick in places; it is still followed in one part.
			var thick = GenerateAll(NoSimplify, NoSample, new ImageProcessParameters(0.05, 0.5, 0.05, false, 0, 0), default);
			Assert.All(thick, r => AssertFollowsTheRidge(new List<List<CMPointOH>> { Assert.Single(r.Value) }, 0.1));

			var thinned = GenerateAll(new SimplificationParameters(true, 0.15), new SamplingParameters(true, 0.05), image, default);
			Assert.All(thinned, r => AssertFollowsTheRidge(r.Value, 0.1));
			Assert.True(thinned[0].Value.Sum(p => p.Count) < result[0].Value.Sum(p => p.Count) / 4);

			// The quick variant is allowed a looser tolerance of 0.15 instead of 0.1.
			var quick = GenerateAll(NoSimplify, NoSample, new ImageProcessParameters(0.05, 0.5, 0.1, true, 3, 0.3), default);
			Assert.All(quick, r => AssertFollowsTheRidge(r.Value, 0.15));
		}

		[Fact]
		public void TheCollectedPointsLieOnTheGeneratedPolyline()
		{
			CMCrossSecCreationPoint section = Section(5.05, 1);
			LoadCache(section);
			// Without simplification or sampling, the triangulated polyline of this section is
			// expected to pass through the collected points.
			List<List<CMPointOH>> polyline = GenerateAll(NoSimplify, NoSample, default, new TriangulationParameters(1, 0.15, 0))[0].Value;
			List<CMPoint3D> points = CloudModuleWrapper.CollectXSecPoints(ref section, true, false, false);
			CMPointXYZD position = section.PointXYZD;
			List<CMPointOH> projected = CloudModuleWrapper.ProjectXSecPtson2DPlane(ref points, ref position);
			// Projecting the cached points into the section's own 2-D frame makes their deviation
			// from the polyline comparable; a maximum of 1e-6 shows they lie on it.
			var deviation = (CMLineDeviationStatistics)CloudModuleWrapper.ComputeDeviation(ref projected, ref polyline);
			Assert.InRange(deviation.MaxDeviation, 0, 1e-6);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public unsafe void CancellingALongGenerationReturnsEarlyWithoutTheRemainingSections(bool fromNativeHost)
		{
			// More sections than the generator runs at once (twice the processor count).
			int count = 2 * Environment.ProcessorCount + 8;
			// The sections are spread evenly from x = 0.05 towards 9.85, each under its own index
			// as the key.
			LoadCache(Enumerable.Range(0, count).Select(i => Section(0.05 + i * 9.8 / count, i)).ToArray());
			var progress = new FirstProgress();
			var generation = Task.Run(() => GenerateAll(NoSimplify, NoSample, new ImageProcessParameters(0.05, 0.5, 0.1, false, 0, 0), default, progress));
			// Waits, for at most 60 s, until a section has finished, so the cancel arrives during
			// the generation and not before it starts.
			Assert.True(progress.Reached.Wait(TimeSpan.FromSeconds(60)));
			if (fromNativeHost)
				ExtCommand.CancelPolylineGenerationNative(null);
			else
				CloudModuleWrapper.CancelPolylineGeneration();
			var result = generation.Result;
			// Even after cancelling, the result still has one entry per section. Finished sections
			// carry a polyline and those not yet run carry null.
			Assert.Equal(count, result.Count);
			Assert.Contains(result, r => r.Value != null);
			Assert.Contains(result, r => r.Value == null);
		}

		[Fact]
		public void AFlatFloorGivesNoEmptyPartAndSamplesWithEpsilonZero()
		{
			// Two rows of a floor at z = 0, 2 m wide: the image generator finds no ridge on it.
			string floor = Path.Combine(dir, "floor.xyz");
			// 2 rows × 21 columns = 42 points at y −3 to −1 and z = 0. The section at 0.05 takes
			// in both rows.
			File.WriteAllLines(floor, from i in Enumerable.Range(0, 2) from j in Enumerable.Range(0, 21) select FormattableString.Invariant($"{i / 10.0} {-3 + j / 10.0} 0"));
			Assert.True(CloudModuleWrapper.Open(new List<string> { floor }, false));
			LoadCache(Section(0.05, 5));
			var image = GenerateAll(NoSimplify, NoSample, new ImageProcessParameters(0.05, 0.5, 0.5, false, 0, 0), default);
			// Even when no ridge is found, no returned part is empty.
			Assert.All(Assert.Single(image).Value, part => Assert.NotEmpty(part));
			var sampled = GenerateAll(NoSimplify, new SamplingParameters(true, 0), default, new TriangulationParameters(1, 0.15, 0));
			List<CMPointOH> line = Assert.Single(Assert.Single(sampled).Value);
			// A sampling epsilon of 0 reduces the flat line to its two ends, at offsets 1.05 and
			// 2.95, with height 0.
			Assert.Equal(new[] { (1.05, 0.0), (2.95, 0.0) }, line.Select(p => (Math.Round(p.SideOffset, 9), p.Height)));
			var below = GenerateAll(NoSimplify, new SamplingParameters(true, -1), default, new TriangulationParameters(1, 0.15, 0));
			// A negative epsilon must give the same line as an epsilon of 0.
			Assert.Equal(line, Assert.Single(Assert.Single(below).Value));
		}

		[Fact]
		public void ASectionWithoutPointsGivesAnEmptyPolyline()
		{
			// At x = 50 the section lies beyond the cloud's x range of 0 to 10, so key 4 gets an
			// empty polyline rather than null or an error.
			LoadCache(Section(50, 4));
			Assert.Empty(Assert.Single(GenerateAll(NoSimplify, NoSample, default, new TriangulationParameters(1, 0.15, 0))).Value);
		}

		[Fact]
		public void ThreeOrFewerPointsAreReturnedWithoutTriangulation()
		{
			// At the cloud's end only the row x = 10 lies in the section, and 0.15 to each side keeps three of its points.
			LoadCache(Section(10.05, 3, 0.15));
			List<CMPointOH> line = Assert.Single(Assert.Single(GenerateAll(NoSimplify, NoSample, default, new TriangulationParameters(1, 0.15, 0))).Value);
			// The three points come back as the cloud has them: y of 0.1, 0 and −0.1 give offsets
			// −0.1, 0 and 0.1, with heights 2 − 0.1 = 1.9 at the sides and 2 at the ridge.
			Assert.Equal(new[] { (-0.1, 1.9), (0.0, 2.0), (0.1, 1.9) }, line.Select(p => (Math.Round(p.SideOffset, 9), Math.Round(p.Height, 9))));
		}

		/// <summary>Signals the first progress the generation reports (a section is done).</summary>
		class FirstProgress : ICMProgressIndicator
		{
			public readonly ManualResetEventSlim Reached = new ManualResetEventSlim();
			/// <summary>
			/// Only a positive fraction sets the event, so a report of 0 at the start of the
			/// generation does not release the waiting test.
			/// </summary>
			public void Update(float fractionDone) { if (fractionDone > 0) Reached.Set(); }
			public void Update(float fractionDone, string text) => Update(fractionDone);
		}
	}
}
