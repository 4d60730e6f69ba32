/*
 * Exercises the static CloudModuleWrapper facade and the point set helpers behind it, working
 * through real files in a temporary folder for each test instance. Each test constructs the
 * wrapper to start the module, writes a small job, cloud or group file, calls the facade and
 * checks what comes back: station lists, station info, panorama paths, projections, deviation
 * statistics and visualization constraints. The facade's state is static and shared, so the shared
 * collection name makes xUnit run these tests one after another together with the cross-section
 * tests. Tests that change the constraints restore the defaults before they end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using PICloudModule;
using Taldavex.CloudModule.DataHolders;
using Taldavex.CloudModule.MultiStation;
using Taldavex.CloudModule.PointCloud;
using Taldavex.CloudModule.Utilities;
using Xunit;

namespace Program.Tests.CloudModule
{
	/// <summary>The facade keeps its cloud and scan job in static fields, so these tests run one at a time.</summary>
	[Collection("CloudModule")]
	public class CloudModuleWrapperTests : IDisposable
	{
		/// <summary>
		/// A fresh GUID gives every test instance its own folder, so job files, Images folders and
		/// clouds from different tests never mix; Dispose deletes it recursively.
		/// </summary>
		readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "CloudModuleTests." + Guid.NewGuid().ToString("N"))).FullName;

		/// <summary>
		/// Only the construction matters: it starts the module whose static state the facade's
		/// calls use, and the instance itself is thrown away.
		/// </summary>
		public CloudModuleWrapperTests() => new CloudModuleWrapper();

		public void Dispose() => Directory.Delete(dir, true);

		/// <summary>A job file with two stations (two scans and one scan); attributes can be left out to break it.</summary>
		string WriteHeXml(string stationName = "stationName=\"North\"")
		{
			// Survey setups sit in the urn:landxml namespace and their scans in the urn:hexml
			// block, joined by id and uniqueID. Each DocFileRef points its location at the test
			// folder. Passing an empty stationName leaves I1 without that attribute.
			string job = Path.Combine(dir, "Job.xml");
			File.WriteAllText(job, "<LandXML xmlns=\"urn:landxml\"><Survey>" +
				$"<InstrumentSetup id=\"I1\" {stationName} instrumentHeight=\"1.5\"><InstrumentPoint>1000 2000 100</InstrumentPoint></InstrumentSetup>" +
				"<InstrumentSetup id=\"I2\" stationName=\"South\" instrumentHeight=\"1.6\"><InstrumentPoint>990 2010 101</InstrumentPoint></InstrumentSetup>" +
				"</Survey><HexagonLandXML xmlns=\"urn:hexml\"><Survey><InstrumentSetup uniqueID=\"I1\">" +
				$"<Scan name=\"N-1\"><DocFileRef xmlns=\"urn:landxml\" name=\"n1\" location=\"{dir}\"/></Scan>" +
				$"<Scan name=\"N-2\"><DocFileRef xmlns=\"urn:landxml\" name=\"n2\" location=\"{dir}\"/></Scan></InstrumentSetup>" +
				$"<InstrumentSetup uniqueID=\"I2\"><Scan name=\"S-1\"><DocFileRef xmlns=\"urn:landxml\" name=\"s1\" location=\"{dir}\"/></Scan></InstrumentSetup>" +
				"</Survey></HexagonLandXML></LandXML>");
			return job;
		}

		[Fact]
		public void ExitEndsTheModuleAndANewWrapperStartsAgain()
		{
			string xyz = Path.Combine(dir, "two.xyz");
			File.WriteAllLines(xyz, new[] { "0 0 0", "1 1 1" });
			// Exit followed by a new wrapper must bring the module back, which shows when Open and
			// reading the points work again afterwards.
			CloudModuleWrapper.Exit();
			new CloudModuleWrapper();
			Assert.True(CloudModuleWrapper.Open(new List<string> { xyz }, false));
			// Cloud 0, scan 0 holds both lines of the file, so no point is lost or merged after
			// the restart.
			Assert.Equal(2, CloudModuleWrapper.GetCloudPoints(0, 0).Count);
		}

		[Fact]
		public void HeXmlImportGivesStationsScansInfoAndPanoramas()
		{
			string job = WriteHeXml();
			// Empty files are enough because only the file names are checked. The panoramas are
			// expected in scan order across stations: station 0 scans 0 and 1 get the first two
			// names, and station 1 scan 0 gets the third.
			Directory.CreateDirectory(Path.Combine(dir, "Images"));
			string[] panoramas = { "panorama_0000000000001", "panorama_0000000000002", "panorama_0000000000003" };
			foreach (string name in panoramas)
				File.WriteAllText(Path.Combine(dir, "Images", name + ".jpg"), "");

			CloudModuleWrapper.Import(job);

			Assert.Equal(new[] { "North", "South" }, CloudModuleWrapper.GetStations());
			Assert.Equal(new[] { "N-1", "N-2" }, CloudModuleWrapper.GetScans(0));
			StationInfo info = CloudModuleWrapper.GetStationInfo(1);
			// The InstrumentPoint text "990 2010 101" is expected as northing, easting and
			// orthogonal height, in that order, with the setup id as StationId.
			Assert.Equal(("I2", 990.0, 2010.0, 101.0, 1.6), (info.StationId, info.Northing, info.Easting, info.OrthogonalHeight, info.InstrumentHeight));
			var given = new[] { (0, 0), (0, 1), (1, 0) }.Select(s => Path.GetFileNameWithoutExtension(CloudModuleWrapper.GetPanoramicPicture(s.Item1, s.Item2)));
			Assert.Equal(panoramas, given);
			// Station 1 has only one scan, so index 1 there is out of range and the result is an
			// empty string rather than an exception.
			Assert.Equal("", CloudModuleWrapper.GetPanoramicPicture(1, 1));
		}

		[Fact]
		public void EnableStationAfterDisableKeepsTheScanNames()
		{
			CloudModuleWrapper.Import(WriteHeXml());
			// Disabling a station, enabling it again and enabling another station with an explicit
			// scan list must not overwrite station 0's scan names.
			CloudModuleWrapper.EnableStation(0, true);
			CloudModuleWrapper.EnableStation(0, false);
			CloudModuleWrapper.EnableStation(1, new List<string> { "S-1" });
			Assert.Equal(new[] { "N-1", "N-2" }, CloudModuleWrapper.GetScans(0));
		}

		[Fact]
		public void HeXmlWithoutRequiredAttributesFailsAndKeepsThePreviousJob()
		{
			CloudModuleWrapper.Import(WriteHeXml());
			// Without stationName the import throws NullReferenceException, and the previously
			// imported job must still be the active one.
			Assert.Throws<NullReferenceException>(() => CloudModuleWrapper.Import(WriteHeXml(stationName: "")));
			Assert.Equal(new[] { "North", "South" }, CloudModuleWrapper.GetStations());
			File.WriteAllText(Path.Combine(dir, "Broken.xml"), "<LandXML xmlns=\"urn:landxml\"><Survey>");
			// A truncated document throws XmlException, and again the earlier stations stay in
			// place.
			Assert.Throws<XmlException>(() => CloudModuleWrapper.Import(Path.Combine(dir, "Broken.xml")));
			Assert.Equal(new[] { "North", "South" }, CloudModuleWrapper.GetStations());
		}

		[Fact]
		public void GeoPadImportGivesStationNamesInfoAndScans()
		{
			// Station indexes follow the insertion order of the dictionary, not the names: A is
			// station 0 (Zulu) and B is station 1 (Alpha). The scans dictionary is keyed by those
			// indexes.
			var stations = new Dictionary<string, StationInfo> { ["A"] = new StationInfo { StationId = "A", StationName = "Zulu", Northing = 10 }, ["B"] = new StationInfo { StationName = "Alpha" } };
			CloudModuleWrapper.Import(dir, stations, new Dictionary<int, List<string>> { [0] = new List<string> { "a1", "a2" }, [1] = new List<string> { "b1" } });
			Assert.Equal(new[] { "Zulu", "Alpha" }, CloudModuleWrapper.GetStations());
			Assert.Equal("A", CloudModuleWrapper.GetStationInfo(0).StationId);
			Assert.Equal(new[] { "a1", "a2" }, CloudModuleWrapper.GetScans(0));
			// A station index past the stations' entries gets its scans but no station info.
			CloudModuleWrapper.Import(dir, stations, new Dictionary<int, List<string>> { [0] = new List<string> { "a1" }, [2] = new List<string> { "c1" } });
			Assert.Equal(new[] { "c1" }, CloudModuleWrapper.GetScans(2));
			// With no third station entry, index 2 still returns a StationInfo, but its StationId
			// is null.
			Assert.Null(CloudModuleWrapper.GetStationInfo(2).StationId);
		}

		[Fact]
		public void ProjectionToTheSectionAndBackGivesThePointsOnIt()
		{
			// The section origin is (1, 1, 0) with direction π/2. Point (2, 1, 5) is expected at
			// side offset 1 and height 5, and (-1, 1, 7) at -2 and 7. Rounding to 9 digits absorbs
			// the floating error of cos(π/2).
			var section = new CMPointXYZD(1, 1, 0, Math.PI / 2);
			var points = new List<CMPoint3D> { new CMPoint3D(2, 1, 5), new CMPoint3D(-1, 1, 7) };
			List<CMPointOH> projected = CloudModuleWrapper.ProjectXSecPtson2DPlane(ref points, ref section);
			Assert.Equal(new[] { (1.0, 5.0), (-2.0, 7.0) }, projected.Select(p => (Math.Round(p.SideOffset, 9), p.Height)));
			var polyline = new List<List<CMPointOH>> { projected };
			List<CMPoint3D> back = CloudModuleWrapper.Project2DPtson3DPlane(ref polyline, ref section)[0];
			// Projecting the 2-D points back with the same section must give the original X, Y and
			// Z again.
			Assert.Equal(new[] { (2.0, 1.0, 5.0), (-1.0, 1.0, 7.0) }, back.Select(p => (Math.Round(p.X, 9), Math.Round(p.Y, 9), p.Z)));
		}

		[Fact]
		public void DeviationGivesMaxMeanAndRmsOfThePointsThatProjectOntoThePolyline()
		{
			// (0, 0) lies on the first vertex, at distance 0; (12, 1) lies beyond the end and is not counted.
			var points = new List<CMPointOH> { new CMPointOH(0, 0), new CMPointOH(2, 1), new CMPointOH(5, -3), new CMPointOH(12, 1) };
			var polyline = new List<List<CMPointOH>> { new List<CMPointOH> { new CMPointOH(0, 0), new CMPointOH(10, 0) } };
			// Worked numbers: the counted distances are 0, 1 and 3. That gives a maximum of 3, a
			// mean of (0 + 1 + 3) / 3 = 4/3 and an RMS of sqrt((0 + 1 + 9) / 3) = sqrt(10/3).
			var result = (CMLineDeviationStatistics)CloudModuleWrapper.ComputeDeviation(ref points, ref polyline);
			Assert.Equal(3, result.MaxDeviation, 9);
			Assert.Equal(4 / 3.0, result.MeanDeviation, 9);
			Assert.Equal(Math.Sqrt(10 / 3.0), result.RootMeanSquareDeviation, 9);
		}

		[Fact]
		public void GpcReferencesAreTheGroupsLocationsAndAMalformedGroupFails()
		{
			string pcg = Path.Combine(dir, "Group.pcg");
			File.WriteAllText(pcg, "<pointCloudGroup><pointClouds><pointCloud><location>a.pci</location></pointCloud>" +
				"<pointCloud><location>sub/b.pci</location></pointCloud></pointClouds></pointCloudGroup>");
			// The locations come back verbatim and in document order; relative paths such as
			// sub/b.pci are not resolved against the group file.
			Assert.Equal(new[] { "a.pci", "sub/b.pci" }, CloudModuleWrapper.GetGpcReferencesFilepaths(pcg));
			File.WriteAllText(pcg, "<pointCloudGroup>");
			// An unclosed root element makes the call throw XmlException with exactly this
			// message.
			Assert.Equal("Pcg FileFormat is wrong", Assert.Throws<XmlException>(() => CloudModuleWrapper.GetGpcReferencesFilepaths(pcg)).Message);
		}

		[Fact]
		public void VersionNamesTheModuleAndTheEngineIsNotInstalledHere()
		{
			// GetVersion(false) returns a single entry. The engine check is expected to be false
			// on a test machine.
			Assert.StartsWith("Taldavex.CloudModule:", Assert.Single(CloudModuleWrapper.GetVersion(false)));
			Assert.False(CloudModuleWrapper.ValidatePCEInstallation());
		}

		[Fact]
		public void VisualizationConstraintsAreSetAndRestored()
		{
			// Restoring first makes the captured defaults independent of what earlier tests left
			// in the shared static state.
			CloudModuleWrapper.RestoreDefaultVisualizationConstraints();
			CMVisualizationConstraints defaults = CloudModuleWrapper.GetVisualizationConstraints();
			CloudModuleWrapper.SetVisualizationConstraints(new CMVisualizationConstraints { MaxDisplayPointLimit = 5000, MaxLoadPointLimit = 20000, RenderError = 0.5 });
			CMVisualizationConstraints set = CloudModuleWrapper.GetVisualizationConstraints();
			Assert.Equal((5000, 20000, 0.5), (set.MaxDisplayPointLimit, set.MaxLoadPointLimit, set.RenderError));
			CloudModuleWrapper.RestoreDefaultVisualizationConstraints();
			Assert.Equal(defaults, CloudModuleWrapper.GetVisualizationConstraints());
		}

		[Fact]
		public void ANonPositiveDisplayLimitRestoresOnlyThatLimit()
		{
			CloudModuleWrapper.RestoreDefaultVisualizationConstraints();
			int defaultDisplay = CloudModuleWrapper.GetVisualizationConstraints().MaxDisplayPointLimit;
			CloudModuleWrapper.SetVisualizationConstraints(new CMVisualizationConstraints { MaxDisplayPointLimit = 5000, MaxLoadPointLimit = 20000, RenderError = 0.5 });
			// A display limit of 0 resets only that limit to its default. The load limit 1 and
			// render error 9 passed in the same call do not take effect, so 20000 and 0.5 from
			// before remain.
			CloudModuleWrapper.SetVisualizationConstraints(new CMVisualizationConstraints { MaxDisplayPointLimit = 0, MaxLoadPointLimit = 1, RenderError = 9 });
			CMVisualizationConstraints now = CloudModuleWrapper.GetVisualizationConstraints();
			Assert.Equal((defaultDisplay, 20000, 0.5), (now.MaxDisplayPointLimit, now.MaxLoadPointLimit, now.RenderError));
			// Restores the defaults so later tests in the collection do not inherit 20000 and 0.5.
			CloudModuleWrapper.RestoreDefaultVisualizationConstraints();
		}

		[Fact]
		public void PointSetProcessingSmoothsThinsAndDropsOutliers()
		{
			// A 10 x 10 grid at spacing 1 on z = 0, with one point lifted far off the plane.
			List<CMPoint3D> grid = Enumerable.Range(0, 100).Select(i => new CMPoint3D(i % 10, i / 10, i == 55 ? 50 : 0)).ToList();
			// Index 55 lifts (5, 5) to z = 50. Among the 99 flat points every nearest neighbour is
			// 1 away, even around the hole at (5, 5), so the spacing with k = 1 is 1.
			Assert.Equal(1, PointSetProcessing.AverageSpacingOfPointSet(grid.Where(p => p.Z == 0).ToList(), 1), 9);
			// With k = 4, the lifted point's nearest neighbours are the four flat points next to
			// it. The mean of their heights and its own is (50 + 0 + 0 + 0 + 0) / 5 = 10.
			Assert.Equal(10, PointSetProcessing.SmoothingOfPointSet(grid, 4).Single(p => p.X == 5 && p.Y == 5).Z, 9);
			// Dropping 1 % of 100 points removes (int)(100 × 1 / 100) = 1 point, the one with the
			// largest neighbour distance: the lifted point.
			List<CMPoint3D> kept = PointSetProcessing.OutlierRemoval(grid, 4, 1);
			Assert.Equal(99, kept.Count);
			Assert.DoesNotContain(kept, p => p.Z != 0);
			// Dropping 50 % of 100 points keeps 100 − 50 = 50.
			Assert.Equal(50, PointSetProcessing.RandomSimplifyingOfPointSet(grid, 50).Count);
			// Cells of size 2 split the 10 × 10 grid into 5 × 5 = 25 cells. The cell that held (5,
			// 5) still has three other points, so all 25 cells stay occupied.
			Assert.Equal(25, PointSetProcessing.GridSimplifyingOfPointSet(grid.Where(p => p.Z == 0).ToList(), 2).Count);
			Assert.Empty(PointSetProcessing.GridSimplifyingOfPointSet(new List<CMPoint3D>(), 2));
		}

		[Fact]
		public void ASectionWithoutLateralExtentsStaysWithinTheCorridorWidth()
		{
			var creation = new CMCrossSecCreationPoint { PointXYZD = new CMPointXYZD(0, 0, 0, 0), CorridorWidth = 0.5, MinHeight = double.MinValue };
			List<CMPlane> planes = CloudModuleUtility.CreatePlanesFromXSectionCreationPoint(creation);
			var alongCorridor = new CMPoint3D(5, 0, 0);
			// A point 5 along X from the creation point gives a negative value, normal · p +
			// offset < 0, for at least one plane. So even with side extents of 0 the planes still
			// limit the section.
			Assert.Contains(planes, p => p.Normal.X * alongCorridor.X + p.Normal.Y * alongCorridor.Y + p.Normal.Z * alongCorridor.Z + p.Offset < 0);
		}
	}
}
