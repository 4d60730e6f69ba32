using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using GDoc;
using GDocNET;
using Xunit;

namespace Program.Tests.GDocNET
{
	public unsafe class GeoPointBaseTests : IDisposable
	{
		const int Name = (int)_GeoPointBaseTag.GeoPB_Name, North = (int)_GeoPointBaseTag.GeoPB_North, East = (int)_GeoPointBaseTag.GeoPB_East, Height = (int)_GeoPointBaseTag.GeoPB_Height;
		readonly string dir = Path.Combine(Path.GetTempPath(), "GDocNET.Tests." + Guid.NewGuid().ToString("N"));
		readonly GeoPointBase db = new GeoPointBase();

		static sbyte* A(string s) => (sbyte*)Marshal.StringToHGlobalAnsi(s);
		static string Shipped(string file) => Path.Combine(AppContext.BaseDirectory, file);

		public GeoPointBaseTests()
		{
			Directory.CreateDirectory(dir);
			Assert.True(db.Connect(Geo_DB_PointType.MIMER_ODBC, A("Data Source=" + Path.Combine(dir, "points.db")), A(Shipped("GeoPointBase.xml"))));
			GeoPointBaseConnectionFactory.CreateDbCommand(Geo_DB_PointType.MIMER_ODBC, File.ReadAllText(Shipped("GeoPointBase.sql")), db.GetConnection()).ExecuteNonQuery();
			db.ChangeTableName(A("GEOPOINTS"));
			Insert("A", 100, 10, 1);
			Insert("B", 200, 20, 2);
			Insert("O'Hara", 300, 10, 3);
		}

		public void Dispose()
		{
			db.Disconnect();
			Directory.Delete(dir, true);
		}

		void Insert(string name, double north, double east, double height)
		{
			db.SetupInsert();
			db.AddInsertionString(Name, A(name));
			db.AddInsertionDouble(North, north);
			db.AddInsertionDouble(East, east);
			db.AddInsertionDouble(Height, height);
			Assert.True(db.DoInsert());
		}

		// Runs the query set up and returns the tagged value of each row.
		List<double> Read(int tag)
		{
			var values = new List<double>();
			double value;
			Assert.True(db.DoQuery());
			while (db.GetQueryData())
			{
				Assert.True(db.GetTaggedDataAsDouble(tag, &value));
				values.Add(value);
			}
			db.FinishQuery();
			return values;
		}

		[Fact]
		public void ConnectReadsTheDefinitionAndInsertedPointsAreReadByTag()
		{
			Assert.Equal(5, db.GetColumnCount());
			Assert.Equal((int)_GeoPointBaseType.GeoPB_Double, db.GetColumnDataType(db.GetTagIndex(East)));
			db.SetupQuery(null);
			Assert.Equal(new[] { 10.0, 20, 10 }, Read(East));
		}

		[Fact]
		public void SqlServerCanOnlyBeReachedUpToItsConnectionFailure()
		{
			var other = new GeoPointBase();
			Assert.False(other.Connect(Geo_DB_PointType.SQLNCLI, A("Server=127.0.0.1,1;Connect Timeout=1"), A(Shipped("GeoPointBase.xml"))));
		}

		[Fact]
		public void DoubleAndQuotedStringConditionsSelectTheirRow()
		{
			db.SetupQuery(null);
			db.AddConditionDouble(North, (int)_GeoPointBaseCondition.GeoPB_Greater, 150, 0);
			db.AddConditionString(Name, (int)_GeoPointBaseCondition.GeoPB_Equal, A("O'Hara"), null, false);
			Assert.Equal(new[] { 300.0 }, Read(North));
		}

