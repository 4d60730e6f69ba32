/*
 * Renders small clouds through the facade and checks what reaches the renderer's DataLoaded event:
 * every point exactly once, coloured as the mode says, in batches that end with one marked last.
 * Each cloud is 25 points on a 5 x 5 grid. It is either a .pci written directly with the engine's
 * writer, carrying intensity, classification and colour, or text scans split over one or more
 * files. Render subscribes, sets the colour mapping and the camera, optionally aborts, waits for
 * the last batch and unsubscribes. Screen mapping and picking rely on the camera an earlier Render
 * set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.PointCloudEngine;
using LeicaGeosystems.PointCloudEngine.PointClouds.Utilities;
using PICloudModule;
using Taldavex.CloudModule.DataHolders;
using Taldavex.CloudModule.Interfaces;
using Taldavex.CloudModule.PointCloud;
using Xunit;

namespace Program.Tests.CloudModule
{
	/// <summary>Colour modes, camera and picking through the facade, on a 5 x 5 grid (x = i, y = j, z = i) the tests write.</summary>
	[Collection("CloudModule")]
	public class RenderingTests : IDisposable
	{
		readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "RenderingTests." + Guid.NewGuid().ToString("N"))).FullName;
		/// <summary>
		/// Grid point n has i = n / 5 and j = n % 5, so the 25 points run column by column.
		/// </summary>
		static readonly int[][] Grid = Enumerable.Range(0, 25).Select(n => new[] { n / 5, n % 5 }).ToArray();
		/// <summary>
		/// The intensities 100 .. 340 are unique per point; (2, 2) gives 100 + 10 x 12 = 220.
		/// </summary>
		static short Intensity(double i, double j) => (short)(100 + 10 * (5 * i + j));
		static CMRgb Rgb(int r, int g, int b) => new CMRgb { Red = (byte)r, Green = (byte)g, Blue = (byte)b };
		/// <summary>
		/// Red grows with i and green with j, so colours differ across the grid; (2, 2) gives (80,
		/// 100, 200).
		/// </summary>
		static CMRgb Color(double i, double j) => Rgb((int)(40 * i), (int)(50 * j), 200);

		/// <summary>
		/// Only the static facade is used afterwards, and the shared CloudModule collection keeps
		/// these tests from running in parallel with the data job tests.
		/// </summary>
		public RenderingTests() => new CloudModuleWrapper();

		/// <summary>
		/// Unlike the data job tests, Dispose does not close the cloud; each test opens its own
		/// cloud before use.
		/// </summary>
		public void Dispose() => Directory.Delete(dir, true);

		/// <summary>The grid as a .pci with location, intensity, ASPRS classification (= j) and colour, written by the engine's writer.</summary>
		void OpenClassified()
		{
			string path = Path.Combine(dir, "grid.pci");
			TypeInfo classification = TypeInfoFactory.GetTypeInfo(typeof(ApiEnum));
			// Classification is an enumeration field capped at 255.
			classification.MaxValue = 255;
			TypeInfo type = TypeInfoFactory.GetTypeInfo(typeof(NVPrimitiveNamedValuesEx));
			type.AddField(WellKnownFields.Location3DProperty);
			type.AddField(WellKnownFields.IntensityProperty);
			type.AddField(new FieldDescription(new Identifier("ASPRSClassification"), classification, false));
			type.AddField(WellKnownFields.ColorProperty);
			// The bytes for each record follow the order in which the fields were added to the
			// type: three doubles x, y, z = i, the intensity short, the classification taken from
			// an int, then three colour bytes.
			var records = new MemoryStream();
			foreach (int[] p in Grid)
			{
				foreach (double v in new double[] { p[0], p[1], p[0] })
					records.Write(BitConverter.GetBytes(v));
				records.Write(BitConverter.GetBytes(Intensity(p[0], p[1])));
				records.Write(BitConverter.GetBytes(p[1]));
				CMRgb c = Color(p[0], p[1]);
				records.Write(new[] { c.Red, c.Green, c.Blue });
			}
			using (var writer = PointCloudUtility.CreateWriter(path, type))
			{
				// SetTypes, Begin, StreamItems and End run in this order. The result of End is
				// disposed before the writer itself, and only then is the file opened.
				writer.SetTypes(type, type.Fields, new List<FieldDescription>(), null);
				writer.Begin();
				writer.StreamItems(records.ToArray(), 0, (int)records.Length);
				((IDisposable)writer.End().GetResult()).Dispose();
			}
			Assert.True(CloudModuleWrapper.Open(new List<string> { path }, false));
		}

		/// <summary>The grid as text scan files "x y z intensity [r g b]", one per name, split by columns of the grid.</summary>
		void OpenText(bool color, params string[] names)
		{
			// File f gets the columns with i % names.Length == f; with two names, even columns go
			// to the first file and odd columns to the second.
			var files = names.Select((name, f) =>
			{
				string path = Path.Combine(dir, name);
				File.WriteAllLines(path, Grid.Where(p => p[0] % names.Length == f).Select(p =>
					$"{p[0]} {p[1]} {p[0]} {Intensity(p[0], p[1])}" + (color ? $" {Color(p[0], p[1]).Red} {Color(p[0], p[1]).Green} 200" : "")));
				return path;
			}).ToList();
			// Opening more than one file forms a group.
			Assert.True(CloudModuleWrapper.Open(files, names.Length > 1));
		}

		sealed class Progress : ICMProgressIndicator
		{
			/// <summary>
			/// -1 marks an indicator that was never updated.
			/// </summary>
			public float Fraction = -1;
			public int DelayAtStart;
			public bool Fail;
			/// <summary>
			/// Both behaviours act on the first update, at fraction 0. Fail throws so the reader
			/// fails at its start, and DelayAtStart holds the reader there long enough for an abort
			/// to arrive.
			/// </summary>
			public void Update(float fractionDone) { if (fractionDone == 0 && Fail) throw new IOException("indicator gone"); if (fractionDone == 0) Thread.Sleep(DelayAtStart); Fraction = fractionDone; }
			public void Update(float fractionDone, string text) => Update(fractionDone);
		}

		/// <summary>Sets the mode and the camera over the whole cloud; gives the batches' sizes and their points (copied, the list is reused).</summary>
		static (List<int> batches, List<CMPointData> points) Render(CMPointColorMode mode, Progress progress = null, bool abort = false)
		{
			var batches = new List<int>();
			var points = new List<CMPointData>();
			var last = new ManualResetEventSlim();
			// Batch sizes keep the batch structure for the abort checks, and isLast marks the
			// final batch, empty or not.
			PointCloudDataEventHandler loaded = (s, e) => { batches.Add(e.data.Count); points.AddRange(e.data); if (e.isLast) last.Set(); };
			CloudModuleWrapper.objPC.RendererInstance.DataLoaded += loaded;
			try
			{
				CloudModuleWrapper.SetColorMapping(mode);
				// When none is given, a fresh Progress is passed.
				CloudModuleWrapper.SetCamera(CloudModuleWrapper.objPC.RendererInstance.GetCameraParameters(0, 0, 1, 0, 0, false), 800, 600, progress ?? new Progress());
				if (abort)
					CloudModuleWrapper.AbortSetCamera();
				// The last batch gets ten seconds before the test fails. The handler is removed in
				// finally so a later Render's batches cannot land in these lists.
				Assert.True(last.Wait(10000));
			}
			finally { CloudModuleWrapper.objPC.RendererInstance.DataLoaded -= loaded; }
			return (batches, points);
		}

		/// <summary>
		/// Nine places absorb floating-point noise in computed coordinates.
		/// </summary>
		static (double, double, double) Round(CMPoint3D p) => (Math.Round(p.X, 9), Math.Round(p.Y, 9), Math.Round(p.Z, 9));

		/// <summary>Every grid point arrives once, coloured as the given function of its grid position says.</summary>
		static void AssertRendered(List<CMPointData> points, Func<double, double, CMRgb> expected)
		{
			// Comparing the sorted locations as sequences catches both missing and repeated
			// points.
			Assert.Equal(Grid.Select(p => (p[0] * 1.0, p[1] * 1.0, p[0] * 1.0)).OrderBy(p => p), points.Select(p => (p.Location.X, p.Location.Y, p.Location.Z)).OrderBy(p => p));
			Assert.All(points, p => Assert.Equal(expected(p.Location.X, p.Location.Y), p.Rgb));
		}

		public static TheoryData<CMPointColorMode> Modes => new TheoryData<CMPointColorMode> { CMPointColorMode.Color, CMPointColorMode.Intensity, CMPointColorMode.Grayscale, CMPointColorMode.Height, CMPointColorMode.ASPRSClassification };

		[Theory, MemberData(nameof(Modes))]
		public void EachModeDeliversEveryVisiblePointOnceColouredAsItSays(CMPointColorMode mode)
		{
			OpenClassified();
			// The classified .pci offers each of the five modes tested.
			Assert.Contains(mode, CloudModuleWrapper.GetAvailableColorModes());
			// Classification equals j, so class j takes entry j of this list.
			var classes = new List<CMRgb> { Rgb(1, 0, 0), Rgb(2, 0, 0), Rgb(3, 0, 0), Rgb(4, 0, 0), Rgb(5, 0, 0) };
			CloudModuleWrapper.SetColorSchemeForASPRSClassification(classes);
			// Two equal bands over z 0 .. 4.002: the lower red, the upper blue.
			CloudModuleWrapper.SetColorSchemeForHeights(new List<CMRgbHeight> { new CMRgbHeight { Rgb = Rgb(255, 0, 0) }, new CMRgbHeight { Rgb = Rgb(0, 0, 255) } }, false, false);
			var progress = new Progress();
			var (batches, points) = Render(mode, progress);
			// Grayscale is the luminance 0.299 R + 0.587 G + 0.114 B, truncated: (80, 100, 200)
			// gives 23.92 + 58.7 + 22.8 = 105.42, so grey 105. For Height, z = i, and points below
			// the band border 2.001 are red.
			Func<double, double, CMRgb> expected = mode switch
			{
				CMPointColorMode.Color => Color,
				CMPointColorMode.Intensity => (i, j) => CloudModuleWrapper.GetRgbFromIntensity(Intensity(i, j)),
				CMPointColorMode.Grayscale => (i, j) => { var c = Color(i, j); byte g = (byte)(0.299 * c.Red + 0.587 * c.Green + 0.114 * c.Blue); return Rgb(g, g, g); },
				CMPointColorMode.Height => (i, j) => i < 2.001 ? Rgb(255, 0, 0) : Rgb(0, 0, 255),
				_ => (i, j) => classes[(int)j],
			};
			AssertRendered(points, expected);
			// More than one colour shows the mode varies from point to point instead of painting a
			// single fallback colour.
			Assert.True(points.Select(p => p.Rgb).Distinct().Count() > 1);
			// The 25 points arrive in a single batch.
			Assert.Single(batches);
			Assert.Equal(1f, progress.Fraction);
		}

		[Fact]
		public void SourceModeColoursEachFileAsItsSchemeSays()
		{
			// Two files: columns 0, 2 and 4 go to even.xyz, columns 1 and 3 to odd.xyz.
			OpenText(true, "even.xyz", "odd.xyz");
			Dictionary<string, CMRgb> scheme = CloudModuleWrapper.GetColorSchemeForSourceMode();
			// The scheme is keyed by file name, in the order the files were given.
			Assert.Equal(new[] { "even.xyz", "odd.xyz" }, scheme.Keys);
			AssertRendered(Render(CMPointColorMode.Source).points, (i, j) => scheme[i % 2 == 0 ? "even.xyz" : "odd.xyz"]);
		}

		[Fact]
		public void ACloudWithoutColourOffersNoColorModeAndRendersItInTheDefaultColour()
		{
			OpenText(false, "plain.xyz");
			Assert.DoesNotContain(CMPointColorMode.Color, CloudModuleWrapper.GetAvailableColorModes());
			// The default colour is what Color mode paints when the cloud carries none.
			CloudModuleWrapper.SetDefaultColorForColorMode(Rgb(7, 8, 9));
			Assert.Equal(Rgb(7, 8, 9), CloudModuleWrapper.GetDefaultColorForColorMode());
			AssertRendered(Render(CMPointColorMode.Color).points, (i, j) => Rgb(7, 8, 9));
			// Grayscale falls back to the intensity, on a grey ramp from the lowest to the highest.
			AssertRendered(Render(CMPointColorMode.Grayscale).points, (i, j) => { byte g = (byte)(255.0 * (4.0 / 240) * (Intensity(i, j) - 100) / 4.0); return Rgb(g, g, g); });
		}

		[Fact]
		public void AFilterHidesPointsFromTheRender()
		{
			OpenClassified();
			// Excluding class 0 hides the column j = 0, five points, so 20 reach the renderer.
			CloudModuleWrapper.FilterByClassification(new List<int> { 0 }, true);
			Assert.Equal(20, Render(CMPointColorMode.Color).points.Count);
		}

		[Fact]
		public void AnAbortedOrFailedRenderEndsWithAnEmptyLastBatch()
		{
			OpenClassified();
			// The indicator holds the reader at its start, so the abort comes while it runs.
			var progress = new Progress { DelayAtStart = 200 };
			var (batches, _) = Render(CMPointColorMode.Color, progress, abort: true);
			// The abort leaves a single batch, empty and last, and the indicator never reached 1.
			Assert.Equal(new[] { 0 }, batches);
			Assert.NotEqual(1f, progress.Fraction);
			// A reader that fails (its indicator throws) ends the same way, and the next camera is served.
			Assert.Equal(new[] { 0 }, Render(CMPointColorMode.Color, new Progress { Fail = true }).batches);
			Assert.Equal(25, Render(CMPointColorMode.Color).points.Count);
		}

		[Fact]
		public void ScreenPointsMapOntoTheImagePlaneAndPickThePointUnderThem()
		{
			OpenClassified();
			// Render sets the camera that the screen mapping and picking below rely on.
			Render(CMPointColorMode.Color);
			// The camera looks down from 8 above the centre (2, 2, 2).
			var centre = new CMPoint2D(0, 0);
			CMPoint3D origin = CloudModuleWrapper.ScreentoWorldCoordinates(ref centre);
			Assert.Equal((2.0, 2.0, 2.0), Round(origin));
			// A pick at the centre, with 3 as the second argument, returns the grid point (2, 2,
			// 2) with intensity 220 and class 2.
			Assert.True(CloudModuleWrapper.objPC.FilterInstance.PickPoint(centre, 3, out CMPointInfo picked));
			Assert.Equal((2.0, 2.0, 2.0, Intensity(2, 2), 2), (picked.Location.X, picked.Location.Y, picked.Location.Z, picked.Intensity, picked.Classification));
			// Near the corner, with 1 as that argument, no point is found.
			Assert.False(CloudModuleWrapper.objPC.FilterInstance.PickPoint(new CMPoint2D(0.99, 0.99), 1, out picked));
		}
	}
}
