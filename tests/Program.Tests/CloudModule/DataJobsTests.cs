/*
 * Runs the cloud facade's data jobs end to end on files written into a fresh temporary folder for
 * each test. Each test writes a scan, usually the grid, and opens it through the static facade. It
 * then filters, exports, converts, saves or generates, and checks counts, bounds and reopened
 * files. The facade keeps the open cloud and its filters in static state, so Dispose clears the
 * filters, closes the cloud and deletes the folder after every test. Most expected counts follow
 * from the grid: 101 columns of 101 points, so a window 20 tenths wide each way holds 400 points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PICloudModule;
using Taldavex.CloudModule.DataHolders;
using Taldavex.CloudWorks.ProgressIndicator;
using Xunit;

namespace Program.Tests.CloudModule
{
	/// <summary>Data jobs through the facade on a 101 x 101 grid over x, y in [0, 10] with z = x and intensity = round(100 y).</summary>
	[Collection("CloudModule")]
	public class DataJobsTests : IDisposable
	{
		/// <summary>
		/// Each test instance gets its own GUID-named folder, so one test's files cannot collide
		/// with another's, and Dispose can delete the whole tree.
		/// </summary>
		readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "DataJobsTests." + Guid.NewGuid().ToString("N"))).FullName;

		/// <summary>
		/// The created wrapper is discarded and the tests reach the facade only through static
		/// members. For that reason the class shares the CloudModule collection, whose tests xUnit
		/// does not run in parallel.
		/// </summary>
		public DataJobsTests() => new CloudModuleWrapper();

		public void Dispose()
		{
			// Filters are cleared before the cloud is closed, and the folder is deleted only once
			// the cloud is closed.
			CloudModuleWrapper.ClearFilters();
			CloudModuleWrapper.objPC.Close();
			Directory.Delete(dir, true);
		}

		/// <summary>Writes a text scan file of the grid's points with x in [x0, x1] (tenths) and opens it.</summary>
		string Grid(string name = "grid.xyz", int x0 = 0, int x1 = 100, bool open = true)
		{
			string file = Path.Combine(dir, name);
			var text = new StringBuilder();
			// Each row is x y z intensity, with z = x and intensity 10 j. InvariantCulture keeps
			// the decimal point a dot. For x0 = 0 and x1 = 9 this writes columns x = 0.0 .. 0.9,
			// 10 x 101 = 1010 points.
			for (int i = x0; i <= x1; i++)
				for (int j = 0; j <= 100; j++)
					text.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {0} {2}", i / 10.0, j / 10.0, 10 * j));
			File.WriteAllText(file, text.ToString());
			// Callers that build several files pass open = false and open them together
			// afterwards.
			if (open)
				Assert.True(CloudModuleWrapper.Open(new List<string> { file }, false));
			return file;
		}

		/// <summary>
		/// The corners run in order around the square. With 2.05 and 4.05 every edge falls between
		/// grid lines, so exactly x, y in 2.1 .. 4.0 lie inside: 20 x 20 = 400 points, none on an
		/// edge.
		/// </summary>
		static List<CMPoint2D> Square(double from, double to) => new List<CMPoint2D> { new CMPoint2D(from, from), new CMPoint2D(from, to), new CMPoint2D(to, to), new CMPoint2D(to, from) };

		/// <summary>
		/// A zero limit and zero thinning return every visible point, so this is the count after
		/// filters: 10201 with none set.
		/// </summary>
		static int Count() => CloudModuleWrapper.GetCloudPoints(0, 0).Count;

		static (double, double, double, double, double, double) Box(CMBoundingBox b) => (b.Min.X, b.Min.Y, b.Min.Z, b.Max.X, b.Max.Y, b.Max.Z);

		/// <summary>
		/// Rounding to 6 places removes floating-point noise from values built as i / 10.0. Sorting
		/// makes the comparison independent of the order the facade returns points in.
		/// </summary>
		static IEnumerable<(double, double, double)> Xyz(List<CMPoint3D> points) => points.Select(p => (Math.Round(p.X, 6), Math.Round(p.Y, 6), Math.Round(p.Z, 6))).OrderBy(p => p);

		/// <summary>
		/// After a Reopen, the facade's other calls act on the newly opened file.
		/// </summary>
		static bool Reopen(string file, int count) => CloudModuleWrapper.Open(new List<string> { file }, false) && CloudModuleWrapper.GetPointCount() == count;

		[Fact]
		public void OpenATextScanGivesCountBoundsMetadataPropertiesAndModes()
		{
			Grid();
			// 101 x 101 = 10201 points, with intensities from 10 x 0 up to 10 x 100.
			Assert.Equal(10201, CloudModuleWrapper.GetPointCount());
			Assert.Equal((0.0, 0.0, 0.0, 10.0, 10.0, 10.0), Box(CloudModuleWrapper.GetBoundingBox(false)));
			CMIntensityBounds intensity = CloudModuleWrapper.GetIntensityBounds();
			Assert.Equal((0, 1000), (intensity.MinIntensity, intensity.MaxIntensity));
			Assert.Contains(new KeyValuePair<string, string>("Standard.Metadata.RecordCount", "10201"), CloudModuleWrapper.GetIntrinsicMetadata());
			Assert.Equal(new[] { "PointCloudEngine.Property.Location3D", "PointCloudEngine.Property.Intensity" }, CloudModuleWrapper.GetProperties().Select(p => p.Key));
			Assert.Equal(new[] { CMPointColorMode.Intensity, CMPointColorMode.Height, CMPointColorMode.Grayscale }, CloudModuleWrapper.GetAvailableColorModes());
			// -1 means the cloud has no user-defined field yet.
			Assert.Equal(-1, CloudModuleWrapper.GetIndexOfUserDefinedField());
			// The filtered box narrows only the heights, to the limits of the height filters (reversed ones lower first);
			// the whole cloud's box stays as it was.
			var lines = new List<CMLine2DH> { new CMLine2DH { Boundary = Square(2.05, 4.05), LowerLimit = 9, UpperLimit = 3.05 } };
			CloudModuleWrapper.FilterBy2DHPoints(ref lines, CMHorizontalExcludeSide.Outside);
			Assert.Equal((0.0, 0.0, 3.05, 10.0, 10.0, 9.0), Box(CloudModuleWrapper.GetBoundingBox(true)));
			Assert.Equal((0.0, 0.0, 0.0, 10.0, 10.0, 10.0), Box(CloudModuleWrapper.GetBoundingBox(false)));
		}

		[Fact]
		public void WithNoCloudOpenIntensityFiltersDoNothingAndNoAnswerOutlivesTheNextOpen()
		{
			// The failed open leaves no cloud, so the three intensity filters below run against
			// nothing and must return without throwing.
			Assert.Throws<FileNotFoundException>(() => CloudModuleWrapper.Open(new List<string> { Path.Combine(dir, "missing.xyz") }, false));
			CloudModuleWrapper.FilterByIntensityValue(500, false);
			CloudModuleWrapper.FilterByIntensityValueSet(new List<short> { 100 }, false);
			CloudModuleWrapper.FilterByIntensityRange(100, 200, false);
			Assert.Equal(0, CloudModuleWrapper.GetPointCount());
			Assert.Empty(CloudModuleWrapper.GetAvailableColorModes());
			// Without a cloud, GetBoundingBox must not throw either; its value is not checked.
			CloudModuleWrapper.GetBoundingBox(false);
			// Opening the grid afterwards must report the grid's own count, height and modes, with
			// nothing carried over from the empty state.
			Grid();
			Assert.Equal(10201, CloudModuleWrapper.GetPointCount());
			Assert.Equal(10.0, CloudModuleWrapper.GetBoundingBox(false).Max.Z);
			Assert.Equal(3, CloudModuleWrapper.GetAvailableColorModes().Count);
		}

		[Fact]
		public void SeveralFilesOpenAsOneGroupThatFiltersByFile()
		{
			string a = Grid("a.xyz", 0, 9, false), b = Grid("b.xyz", 10, 19, false);
			// Opening as a group writes Final.pcg into the current directory. The test therefore
			// switches into its own folder, and the finally block restores the previous directory
			// even if Open throws.
			string cwd = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(dir);
			try
			{
				Assert.True(CloudModuleWrapper.Open(new List<string> { a, b }, true));
			}
			finally
			{
				Directory.SetCurrentDirectory(cwd);
			}
			Assert.True(File.Exists(Path.Combine(dir, "Final.pcg")));
			// Two files of 10 columns each give 2 x 10 x 101 = 2020 points, and the group adds the
			// Source colour mode.
			Assert.Equal(2020, CloudModuleWrapper.GetPointCount());
			Assert.Contains(CMPointColorMode.Source, CloudModuleWrapper.GetAvailableColorModes());
			CloudModuleWrapper.FilterPointsUsingFilenames(new List<string> { a }, true);
			// Either file holds 1010 points, so this count shows that exactly one file's points
			// were filtered off.
			Assert.Equal(1010, Count());
			// One member of the group, with its Filename field, opens on its own.
			Assert.True(Reopen(Directory.GetFiles(dir, "a*.pcix").Single(), 1010));
		}

		[Fact]
		public void ConvertWritesPciFromATextScanAndALasAndThrowsForAMissingSource()
		{
			string xyz = Grid();
			string las = Path.Combine(dir, "g.las");
			// An export with zero thinning writes the whole grid as LAS, which gives Convert a
			// second source format.
			Assert.True(CloudModuleWrapper.Export(las, 0, false, 0, CMReduceType.KeepLowest, false, null));
			string target = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
			// Each output is named after its source's base name in the target folder: grid.xyz
			// gives grid.pci and g.las gives g.pci, as the Reopen calls below expect.
			Assert.True(CloudModuleWrapper.Convert(xyz, target, null));
			Assert.True(CloudModuleWrapper.Convert(las, target, null));
			Assert.Throws<FileNotFoundException>(() => CloudModuleWrapper.Convert(Path.Combine(dir, "missing.xyz"), target, null));
			Assert.True(Reopen(Path.Combine(target, "grid.pci"), 10201));
			Assert.True(Reopen(Path.Combine(target, "g.pci"), 10201));
		}

		[Fact]
		public void EachFilterShowsInTheCountOfCloudPoints()
		{
			Grid();
			// Clearing first means each filter is counted on its own, not on top of the previous
			// one.
			int Filtered(Action filter)
			{
				CloudModuleWrapper.ClearFilters();
				filter();
				return Count();
			}
			var square = new List<List<CMPoint2D>> { Square(2.05, 4.05) };
			Assert.Equal(400, Filtered(() => CloudModuleWrapper.FilterBy2DPoints(ref square, CMHorizontalExcludeSide.Outside)));
			// Inside hides the 400 points within the square and keeps the rest.
			Assert.Equal(10201 - 400, Filtered(() => CloudModuleWrapper.FilterBy2DPoints(ref square, CMHorizontalExcludeSide.Inside)));
			var lines = new List<CMLine2DH> { new CMLine2DH { Boundary = Square(2.05, 4.05), LowerLimit = 3.05, UpperLimit = 9 } };
			// Because z = x, the band 3.05 .. 9 cuts the square's x range 2.1 .. 4.0 down to 3.1
			// .. 4.0: 10 x 20 = 200 points.
			Assert.Equal(200, Filtered(() => CloudModuleWrapper.FilterBy2DHPoints(ref lines, CMHorizontalExcludeSide.Outside)));
			// A flat TIN at z = 5.05 over the whole grid: Below hides the points under it (x <= 5).
			var tins = new List<CMTinDefinition> { new CMTinDefinition(
				new List<CMPoint3D> { new CMPoint3D(-1, -1, 5.05), new CMPoint3D(-1, 11, 5.05), new CMPoint3D(11, 11, 5.05), new CMPoint3D(11, -1, 5.05) },
				new List<CMFace> { new CMFace { PointIndex1 = 0, PointIndex2 = 1, PointIndex3 = 2 }, new CMFace { PointIndex1 = 0, PointIndex2 = 2, PointIndex3 = 3 } },
				new CMTinSurfaceParameters(0, CMTinSurfaceParameters.CMVerticalExcludeSide.Below)) };
			// Columns x = 5.1 .. 10.0 lie above the surface and stay: 50 columns of 101 points.
			Assert.Equal(50 * 101, Filtered(() => CloudModuleWrapper.FilterByTin(ref tins, false)));
			// Passing the TIN list to GetCloudPoints, with the TIN filter still set, yields the
			// same 5050 points.
			Assert.Equal(50 * 101, CloudModuleWrapper.GetCloudPoints(tins, 0, 0).Count);
			// Intensity 500 = 10 j only on the row y = 5.0: 101 points.
			Assert.Equal(101, Filtered(() => CloudModuleWrapper.FilterByIntensityValue(500, false)));
			// Intensities 100 and 200 are the rows y = 1.0 and y = 2.0, 202 points, and with true
			// they are hidden.
			Assert.Equal(10201 - 202, Filtered(() => CloudModuleWrapper.FilterByIntensityValueSet(new List<short> { 100, 200 }, true)));
			// Both ends are included: the rows y = 1.0 .. 2.0 give 11 x 101 = 1111 points.
			Assert.Equal(11 * 101, Filtered(() => CloudModuleWrapper.FilterByIntensityRange(100, 200, false)));
			// A concave fence whose split must not cut across the edge from its last vertex back to the first.
			var fence = new List<List<CMPoint2D>> { new[] { (4.03, 4.07), (2.03, 2.07), (7.03, 4.07), (7.03, 9.07), (8.03, 1.07), (5.03, 0.07), (0.03, 1.07) }.Select(p => new CMPoint2D(p.Item1, p.Item2)).ToList() };
			Assert.Equal(1990, Filtered(() => CloudModuleWrapper.FilterBy2DPoints(ref fence, CMHorizontalExcludeSide.Outside)));
			// With no filter the whole grid comes back, which shows ClearFilters undid the last
			// fence.
			Assert.Equal(10201, Filtered(() => { }));
		}

		[Fact]
		public void CloudPointsComeLimitedThinnedAndByBoundary()
		{
			Grid();
			// The first argument caps the result at 100 points.
			Assert.Equal(100, CloudModuleWrapper.GetCloudPoints(100, 0).Count);
			// A thinning of 1 leaves 121 = 11 x 11 points, as many as there are whole-unit
			// positions on 0 .. 10 in x and y.
			Assert.Equal(121, CloudModuleWrapper.GetCloudPoints(0, 1).Count);
			Assert.Equal(400, CloudModuleWrapper.GetCloudPoints(new List<List<CMPoint2D>> { Square(2.05, 4.05) }, 0, 0).Count);
		}

		[Fact]
		public void GridSearchFindsTheHighestAndLowestPointPerCell()
		{
			Grid();
			// The 1 x 1 cells start at (0.05, 0.05), and 2 x 2 of them cover x, y 0.05 .. 2.05.
			// The first cell therefore holds x 0.1 .. 1.0, and with z = x its highest z is 1.0 and
			// its lowest 0.1.
			var position = new CMPointXYD(0.05, 0.05, 0);
			// The deep search reads the opened cloud, so it finds points before any cache is
			// loaded.
			List<CMPoint3D> highest = CloudModuleWrapper.FindPointsByGridDeep(CMHeightType.Highest, ref position, 1, 1, 2, 2, null);
			List<CMPoint3D> lowest = CloudModuleWrapper.FindPointsByGridDeep(CMHeightType.Lowest, ref position, 1, 1, 2, 2, null);
			Assert.Equal(new[] { (1.0, 0.1, 1.0), (1.0, 1.1, 1.0), (2.0, 0.1, 2.0), (2.0, 1.1, 2.0) }, Xyz(highest));
			Assert.Equal(new[] { (0.1, 0.1, 0.1), (0.1, 1.1, 0.1), (1.1, 0.1, 1.1), (1.1, 1.1, 1.1) }, Xyz(lowest));
			// The plain search sees only the points loaded into the cache: none yet, then those within the boundary.
			Assert.Empty(CloudModuleWrapper.FindPointsByGrid(CMHeightType.Highest, ref position, 1, 1, 2, 2, null));
			var boundary = Square(-0.05, 2.05);
			// The square -0.05 .. 2.05 takes in the points of all four cells.
			CloudModuleWrapper.LoadPointsIntoCache(ref boundary, null);
			Assert.Equal(4, CloudModuleWrapper.FindPointsByGrid(CMHeightType.Highest, ref position, 1, 1, 2, 2, null).Count);
			// A new boundary replaces the cache.
			boundary = Square(-0.05, 1.05);
			CloudModuleWrapper.LoadPointsIntoCache(ref boundary, null);
			// Only x, y 0 .. 1.0 remain cached, so three cells are empty and the first cell's
			// highest point is the single result.
			Assert.Equal(new[] { (1.0, 0.1, 1.0) }, Xyz(CloudModuleWrapper.FindPointsByGrid(CMHeightType.Highest, ref position, 1, 1, 2, 2, null)));
		}

		[Fact]
		public void CategoryValuesSetByFenceFilterThePoints()
		{
			Grid();
			// Creating the category field gives the user-defined field a valid index, which is
			// checked before any value is written.
			Assert.True(CloudModuleWrapper.CreateCategoryFieldForPointcloud(3));
			Assert.NotEqual(-1, CloudModuleWrapper.GetIndexOfUserDefinedField());
			var fence = Square(2.05, 4.05);
			Assert.True(CloudModuleWrapper.SetCategoryValuesByFence(ref fence, 7));
			// Category 7 marks the 400 fenced points, and filtering by it hides them, leaving
			// 10201 - 400.
			CloudModuleWrapper.FilterPointsByCategory(7);
			Assert.Equal(10201 - 400, Count());
		}

		[Fact]
		public void SaveAsWritesTheWholeCloudOrTheFilteredPoints()
		{
			Grid();
			string all = Path.Combine(dir, "all.pci"), kept = Path.Combine(dir, "kept.pci");
			// With no filter, SaveAs writes all 10201 points; after the square filter below it
			// writes only the 400 kept points.
			Assert.True(CloudModuleWrapper.SaveAs(all, false, true, null));
			var square = new List<List<CMPoint2D>> { Square(2.05, 4.05) };
			CloudModuleWrapper.FilterBy2DPoints(ref square, CMHorizontalExcludeSide.Outside);
			Assert.True(CloudModuleWrapper.SaveAs(kept, false, true, null));
			Assert.True(Reopen(all, 10201));
			Assert.True(Reopen(kept, 400));
		}

		[Fact]
		public unsafe void ExportWritesPciAndLasWholeOrThinnedAndReportsToTheHost()
		{
			Grid();
			// The indicator is a local whose address goes to the progress bar, which is why the
			// method is unsafe. It lives until the method returns, so it covers every Export
			// below.
			IProgressIndicator indicator = new IProgressIndicator();
			var progress = new ProgressBarPI(&indicator);
			var expected = new Dictionary<string, int> { ["all.pci"] = 10201, ["all.las"] = 10201, ["thin.pci"] = 121, ["thin.las"] = 121 };
			// The all files use no thinning and the thin files a thinning of 1, each as PCI and as
			// LAS. This matches the grid's 10201 points and the 121 that a thinning of 1 gives.
			foreach (string name in expected.Keys)
				Assert.True(CloudModuleWrapper.Export(Path.Combine(dir, name), name.StartsWith("all") ? 0 : 1, false, 0, CMReduceType.KeepLowest, true, progress));
			// After the last export the indicator was left at 1.
			Assert.Equal(1, indicator.Fraction);
			foreach (var file in expected)
				Assert.True(Reopen(Path.Combine(dir, file.Key), file.Value), file.Key);
			// The configured LAS service adds its format to the module's read filter.
			Assert.Contains("*.las", Taldavex.CloudModule.PointCloud.PointCloud.GetReadFileFormatsFilter());
			Assert.True(Reopen(Path.Combine(dir, "all.las"), 10201));
			Assert.Equal((0.0, 0.0, 0.0, 10.0, 10.0, 10.0), Box(CloudModuleWrapper.GetBoundingBox(false)));
			Assert.Equal(1000, CloudModuleWrapper.GetIntensityBounds().MaxIntensity);
			// Reopening the LAS file adds the ASPRSClassification mode, which the text scan
			// lacked.
			Assert.Equal(new[] { CMPointColorMode.Intensity, CMPointColorMode.ASPRSClassification, CMPointColorMode.Height, CMPointColorMode.Grayscale }, CloudModuleWrapper.GetAvailableColorModes());
			// The codec writes class 0 for points that had none.
			CloudModuleWrapper.FilterByClassification(new List<int> { 0 }, true);
			Assert.Equal(0, Count());
		}

		[Fact]
		public unsafe void GenerateMakesOneGroupOfTheEnabledScansMovedByTheirStations()
		{
			// The job names two stations by instrument setup id. The second section ties scans to
			// those ids and each scan to an .sdb file in the test folder by name and location.
			string job = Path.Combine(dir, "Job.xml");
			File.WriteAllText(job, "<LandXML xmlns=\"urn:landxml\"><Survey>" +
				"<InstrumentSetup id=\"I1\" stationName=\"North\" instrumentHeight=\"1.5\"><InstrumentPoint>1000 2000 100</InstrumentPoint></InstrumentSetup>" +
				"<InstrumentSetup id=\"I2\" stationName=\"South\" instrumentHeight=\"1.6\"><InstrumentPoint>990 2010 101</InstrumentPoint></InstrumentSetup>" +
				$"</Survey><HexagonLandXML xmlns=\"urn:hexml\"><Survey><InstrumentSetup uniqueID=\"I1\"><Scan name=\"N-1\"><DocFileRef xmlns=\"urn:landxml\" name=\"n1\" location=\"{dir}\"/></Scan>" +
				$"<Scan name=\"N-2\"><DocFileRef xmlns=\"urn:landxml\" name=\"n2\" location=\"{dir}\"/></Scan></InstrumentSetup><InstrumentSetup uniqueID=\"I2\">" +
				$"<Scan name=\"S-1\"><DocFileRef xmlns=\"urn:landxml\" name=\"s1\" location=\"{dir}\"/></Scan></InstrumentSetup></Survey></HexagonLandXML></LandXML>");
			// The scan files hold plain x y z rows: N-1 has two points, and N-2 and S-1 have one
			// each.
			File.WriteAllText(Path.Combine(dir, "n1.sdb"), "0 0 0\n1 0 0\n");
			File.WriteAllText(Path.Combine(dir, "n2.sdb"), "0 1 0\n");
			File.WriteAllText(Path.Combine(dir, "s1.sdb"), "0 0 1\n");
			CloudModuleWrapper.Import(job);
			// Station 0 is enabled with only its scan N-1 and station 1 as a whole. N-2 stays
			// disabled, so no n2.pci may appear.
			CloudModuleWrapper.EnableStation(0, new List<string> { "N-1" });
			CloudModuleWrapper.EnableStation(1, true);
			// Station 1 is moved by (5, 5, 0) at scale 1.
			CloudModuleWrapper.SetTransform(1, new CMTransformations { Translation = new CMPoint3D(5, 5, 0), ScaleFactor = 1 });
			IProgressIndicator indicator = new IProgressIndicator();
			CloudModuleWrapper.Generate("Stations.pcg", dir, new ProgressBarPI(&indicator));
			Assert.Equal(1, indicator.Fraction);
			Assert.False(File.Exists(Path.Combine(dir, "n2.pci")));
			Assert.True(CloudModuleWrapper.Open(new List<string> { Path.Combine(dir, "Stations.pcg") }, false));
			// S-1's (0, 0, 1) moved by (5, 5, 0) gives (5, 5, 1). N-1's points land at station
			// North: x starts from 2000, y is 1000, and z = 100 + 1.5 instrument height, with each
			// point's own x added.
			Assert.Equal(new[] { (5.0, 5.0, 1.0), (2000.0, 1000.0, 101.5), (2001.0, 1000.0, 101.5) }, Xyz(CloudModuleWrapper.GetCloudPoints(0, 0)));
		}

		[Fact]
		public void OpeningAMissingFileFailsAndClosesTheCloudSoAFilterFails()
		{
			Grid();
			// The failed open of a missing file also closes the grid that was open before it.
			Assert.Throws<FileNotFoundException>(() => CloudModuleWrapper.Open(new List<string> { Path.Combine(dir, "missing.xyz") }, false));
			var square = new List<List<CMPoint2D>> { Square(2.05, 4.05) };
			// The filter then reports the closed cloud with this exact message instead of doing
			// nothing.
			Assert.Equal("Point cloud is not opened.", Assert.Throws<InvalidOperationException>(() => CloudModuleWrapper.FilterBy2DPoints(ref square, CMHorizontalExcludeSide.Outside)).Message);
		}

		[Fact]
		public void AThinnedExportRightAfterOpenKeepsEachPointsIntensityAndTheClasses()
		{
			// 16 points on a 4 x 4 grid of whole units, each with its own intensity 10, 20, ..
			// 160.
			var rows = Enumerable.Range(0, 16).Select(n => (x: n / 4 * 1.0, y: n % 4 * 1.0, i: (short)(10 + 10 * n))).ToList();
			var lines = rows.Select(r => $"{r.x} {r.y} 0 {r.i}").ToList();
			// A 17th point, at (0, 0) with intensity 999, duplicates the first row's position and
			// is placed right after it.
			lines.Insert(1, "0 0 0 999");
			string xyz = Path.Combine(dir, "c.xyz"), las = Path.Combine(dir, "c.las"), thin = Path.Combine(dir, "thin.pci"), thinLas = Path.Combine(dir, "thin2.pci");
			File.WriteAllLines(xyz, lines);
			Assert.True(Reopen(xyz, 17));
			// Thinning by 0.5 runs straight after the open.
			Assert.True(CloudModuleWrapper.Export(thin, 0.5, false, 0, CMReduceType.KeepLowest, true, null));
			Assert.True(CloudModuleWrapper.Export(las, 0, false, 0, CMReduceType.KeepLowest, true, null));
			Assert.True(Reopen(las, 17));
			// The full LAS export keeps all 17 points, and when reopened it thins to 16 in the
			// same way.
			Assert.True(CloudModuleWrapper.Export(thinLas, 0.5, false, 0, CMReduceType.KeepLowest, true, null));
			Assert.True(Reopen(thinLas, 16));
			Assert.Contains(CMPointColorMode.ASPRSClassification, CloudModuleWrapper.GetAvailableColorModes());
			// The point sharing (0, 0) with another is written once, and every point keeps its own intensity.
			Assert.True(Reopen(thin, 16));
			// Each of the 16 intensities must select exactly its own point. So the single point
			// kept at (0, 0) carries 10, not 999.
			foreach (var r in rows)
			{
				CloudModuleWrapper.ClearFilters();
				CloudModuleWrapper.FilterByIntensityValue(r.i, false);
				Assert.Equal(new[] { (r.x, r.y, 0.0) }, Xyz(CloudModuleWrapper.GetCloudPoints(0, 0)));
			}
		}

		[Fact]
		public void ExportIntoAMissingFolderFails()
		{
			Grid();
			// A folder that does not exist makes Export return false rather than throw.
			Assert.False(CloudModuleWrapper.Export(Path.Combine(dir, "no", "such.pci"), 0, false, 0, CMReduceType.KeepLowest, false, null));
		}
	}
}
