using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PICloudModule;
using Taldavex.CloudModule.DataHolders;
using Taldavex.CloudWorks.ProgressIndicator;

// Plays the host's data jobs: open a scan it writes, inspect, filter by a boundary, export to .las (through the codec
// service listed in App.config) and reopen the export.
static unsafe class DataJobs
{
	public static void Run()
	{
		string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "CloudModule.DataJobs." + Guid.NewGuid().ToString("N"))).FullName;
		// A 101 x 101 grid over x, y in [0, 10] with z = x and intensity = round(100 y), as scan lines "x y z intensity".
		string scan = Path.Combine(dir, "grid.xyz");
		File.WriteAllLines(scan, Enumerable.Range(0, 101 * 101).Select(n => string.Format(CultureInfo.InvariantCulture, "{0} {1} {0} {2}", n / 101 / 10.0, n % 101 / 10.0, n % 101 * 10)));
		Console.WriteLine("data: open " + CloudModuleWrapper.Open(new List<string> { scan }, false) + ", count " + CloudModuleWrapper.GetPointCount());
		CMBoundingBox box = CloudModuleWrapper.GetBoundingBox(false);
		CMIntensityBounds intensity = CloudModuleWrapper.GetIntensityBounds();
		Console.WriteLine($"data: bounds ({box.Min.X}, {box.Min.Y}, {box.Min.Z}) - ({box.Max.X}, {box.Max.Y}, {box.Max.Z}), intensity {intensity.MinIntensity} - {intensity.MaxIntensity}");
		Console.WriteLine("data: properties " + string.Join(", ", CloudModuleWrapper.GetProperties().Select(p => p.Key)));

		var boundary = new List<List<CMPoint2D>> { new List<CMPoint2D> { new CMPoint2D(2.05, 2.05), new CMPoint2D(2.05, 4.05), new CMPoint2D(4.05, 4.05), new CMPoint2D(4.05, 2.05) } };
		CloudModuleWrapper.FilterBy2DPoints(ref boundary, CMHorizontalExcludeSide.Outside);
		Console.WriteLine("data: kept inside the boundary " + CloudModuleWrapper.GetCloudPoints(0, 0).Count);

		IProgressIndicator indicator = new IProgressIndicator();
		string las = Path.Combine(dir, "kept.las");
		bool exported = CloudModuleWrapper.Export(las, 0, false, 0, CMReduceType.KeepLowest, true, new ProgressBarPI(&indicator));
		Console.WriteLine($"data: export to .las {exported}, indicator at {indicator.Fraction}");
		CloudModuleWrapper.ClearFilters();
		CloudModuleWrapper.Open(new List<string> { las }, false);
		box = CloudModuleWrapper.GetBoundingBox(false);
		Console.WriteLine($"data: reopened .las count {CloudModuleWrapper.GetPointCount()}, bounds ({box.Min.X}, {box.Min.Y}) - ({box.Max.X}, {box.Max.Y}), modes " + string.Join(", ", CloudModuleWrapper.GetAvailableColorModes()));
		CloudModuleWrapper.objPC.Close();
		Directory.Delete(dir, true);
	}
}
