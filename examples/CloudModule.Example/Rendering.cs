using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PICloudModule;
using Taldavex.CloudModule.DataHolders;
using Taldavex.CloudModule.PointCloud;
using Taldavex.CloudWorks.ProgressIndicator;

// Plays the host's viewer: one render of a small coloured scan, the points arriving through DataLoaded.
static unsafe class Rendering
{
	public static void Run()
	{
		string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "CloudModule.Rendering." + Guid.NewGuid().ToString("N"))).FullName;
		// A 10 x 10 grid rising along x, as scan lines "x y z intensity r g b".
		string scan = Path.Combine(dir, "scan.xyz");
		File.WriteAllLines(scan, Enumerable.Range(0, 100).Select(n => $"{n / 10} {n % 10} {n / 10 * 0.5} {100 + n} {25 * (n / 10)} {25 * (n % 10)} 200"));
		CloudModuleWrapper.Open(new List<string> { scan }, false);
		Console.WriteLine("render: colour modes " + string.Join(", ", CloudModuleWrapper.GetAvailableColorModes()));

		int arrived = 0;
		CMPointData? sample = null;
		var last = new ManualResetEventSlim();
		PointCloudDataEventHandler loaded = (sender, e) =>
		{
			arrived += e.data.Count;
			sample = sample ?? e.data.Cast<CMPointData?>().FirstOrDefault(p => p.Value.Location.X == 9 && p.Value.Location.Y == 0);
			if (e.isLast) last.Set();
		};
		PointCloudRenderer.Instance.DataLoaded += loaded;
		CloudModuleWrapper.SetColorMapping(CMPointColorMode.Color);
		// Straight down on the whole cloud, as the module computes the camera for a viewer of 800 x 600.
		CameraParameters camera = PointCloudRenderer.Instance.GetCameraParameters(0, 0, 1, 0, 0, false);
		IProgressIndicator indicator = new IProgressIndicator();
		CloudModuleWrapper.SetCamera(camera, 800, 600, new ProgressBarPI(&indicator));
		last.Wait(10000);
		PointCloudRenderer.Instance.DataLoaded -= loaded;
		CMRgb rgb = sample.Value.Rgb;
		Console.WriteLine($"render: {arrived} points arrived, indicator at {indicator.Fraction}; point (9, 0, {sample.Value.Location.Z}) has colour {rgb.Red}/{rgb.Green}/{rgb.Blue}");
		Directory.Delete(dir, true);
	}
}
