/*
 * Drives the cloud module through CloudModuleWrapper's static calls in one pass over a temporary
 * folder. It writes a LandXML job with two stations, three scans and empty panorama files, imports
 * it, lists the stations, scans and panoramas, toggles and transforms stations, and runs Generate
 * without scan files. It then imports a GeoPad job, projects points through a cross-section and
 * back, measures their deviation, round-trips the visualization constraints and runs
 * PointSetProcessing on a small plane. Rendering, DataJobs and CrossSection run next, and Exit
 * comes last, before the folder is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PICloudModule;
using Taldavex.CloudModule.DataHolders;
using Taldavex.CloudModule.MultiStation;
using Taldavex.CloudModule.PointCloud;
using Taldavex.CloudWorks.ProgressIndicator;

// Plays the native host: drives the cloud module through its facade and shows what comes back.
unsafe class Program
{
	static void Main()
	{
		string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "CloudModule.Example." + Guid.NewGuid().ToString("N"))).FullName;
		// The instance is not kept; only its construction matters, since every later call is
		// static.
		new CloudModuleWrapper();
		Console.WriteLine("version: " + string.Join(", ", CloudModuleWrapper.GetVersion(false)));
		Console.WriteLine("engine installed: " + CloudModuleWrapper.ValidatePCEInstallation());

		// A job file with two stations and their scans, and one panorama per scan in Images beside it.
		string job = Path.Combine(dir, "Job.xml");
		// The second Survey part ties scans to stations by uniqueID values that match the first
		// part's id values. This gives North the scans N-1 and N-2 and South the scan S-1, and
		// every DocFileRef points at this folder.
		File.WriteAllText(job, "<LandXML xmlns=\"urn:landxml\"><Survey>" +
			"<InstrumentSetup id=\"I1\" stationName=\"North\" instrumentHeight=\"1.5\"><InstrumentPoint>1000 2000 100</InstrumentPoint></InstrumentSetup>" +
			"<InstrumentSetup id=\"I2\" stationName=\"South\" instrumentHeight=\"1.6\"><InstrumentPoint>990 2010 101</InstrumentPoint></InstrumentSetup>" +
			"</Survey><HexagonLandXML xmlns=\"urn:hexml\"><Survey>" +
			"<InstrumentSetup uniqueID=\"I1\"><Scan name=\"N-1\"><DocFileRef xmlns=\"urn:landxml\" name=\"n1\" location=\"" + dir + "\"/></Scan>" +
			"<Scan name=\"N-2\"><DocFileRef xmlns=\"urn:landxml\" name=\"n2\" location=\"" + dir + "\"/></Scan></InstrumentSetup>" +
			"<InstrumentSetup uniqueID=\"I2\"><Scan name=\"S-1\"><DocFileRef xmlns=\"urn:landxml\" name=\"s1\" location=\"" + dir + "\"/></Scan></InstrumentSetup>" +
			"</Survey></HexagonLandXML></LandXML>");
		Directory.CreateDirectory(Path.Combine(dir, "Images"));
		foreach (string pano in new[] { "panorama_0000000000001", "panorama_0000000000002", "panorama_0000000000003" })
			File.WriteAllText(Path.Combine(dir, "Images", pano + ".jpg"), "");
		CloudModuleWrapper.Import(job);
		List<string> stations = CloudModuleWrapper.GetStations();
		// A station's position in the list from GetStations is the index that GetStationInfo and
		// GetScans take.
		for (int i = 0; i < stations.Count; i++)
		{
			StationInfo info = CloudModuleWrapper.GetStationInfo(i);
			Console.WriteLine($"station {i}: {stations[i]} (id {info.StationId}) N {info.Northing} E {info.Easting} H {info.OrthogonalHeight} + {info.InstrumentHeight}");
			List<string> scans = CloudModuleWrapper.GetScans(i);
			for (int s = 0; s < scans.Count; s++)
				Console.WriteLine($"  scan {scans[s]}, panorama {Path.GetFileName(CloudModuleWrapper.GetPanoramicPicture(i, s))}");
		}
		CloudModuleWrapper.EnableStation(0, true);
		CloudModuleWrapper.EnableStation(0, false);
		// After station 0 is enabled and then disabled, only scan S-1 of station 1 is enabled; the
		// print below then shows station 0's scans.
		CloudModuleWrapper.EnableStation(1, new List<string> { "S-1" });
		CloudModuleWrapper.SetTransform(1, new CMTransformations { Translation = new CMPoint3D(5, 5, 0), ScaleFactor = 1 });
		Console.WriteLine("scans of station 0 after enable and disable: " + string.Join(", ", CloudModuleWrapper.GetScans(0)));

		// The scan files are not there, so every scan is skipped, and the host's indicator still reaches the end.
		IProgressIndicator indicator = new IProgressIndicator();
		// The indicator lives on Main's stack and ProgressBarPI gets its address, so the Fraction
		// read after Generate shows what was written through that pointer.
		CloudModuleWrapper.Generate("Stations.pcg", dir, new ProgressBarPI(&indicator));
		Console.WriteLine($"generate without scan files: indicator at {indicator.Fraction}, group written: {File.Exists(Path.Combine(dir, "Stations.pcg"))}");

		// A GeoPad job: a folder of scan files, the stations' survey data and each station's scans.
		CloudModuleWrapper.Import(dir, new Dictionary<string, StationInfo> { ["A"] = new StationInfo { StationId = "A", StationName = "A", Northing = 10, Easting = 20 } },
			new Dictionary<int, List<string>> { [0] = new List<string> { "a1", "a2" } });
		Console.WriteLine($"GeoPad station 0: {CloudModuleWrapper.GetStations()[0]}, scans {string.Join(", ", CloudModuleWrapper.GetScans(0))}");

		// A cross-section along +X at the origin: project points onto its plane and back.
		CMPointXYZD section = new CMPointXYZD(0, 0, 0, 0);
		List<CMPoint3D> points = new List<CMPoint3D> { new CMPoint3D(0, 1, 2), new CMPoint3D(0, -2, 3), new CMPoint3D(-3, 0.5, 1) };
		// Both arguments are passed by ref, so the call may replace the caller's list and section
		// variables.
		List<CMPointOH> projected = CloudModuleWrapper.ProjectXSecPtson2DPlane(ref points, ref section);
		Console.WriteLine("projected (offset, height): " + string.Join(" ", projected.Select(p => $"({p.SideOffset:0.###}, {p.Height:0.###})")));
		List<List<CMPointOH>> polyline = new List<List<CMPointOH>> { new List<CMPointOH> { new CMPointOH(-3, 0), new CMPointOH(3, 0) } };
		List<List<CMPoint3D>> back = CloudModuleWrapper.Project2DPtson3DPlane(ref polyline, ref section);
		Console.WriteLine("polyline in 3-D: " + string.Join(" ", back[0].Select(p => $"({p.X:0.###}, {p.Y:0.###}, {p.Z:0.###})")));
		// The result is cast, so any other type coming back throws InvalidCastException.
		CMLineDeviationStatistics deviation = (CMLineDeviationStatistics)CloudModuleWrapper.ComputeDeviation(ref projected, ref polyline);
		Console.WriteLine($"deviation: max {deviation.MaxDeviation:0.###}, mean {deviation.MeanDeviation:0.###}, RMS {deviation.RootMeanSquareDeviation:0.###}");

		CloudModuleWrapper.SetVisualizationConstraints(new CMVisualizationConstraints { MaxDisplayPointLimit = 5000, MaxLoadPointLimit = 20000, RenderError = 0.5 });
		CMVisualizationConstraints constraints = CloudModuleWrapper.GetVisualizationConstraints();
		Console.WriteLine($"constraints: display {constraints.MaxDisplayPointLimit}, load {constraints.MaxLoadPointLimit}, error {constraints.RenderError}");
		// The constraints are set, read back, restored and read again, so the two prints compare
		// the values set with the defaults.
		CloudModuleWrapper.RestoreDefaultVisualizationConstraints();
		constraints = CloudModuleWrapper.GetVisualizationConstraints();
		Console.WriteLine($"defaults: display {constraints.MaxDisplayPointLimit}, load {constraints.MaxLoadPointLimit}, error {constraints.RenderError}");

		// The module's own point set processing on a small noisy plane.
		Random random = new Random(1);
		// The fixed seed gives the same cloud on each run: 100 points on a 10 x 10 grid, with x =
		// i % 10, y = i / 10 by integer division and z in [0, 0.1).
		List<CMPoint3D> cloud = Enumerable.Range(0, 100).Select(i => new CMPoint3D(i % 10, i / 10, random.NextDouble() * 0.1)).ToList();
		Console.WriteLine($"point set: spacing {PointSetProcessing.AverageSpacingOfPointSet(cloud, 4):0.###}, smoothed {PointSetProcessing.SmoothingOfPointSet(cloud, 4).Count}, " +
			$"outliers removed {PointSetProcessing.OutlierRemoval(cloud, 4, 10).Count}, random {PointSetProcessing.RandomSimplifyingOfPointSet(cloud, 50).Count}, grid {PointSetProcessing.GridSimplifyingOfPointSet(cloud, 2).Count}");

		Rendering.Run();
		DataJobs.Run();
		CrossSection.Run();
		// Exit runs only after the three example runs, and the folder is deleted after Exit.
		CloudModuleWrapper.Exit();
		Directory.Delete(dir, true);
	}
}