		[Fact]
		public void BetweenAndNotBetweenKeepTheOtherCondition()
		{
			db.SetupQuery(null);
			db.AddConditionDouble(East, (int)_GeoPointBaseCondition.GeoPB_Equal, 10, 0);
			db.AddConditionDouble(North, (int)_GeoPointBaseCondition.GeoPB_Not_Between, 50, 150);
			Assert.Equal(new[] { 300.0 }, Read(North));
			db.SetupQuery(null);
			db.AddConditionDouble(North, (int)_GeoPointBaseCondition.GeoPB_Between, 50, 250);
			db.AddConditionDouble(East, (int)_GeoPointBaseCondition.GeoPB_Equal, 20, 0);
			Assert.Equal(new[] { 200.0 }, Read(North));
		}

		[Fact]
		public void QueryOnAMissingTableFailsAndLogs()
		{
			var log = new StringWriter();
			TextWriter console = Console.Out;
			Console.SetOut(log);
			try
			{
				db.SetLogging(true, false);
				db.ChangeTableName(A("NO_SUCH_TABLE"));
				db.SetupQuery(null);
				Assert.False(db.DoQuery());
			}
			finally
			{
				Console.SetOut(console);
			}
			Assert.Contains("no such table: NO_SUCH_TABLE", log.ToString());
		}

		[Fact]
		public void DataSourceSelectsThePolygonBoxAndCondition()
		{
			int ds = db.OpenDataSource() - 1;
			db.AddDataSourceCondition(ds, db.GetTagIndex(East), (int)_GeoPointBaseCondition.GeoPB_Equal, A("10"), null, true);
			db.AddDataSourcePolygon(ds, A("box"), 50, 250, 0, 100, 0);
			Assert.Equal(1, db.DoSelectRows(ds));
		}

		[Fact]
		public void EditedRowsAreWrittenBackOrRejected()
		{
			int ds = db.OpenDataSource() - 1;
			Assert.Equal(3, db.DoSelectRows(ds));
			GeoPointBaseAdapter source = db.GetDataSource(ds);
			source.StartUpdateRow(1);
			source.SetDataAsDouble((int)_GeoPointBaseType.GeoPB_Double, db.GetTagIndex(Height), 22);
			source.EndUpdateRow();
			Assert.True(source.AcceptChanges());
			source.StartUpdateRow(2);
			source.SetDataAsDouble((int)_GeoPointBaseType.GeoPB_Double, db.GetTagIndex(Height), 33);
			source.EndUpdateRow();
			Assert.True(source.RejectChanges());
			source.StartInsertRow();
			source.SetDataAsString((int)_GeoPointBaseType.GeoPB_String, db.GetTagIndex(Name), A("D"));
			source.SetDataAsDouble((int)_GeoPointBaseType.GeoPB_Double, db.GetTagIndex(Height), 4);
			source.EndInsertRow();
			Assert.True(source.AcceptChanges());
			db.SetupQuery(null);
			Assert.Equal(new[] { 1.0, 22, 3, 4 }, Read(Height));
		}

		[Fact]
		public void SavedQueryIsReadBackAndSelects()
		{
			int ds = db.OpenDataSource() - 1;
			db.AddDataSourceCondition(ds, db.GetTagIndex(North), (int)_GeoPointBaseCondition.GeoPB_GreaterEqual, A("200"), null, true);
			string file = Path.Combine(dir, "query.xml");
			Assert.True(db.SaveQuery(ds, A(file)));
			int read = db.OpenDataSource() - 1;
			Assert.True(db.ReadQuery(read, A(file)));
			Assert.Equal(1, db.GetDataSource(read).GetConditionCount());
			Assert.Equal(2, db.DoSelectRows(read));
		}

		[Fact]
		public void DataSetXmlWithItsSchemaIsRead()
		{
			var table = new DataTable("GEOPOINTS");
			table.Columns.Add("NAME", typeof(string));
			table.Rows.Add("A");
			table.Rows.Add("B");
			var set = new DataSet();
			set.Tables.Add(table);
			string file = Path.Combine(dir, "points.xml");
			set.WriteXml(file, XmlWriteMode.WriteSchema);
			GeoPointBaseAdapter source = db.GetDataSource(db.OpenDataSource() - 1);
			Assert.True(source.ReadXml(A(file)));
			Assert.Equal(2, source.GetRowCount());
		}
	}
}
