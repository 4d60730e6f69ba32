/*
 * Tests a LAS point-cloud service end to end: points are written to LAS files in a per-instance
 * temporary folder, read back through the same service, and compared with the Points table.
 * StartWriter builds typed records and leaves the writer begun but not ended, so a test can either
 * finish it through Write or cancel it. Write then reopens the file with Read. Blocks is an
 * in-memory source whose byte stream can be paused between blocks, which lets the Translate test
 * cancel a copy while it runs. Dispose removes the folder with every file written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Core.Utilities;
using LeicaGeosystems.ApiFramework.DataManagement;
using LeicaGeosystems.ApiFramework.Properties;
using LeicaGeosystems.ApiFramework.Properties.MutableTypes;
using LeicaGeosystems.ApiFramework.Tuples;
using LeicaGeosystems.Exceptions;
using LeicaGeosystems.PointCloudEngine;
using LeicaGeosystems.PointCloudEngine.Images;
using LeicaGeosystems.PointCloudEngine.PointClouds;
using Taldavex.PointCloudEngine.Codecs.Las;
using Xunit;

namespace Program.Tests.LasCodec
{
	public class LasServiceTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own uniquely named
		/// folder and file names may repeat across tests.
		/// </summary>
		readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "las-" + Guid.NewGuid().ToString("N"))).FullName;
		readonly Service _service = new Service(new Identifier("LasService"), null);

		/// <summary>
		/// The delete is recursive, so the files written by the test go with the folder.
		/// </summary>
		public void Dispose() { Directory.Delete(_folder, true); }

		Identifier At(string name) { return Identifier.FromFile(Path.Combine(_folder, name)); }

		/// <summary>
		/// The field order here fixes the indexes used everywhere else: 0 location, 1 intensity, 2
		/// classification, and 3 colour when present.
		/// </summary>
		static TypeInfo RecordType(bool color)
		{
			TypeInfo classification = TypeInfoFactory.GetTypeInfo(typeof(ApiEnum));
			classification.MaxValue = 255;
			TypeInfo type = TypeInfoFactory.GetTypeInfo(typeof(NVPrimitiveNamedValuesEx));
			type.AddField(WellKnownFields.Location3DProperty);
			type.AddField(WellKnownFields.IntensityProperty);
			type.AddField(new FieldDescription(new Identifier("ASPRSClassification"), classification, false));
			if (color) type.AddField(WellKnownFields.ColorProperty);
			return type;
		}

		/// <summary>
		/// Each row is x, y, z, intensity and classification, and Flat turns a read record back
		/// into this shape so whole tables compare with Assert.Equal. The coordinates are binary
		/// fractions, so exact double equality can be asserted.
		/// </summary>
		static readonly double[][] Points = { new[] { 100.0, 200.0, 10.0, 1200, 2 }, new[] { 100.5, 200.25, 10.125, 3400, 5 }, new[] { 99.75, 201.0, 9.5, 60000, 6 } };

		/// <summary>
		/// Records are added after Begin but End is not called, so the file exists while the caller
		/// still chooses between ending and cancelling. With enumClasses, classification goes in as
		/// ApiEnum and the first row keeps its default.
		/// </summary>
		IRPropertyWriter StartWriter(Identifier location, bool color, bool enumClasses = false)
		{
			TypeInfo type = RecordType(color);
			TypeInfo listType = TypeInfoFactory.GetTypeInfo(typeof(IUniformValuesList<NVPrimitiveNamedValuesEx>));
			listType.Parameter = type;
			IUniformValuesList<NVPrimitiveNamedValuesEx> list = ValueTypeCollectionBuilder.CreateCollection(listType);
			foreach (double[] p in Points)
			{
				var record = (NVPrimitiveNamedValuesEx)NamedValuesBuilder.CreateDefaultPrimitiveNamedValues(type);
				record.SetValueByIndex(0, new NVDouble3D { X = p[0], Y = p[1], Z = p[2] });
				// The 60000 in the third row still fits ushort's 0 to 65535 range.
				record.SetValueByIndex(1, (ushort)p[3]);
				if (!enumClasses) record.SetValueByIndex(2, (int)p[4]);
				else if (p[4] > 2) record.SetValueByIndex(2, new ApiEnum((int)p[4])); // class 2 left at its default
				if (color) record.SetValueByIndex(3, new NVRgb { Red = 10, Green = (byte)p[4], Blue = 250 });
				list.Add(record);
			}
			IRPropertyWriter writer = _service.CreatePropertyWriter(location);
			writer.SetTypes(type, type.Fields, new List<FieldDescription>(), null);
			writer.Begin();
			writer.AddItems(list);
			return writer;
		}

		/// <summary>
		/// The result of End's monitor is disposed before Read opens the same location again as an
		/// IRProperties3D.
		/// </summary>
		IRProperties3D Write(Identifier location, bool color = false, bool enumClasses = false)
		{
			using (IRPropertyWriter writer = StartWriter(location, color, enumClasses))
			using (IVProgressMonitor monitor = writer.End())
			{
				((IDisposable)monitor.GetResult()).Dispose();
			}
			return (IRProperties3D)_service.Read(location, null);
		}

		/// <summary>
		/// Drains the iterator in read order, which the tests rely on when comparing with Points
		/// row by row.
		/// </summary>
		static List<NVPrimitiveNamedValuesEx> ReadAll(IRProperties3D cloud)
		{
			var records = new List<NVPrimitiveNamedValuesEx>();
			using (var iterator = cloud.GetProperties())
				while (iterator.HasNext) records.Add(iterator.GetNext());
			return records;
		}

		/// <summary>
		/// Reverses StartWriter's mapping by unpacking location into x, y and z and widening
		/// intensity and classification to double.
		/// </summary>
		static double[] Flat(NVPrimitiveNamedValuesEx r)
		{
			var p = (NVDouble3D)r.GetValueByIndex(0);
			return new[] { p.X, p.Y, p.Z, (ushort)r.GetValueByIndex(1), (int)r.GetValueByIndex(2) };
		}

		[Fact]
		public void DescribesLasFormatAndMatchesOnlyLasLocations()
		{
			var description = (NVDataManagementServiceDescription)_service.RemotableServiceDescription;
			Assert.Equal("las", description.WritableFormats.Single().FormatName.ToString());
			// The extension match ignores case, and a null location gives false instead of
			// throwing.
			Assert.True(_service.CanRead(At("a.las")));
			Assert.True(_service.CanRead(At("b.LAS")));
			Assert.False(_service.CanRead(At("a.txt")));
			Assert.False(_service.CanRead(null));
		}

		[Fact]
		public void WrittenPointsReadBackWithHeaderAndExactCoordinates()
		{
			using (IRProperties3D cloud = Write(At("w.las")))
			{
				Assert.Equal(3L, cloud.IntrinsicMetadata.GetValueByName("Standard.Metadata.RecordCount"));
				// Min and max are taken per axis over all three rows: for example, min x 99.75
				// comes from row three, but min y 200.0 comes from row one.
				var box = (NVBox3D)cloud.IntrinsicMetadata.GetValueByName("PointCloudEngine.Metadata.BoundingBox");
				Assert.Equal(new[] { 99.75, 200.0, 9.5, 100.5, 201.0, 10.125 }, new[] { box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z });
				Assert.Equal(Points, ReadAll(cloud).Select(Flat).ToArray());
			}
		}

		[Fact]
		public void LocationIteratorGivesPointsByGetNextAndFillNext()
		{
			using (IRProperties3D cloud = Write(At("l.las")))
			using (var iterator = cloud.GetLocation3DIterator())
			{
				// GetNext consumes the first point, so FillNext starts at the second.
				NVDouble3D first = iterator.GetNext();
				Assert.Equal(new[] { 100.0, 200.0, 10.0 }, new[] { first.X, first.Y, first.Z });
				IUniformValuesList<NVDouble3D> blanks = ValueTypeCollectionBuilder.CreateCollection(TypeInfoFactory.GetTypeInfo(typeof(IUniformValuesList<NVDouble3D>)));
				for (int i = 0; i < 5; i++) blanks.Add(new NVDouble3D());
				// Five blanks are offered but only two points remain, and FillNext returns how
				// many it filled.
				Assert.Equal(2, iterator.FillNext(blanks));
				Assert.Equal(new[] { 100.5, 200.25, 10.125, 99.75, 201.0, 9.5 }, blanks.Take(2).SelectMany(p => new[] { p.X, p.Y, p.Z }));
				Assert.False(iterator.HasNext);
				// Past the end, GetNext throws IteratorOutOfRangeException instead of returning a
				// default.
				Assert.Throws<IteratorOutOfRangeException>(() => iterator.GetNext());
			}
		}

		[Fact]
		public void CopyPropertiesEndsDoneWithAnEqualCopy()
		{
			using (IRProperties3D source = Write(At("s.las")))
			{
				// The copy runs behind a monitor; GetResult yields the copied cloud, and its state
				// is then expected to be Done.
				var running = _service.CopyProperties(source, At("c.las"));
				using (IVProgressMonitor monitor = running.Monitor)
				using (var copy = (IRProperties3D)monitor.GetResult())
				{
					Assert.Equal(ProgressState.Done, monitor.GetState());
					Assert.Equal(ReadAll(source).Select(Flat), ReadAll(copy).Select(Flat));
				}
			}
		}

		[Fact]
		public void ColoursSurviveWriteAndRead()
		{
			// GetNextBytes(10) asks for ten records but only three exist. The 90 bytes, 3 × 30,
			// match a layout of 24 bytes of location, 2 of intensity and 4 of classification, with
			// no colour.
			using (IRProperties3D plain = Write(At("plain.las")))
			using (IRProperties3D cloud = Write(At("rgb.las"), true))
			{
				// A colour file opened beside a plain one, and another colour file closed, leave each file its own layout.
				using (var bytes = plain.GetProperties()) Assert.Equal(3 * 30, bytes.GetNextBytes(10).Length);
				// Writing and disposing another colour file must not change the layout of the one
				// still open.
				Write(At("rgb2.las"), true).Dispose();
				Assert.True(cloud.PropertyType.Fields.Contains(WellKnownFields.ColorProperty));
				Assert.Equal(Points, ReadAll(cloud).Select(Flat).ToArray());
				// Green was written from the classification column, so 2, 5 and 6 tie each colour
				// to its own point.
				var colours = ReadAll(cloud).Select(r => (NVRgb)r.GetValueByIndex(3)).Select(c => new[] { c.Red, c.Green, c.Blue });
				Assert.Equal(new[] { new byte[] { 10, 2, 250 }, new byte[] { 10, 5, 250 }, new byte[] { 10, 6, 250 } }, colours);
			}
		}

		[Fact]
		public void ClassificationLeftAtDefaultOrGivenAsApiEnumIsWritten()
		{
			// Row one's classification was never set, so it reads back as 0 where Points holds 2.
			using (IRProperties3D cloud = Write(At("e.las"), false, true))
			{
				Assert.Equal(new[] { 0, 5, 6 }, ReadAll(cloud).Select(r => (int)r.GetValueByIndex(2)));
			}
		}

		/// <summary>An in-memory container of 12000 records (5 blocks of the copy); its second block waits for Go.</summary>
		class Blocks : IRPropertyContainer, IRemoteUniformIterator
		{
			/// <summary>
			/// Each record packs x, y and z as doubles, a ushort intensity and an int
			/// classification, which is 30 bytes in RecordType(false) field order. x grows by 0.001
			/// per record, and classification cycles through i % 7.
			/// </summary>
			readonly byte[] _data = Enumerable.Range(0, 12000).SelectMany(i => new[] { 10 + i * 0.001, 20.0, 5.0 }.SelectMany(BitConverter.GetBytes)
				.Concat(BitConverter.GetBytes((ushort)i)).Concat(BitConverter.GetBytes(i % 7))).ToArray();
			int _at;
			public readonly ManualResetEvent FirstBlockRead = new ManualResetEvent(false), Go = new ManualResetEvent(true);
			public TypeInfo PropertyType { get; } = RecordType(false);
			public Identifier Location { get { return new Identifier("memory:blocks"); } }
			public NVElementaryNamedValues IntrinsicMetadata { get { return null; } }
			public IVUniformIterator<NVPrimitiveNamedValuesEx> GetProperties() { return new LocalUniformIterator<NVPrimitiveNamedValuesEx>(PropertyType, this); }
			public byte[] GetNextBytes(int count)
			{
				// The first call does not wait. Every later call signals FirstBlockRead and then
				// blocks until Go is set. Go starts set, so a plain run never pauses.
				if (_at > 0 && FirstBlockRead.Set()) Go.WaitOne();
				// count is in records. _at moves by the bytes actually returned, so the last block
				// may be short and HasNext turns false there.
				byte[] block = _data.Skip(_at).Take(count * 30).ToArray();
				_at += block.Length;
				return block;
			}
			public bool HasNext { get { return _at < _data.Length; } }
			/// <summary>
			/// Only the byte path is supported, so Translate has to read this source through
			/// GetNextBytes.
			/// </summary>
			public object GetNext() { throw new NotSupportedException(); }
			public int FillNext(IUniformValuesListBase blanksToFill) { throw new NotSupportedException(); }
			public IEnumerable GetMultiNext(int count) { throw new NotSupportedException(); }
			public void Close() { }
			public void Dispose() { }
		}

		[Fact]
		public void TranslateCopiesAllBlocksOrStopsOnCancelLeavingNoFile()
		{
			var source = new Blocks();
			using (IVProgressMonitor monitor = _service.Translate(source, At("t.las"), source.PropertyType.Fields, new List<FieldDescription>(), null, new NVElementaryNamedValues()).Monitor)
			using (var copy = (IRProperties3D)monitor.GetResult())
			{
				Assert.Equal(ProgressState.Done, monitor.GetState());
				Assert.Equal(12000L, copy.IntrinsicMetadata.GetValueByName("Standard.Metadata.RecordCount"));
			}
			source = new Blocks();
			// Resetting Go makes the second GetNextBytes call block, which holds the copy after
			// its first block.
			source.Go.Reset();
			using (IVProgressMonitor monitor = _service.Translate(source, At("x.las"), source.PropertyType.Fields, new List<FieldDescription>(), null, new NVElementaryNamedValues()).Monitor)
			{
				// Because the file exists before Cancel, its later removal comes from the cancel.
				// Cancel is sent while the reader is blocked so the copy cannot finish first. Go
				// then releases the reader, and SpinUntil allows up to ten seconds for the file to
				// disappear.
				source.FirstBlockRead.WaitOne();
				Assert.True(File.Exists(Path.Combine(_folder, "x.las")));
				monitor.Cancel();
				source.Go.Set();
				Assert.True(SpinWait.SpinUntil(() => !File.Exists(Path.Combine(_folder, "x.las")), 10000));
				Assert.Equal(ProgressState.Canceled, monitor.GetState());
			}
		}

		[Fact]
		public void ReadingAMissingFileThrows()
		{
			// A missing file raises DataManagementException with a message starting "Cannot find
			// data", and a .txt location raises the same exception type.
			var error = Assert.Throws<DataManagementException>(() => _service.Read(At("missing.las"), null));
			Assert.StartsWith("Cannot find data", error.Message);
			Assert.Throws<DataManagementException>(() => _service.Read(At("missing.txt"), null));
			Write(At("cut.las")).Dispose();
			// A cut file: its header puts the points behind 200 bytes of records that the cut lost.
			using (var file = new FileStream(Path.Combine(_folder, "cut.las"), FileMode.Open)) { file.Position = 96; file.Write(BitConverter.GetBytes(227u + 200), 0, 4); }
			// The file has had 427, which is 227 + 200, written as a four-byte uint at byte 96,
			// and Read must reject it with InvalidDataException.
			Assert.Throws<InvalidDataException>(() => _service.Read(At("cut.las"), null));
		}

		[Fact]
		public void CancelDeletesTheFile()
		{
			// The writer is begun but not ended, so the file is already on disk when Cancel runs.
			using (IRPropertyWriter writer = StartWriter(At("x.las"), false))
			{
				Assert.True(File.Exists(Path.Combine(_folder, "x.las")));
				writer.Cancel();
			}
			// This check runs after the writer is disposed, so neither Cancel nor disposal may
			// leave the file behind.
			Assert.False(File.Exists(Path.Combine(_folder, "x.las")));
		}
	}
}
