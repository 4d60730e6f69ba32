/*
 * Acts as the point cloud engine towards the LAS codec service. It prints the formats that the
 * service's description declares and checks CanRead on a .las name and a .txt name. It then builds
 * a record type of location, intensity and classification and writes three records through a
 * property writer. Finally it reads the file back and copies it with CopyProperties, printing both
 * clouds through Print.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.DataManagement;
using LeicaGeosystems.ApiFramework.Properties.MutableTypes;
using LeicaGeosystems.ApiFramework.Tuples;
using LeicaGeosystems.PointCloudEngine;
using LeicaGeosystems.PointCloudEngine.PointClouds;
using Taldavex.PointCloudEngine.Codecs.Las;

// Plays the point cloud engine: loads the LAS service, writes three points, reads them back and copies the file.
class Program
{
	static void Main()
	{
		string folder = Path.Combine(Path.GetTempPath(), "LasCodec.Example");
		Directory.CreateDirectory(folder);
		var service = new Service(new Identifier("LasService"), null);

		var description = (NVDataManagementServiceDescription)service.RemotableServiceDescription;
		Console.WriteLine("service: " + description.UniqueId + " - " + description.Description);
		foreach (var format in description.ReadableFormats)
			foreach (var version in format.SupportedVersions)
				Console.WriteLine("format: " + format.FormatName + " (" + format.FormatDescription + ") " + version.VersionId +
					", templates " + string.Join(" ", version.LocationTemplates) + ", extensions " + string.Join(" ", version.Extensions) +
					", required " + string.Join(" ", version.StoredType.RequiredFields.Select(f => f.Name)) +
					", optional " + string.Join(" ", version.StoredType.KnownOptionalFields.Select(f => f.Name)));

		Identifier location = Identifier.FromFile(Path.Combine(folder, "points.las"));
		Console.WriteLine("can read " + location + ": " + service.CanRead(location));
		Console.WriteLine("can read points.txt: " + service.CanRead(Identifier.FromFile(Path.Combine(folder, "points.txt"))));

		// The record type the engine hands to a writer: location, intensity, classification.
		TypeInfo classificationType = TypeInfoFactory.GetTypeInfo(typeof(ApiEnum));
		// Caps the classification values at 255.
		classificationType.MaxValue = 255;
		var classification = new FieldDescription(new Identifier("ASPRSClassification"), classificationType, false);
		TypeInfo recordType = TypeInfoFactory.GetTypeInfo(typeof(NVPrimitiveNamedValuesEx));
		// The order in which fields are added fixes their positions: 0 is location, 1 is intensity
		// and 2 is classification, as SetValueByIndex below uses them.
		recordType.AddField(WellKnownFields.Location3DProperty);
		recordType.AddField(WellKnownFields.IntensityProperty);
		recordType.AddField(classification);
		TypeInfo listType = TypeInfoFactory.GetTypeInfo(typeof(IUniformValuesList<NVPrimitiveNamedValuesEx>));
		// Parameter is set before CreateCollection so that the list holds records of recordType.
		listType.Parameter = recordType;
		IUniformValuesList<NVPrimitiveNamedValuesEx> points = ValueTypeCollectionBuilder.CreateCollection(listType);
		// Intensities are ushort, so 60000 stays in range; the classifications 2, 5 and 6 are
		// ints.
		foreach (var p in new[] { new { X = 100.0, Y = 200.0, Z = 10.0, I = (ushort)1200, C = 2 }, new { X = 100.5, Y = 200.25, Z = 10.125, I = (ushort)3400, C = 5 }, new { X = 99.75, Y = 201.0, Z = 9.5, I = (ushort)60000, C = 6 } })
		{
			var record = (NVPrimitiveNamedValuesEx)NamedValuesBuilder.CreateDefaultPrimitiveNamedValues(recordType);
			record.SetValueByIndex(0, new NVDouble3D { X = p.X, Y = p.Y, Z = p.Z });
			record.SetValueByIndex(1, p.I);
			record.SetValueByIndex(2, p.C);
			points.Add(record);
		}

		using (IRPropertyWriter writer = service.CreatePropertyWriter(location))
		{
			// The writer is fed in order: SetTypes, Begin, AddItems, then End, which returns a
			// monitor of the write.
			writer.SetTypes(recordType, recordType.Fields, new List<FieldDescription>(), null);
			writer.Begin();
			writer.AddItems(points);
			// The monitor's result is disposed at once; only the state and the file size are
			// printed.
			using (IVProgressMonitor monitor = writer.End())
			{
				((IDisposable)monitor.GetResult()).Dispose();
				Console.WriteLine("written: " + monitor.GetState() + ", " + new FileInfo(Path.Combine(folder, "points.las")).Length + " bytes");
			}
		}

		using (var cloud = (IRProperties3D)service.Read(location, null))
		{
			Print("read back", cloud);
			Identifier copyLocation = Identifier.FromFile(Path.Combine(folder, "copy.las"));
			// The copy is reported through a monitor, and its handle is waited on before GetState
			// and GetResult.
			var running = service.CopyProperties(cloud, copyLocation);
			using (IVProgressMonitor monitor = running.Monitor)
			{
				monitor.AsyncWaitHandle.WaitOne();
				// BuilderType.Fields lists the fields of the copy's builder type.
				Console.WriteLine("copy: " + monitor.GetState() + ", layout " + string.Join(" ", running.BuilderType.Fields.Select(f => f.Name)));
				using (var copy = (IRProperties3D)monitor.GetResult())
				{
					Print("copy", copy);
				}
			}
		}
	}

	/// <summary>
	/// Prints the location and the record count and bounding box read from metadata by name, then
	/// each point's values at positions 0 to 2 under the labels of the field order built above.
	/// </summary>
	static void Print(string title, IRProperties3D cloud)
	{
		Console.WriteLine(title + ": " + cloud.Location);
		Console.WriteLine("  count " + cloud.IntrinsicMetadata.GetValueByName("Standard.Metadata.RecordCount") +
			", bounding box " + cloud.IntrinsicMetadata.GetValueByName("PointCloudEngine.Metadata.BoundingBox"));
		// The using block disposes the iterator once every point has been read.
		using (var iterator = cloud.GetProperties())
		{
			while (iterator.HasNext)
			{
				var point = iterator.GetNext();
				Console.WriteLine("  point " + point.GetValueByIndex(0) + " intensity " + point.GetValueByIndex(1) + " classification " + point.GetValueByIndex(2));
			}
		}
	}
}
