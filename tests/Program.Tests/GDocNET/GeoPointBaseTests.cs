/*
 * Exercises the point database library against a database file in a fresh temporary folder per
 * test. The constructor connects with the shipped definition, creates the table from the shipped
 * SQL and inserts the points A, B and O'Hara; Dispose disconnects and deletes the folder. Reads
 * run SetupQuery, conditions, DoQuery, GetQueryData and FinishQuery in that order. Data sources
 * from OpenDataSource select rows with DoSelectRows and edit them through an adapter, whose
 * AcceptChanges or RejectChanges decides what is written. Strings reach the library as unmanaged
 * ANSI copies.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using GDoc;
using GDocNET;
using Xunit;

namespace Program.Tests.GDocNET
{
	/// <summary>
	/// The class is unsafe because of the sbyte* strings and the pointer that tagged values are
	/// read into.
	/// </summary>
	public unsafe class GeoPointBaseTests : IDisposable
	{
		/// <summary>
		/// Tags name columns to the library, and GetTagIndex turns a tag into the column index that
		/// other calls take.
		/// </summary>
		const int Name = (int)_GeoPointBaseTag.GeoPB_Name, North = (int)_GeoPointBaseTag.GeoPB_North, East = (int)_GeoPointBaseTag.GeoPB_East, Height = (int)_GeoPointBaseTag.GeoPB_Height;
		readonly string dir = Path.Combine(Path.GetTempPath(), "GDocNET.Tests." + Guid.NewGuid().ToString("N"));
		readonly GeoPointBase db = new GeoPointBase();

		/// <summary>
		/// Copies the string into unmanaged memory as ANSI and returns it as the sbyte* the library
		/// takes.
		/// </summary>
		static sbyte* A(string s) => (sbyte*)Marshal.StringToHGlobalAnsi(s);
		/// <summary>
		/// The definition XML and the table SQL ship next to the test binaries.
		/// </summary>
		static string Shipped(string file) => Path.Combine(AppContext.BaseDirectory, file);

		public GeoPointBaseTests()
		{
			Directory.CreateDirectory(dir);
			// The shipped SQL is run through the same connection to create the table.
			Assert.True(db.Connect(Geo_DB_PointType.MIMER_ODBC, A("Data Source=" + Path.Combine(dir, "points.db")), A(Shipped("GeoPointBase.xml"))));
			GeoPointBaseConnectionFactory.CreateDbCommand(Geo_DB_PointType.MIMER_ODBC, File.ReadAllText(Shipped("GeoPointBase.sql")), db.GetConnection()).ExecuteNonQuery();
			db.ChangeTableName(A("GEOPOINTS"));
			Insert("A", 100, 10, 1);
			Insert("B", 200, 20, 2);
			// The apostrophe in O'Hara puts quoting to work in the string conditions.
			Insert("O'Hara", 300, 10, 3);
		}

		public void Dispose()
		{
			db.Disconnect();
			Directory.Delete(dir, true);
		}

		void Insert(string name, double north, double east, double height)
		{
			// Each insert is set up, filled tag by tag and run on its own.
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
			// The callers' expected lists assume rows come back in insertion order.
			Assert.True(db.DoQuery());
			while (db.GetQueryData())
			{
				// The value is written through a pointer to this local.
				Assert.True(db.GetTaggedDataAsDouble(tag, &value));
				values.Add(value);
			}
			db.FinishQuery();
			return values;
		}

		[Fact]
		public void ConnectReadsTheDefinitionAndInsertedPointsAreReadByTag()
		{
			// The definition gives five columns, and East is a double.
			Assert.Equal(5, db.GetColumnCount());
			Assert.Equal((int)_GeoPointBaseType.GeoPB_Double, db.GetColumnDataType(db.GetTagIndex(East)));
			db.SetupQuery(null);
			// With no condition added, all three rows come back.
			Assert.Equal(new[] { 10.0, 20, 10 }, Read(East));
		}

		[Fact]
		public void SqlServerCanOnlyBeReachedUpToItsConnectionFailure()
		{
			var other = new GeoPointBase();
			// Port 1 with a one-second timeout makes the connection fail quickly, and Connect
			// returns false.
			Assert.False(other.Connect(Geo_DB_PointType.SQLNCLI, A("Server=127.0.0.1,1;Connect Timeout=1"), A(Shipped("GeoPointBase.xml"))));
			other.SetupInsert();
			other.AddInsertionString(Name, A("X"));
			// An insert on the failed connection returns false instead of throwing.
			Assert.False(other.DoInsert());
		}

		[Fact]
		public void DoubleAndQuotedStringConditionsSelectTheirRow()
		{
			db.SetupQuery(null);
			db.AddConditionDouble(North, (int)_GeoPointBaseCondition.GeoPB_Greater, 150, 0);
			// Conditions combine: North > 150 keeps B and O'Hara, and the name condition leaves
			// only O'Hara.
			db.AddConditionString(Name, (int)_GeoPointBaseCondition.GeoPB_Equal, A("O'Hara"), null, false);
			Assert.Equal(new[] { 300.0 }, Read(North));
			CultureInfo culture = CultureInfo.CurrentCulture;
			// Under sv-SE, whose decimal separator is a comma, 150.5 must still compare as a
			// number, which keeps B and O'Hara.
			CultureInfo.CurrentCulture = new CultureInfo("sv-SE");
			try
			{
				db.SetupQuery(null);
				db.AddConditionDouble(North, (int)_GeoPointBaseCondition.GeoPB_Greater, 150.5, 0);
				Assert.Equal(new[] { 200.0, 300 }, Read(North));
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
		}

		[Fact]
		public void BetweenAndNotBetweenKeepTheOtherCondition()
		{
			db.SetupQuery(null);
			db.AddConditionDouble(East, (int)_GeoPointBaseCondition.GeoPB_Equal, 10, 0);
			// East = 10 keeps A and O'Hara, and North outside 50 .. 150 drops A, so only 300
			// remains.
			db.AddConditionDouble(North, (int)_GeoPointBaseCondition.GeoPB_Not_Between, 50, 150);
			Assert.Equal(new[] { 300.0 }, Read(North));
			db.SetupQuery(null);
			// North within 50 .. 250 keeps A and B, and East = 20 then keeps only B.
			db.AddConditionDouble(North, (int)_GeoPointBaseCondition.GeoPB_Between, 50, 250);
			db.AddConditionDouble(East, (int)_GeoPointBaseCondition.GeoPB_Equal, 20, 0);
			Assert.Equal(new[] { 200.0 }, Read(North));
		}

		[Fact]
		public void StringBetweenNotBetweenAndNumericNotEqualSelectTheirRows()
		{
			db.SetupQuery(null);
			// Names compare as text: B and O'Hara fall within B .. O'Hara, but A does not.
			db.AddConditionString(Name, (int)_GeoPointBaseCondition.GeoPB_Between, A("B"), A("O'Hara"), false);
			Assert.Equal(new[] { 200.0, 300 }, Read(North));
			db.SetupQuery(null);
			db.AddConditionDouble(East, (int)_GeoPointBaseCondition.GeoPB_Equal, 10, 0);
			// The single result 300 shows the bounds compared as numbers: A's 100 lies between 50
			// and 150 and is dropped.
			db.AddConditionString(North, (int)_GeoPointBaseCondition.GeoPB_Not_Between, A("50"), A("150"), true);
			Assert.Equal(new[] { 300.0 }, Read(North));
			db.SetupQuery(null);
			// Not equal to 200 drops only B.
			db.AddConditionString(North, (int)_GeoPointBaseCondition.GeoPB_Not_Equal, A("200"), null, true);
			Assert.Equal(new[] { 100.0, 300 }, Read(North));
			int ds = db.OpenDataSource();
			db.AddDataSourceCondition(ds, db.GetTagIndex(North), (int)_GeoPointBaseCondition.GeoPB_Not_Equal, A("200"), null, true);
			// The same condition on a data source selects two rows, and DoSelectRows returns that
			// count.
			Assert.Equal(2, db.DoSelectRows(ds));
		}

		[Fact]
		public void ADefinitionFileThatFailsToReadIsKeptAndTheLibraryStaysUsable()
		{
			string file = Path.Combine(dir, "definition.xml");
			// A misspelt tag name in a copy of the definition makes the file fail to read.
			File.WriteAllText(file, File.ReadAllText(Shipped("GeoPointBase.xml")).Replace("GeoPB_Name", "GeoPB_Nmae"));
			string written = File.ReadAllText(file);
			var other = new GeoPointBase();
			Assert.True(other.Connect(Geo_DB_PointType.MIMER_ODBC, A("Data Source=" + Path.Combine(dir, "points.db")), A(file)));
			// Connect still succeeds and leaves the file exactly as written.
			Assert.Equal(written, File.ReadAllText(file));
			Assert.Equal(-1, other.GetTagIndex(North));
			other.ChangeTableName(A("GEOPOINTS"));
			// With no tag resolved, North has index -1 and selection returns -1 instead of a
			// count.
			Assert.Equal(-1, other.DoSelectRows(other.OpenDataSource()));
			other.Disconnect();
		}

		[Fact]
		public void QueryOnAMissingTableFailsAndLogs()
		{
			var log = new StringWriter();
			TextWriter console = Console.Out;
			// Logging goes to the console, so the console is redirected into a StringWriter and
			// restored in finally.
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
			int ds = db.OpenDataSource();
			db.AddDataSourceCondition(ds, db.GetTagIndex(East), (int)_GeoPointBaseCondition.GeoPB_Equal, A("10"), null, true);
			db.AddDataSourcePolygon(ds, A("box"), 50, 250, 0, 100, 0);
			// East = 10 together with the polygon named box leaves one row.
			Assert.Equal(1, db.DoSelectRows(ds));
			CultureInfo culture = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = new CultureInfo("sv-SE");
			try
			{
				ds = db.OpenDataSource();
				// Rebuilt under a comma-decimal culture with the fractional value -0.5, the
				// selection must still give two rows.
				db.AddDataSourcePolygon(ds, A("box"), 50, 250, -0.5, 100, 0);
				Assert.Equal(2, db.DoSelectRows(ds));
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
		}

		[Fact]
		public void EditedRowsAreWrittenBackOrRejected()
		{
			int ds = db.OpenDataSource();
			// Row indexes follow the selection: 0 is A, 1 is B, 2 is O'Hara, and inserts add 3 for
			// D and 4 for E.
			Assert.Equal(3, db.DoSelectRows(ds));
			GeoPointBaseAdapter source = db.GetDataSource(ds);
			source.StartUpdateRow(1);
			source.SetDataAsDouble((int)_GeoPointBaseType.GeoPB_Double, db.GetTagIndex(Height), 22);
			source.EndUpdateRow();
			// The accepted edit turns B's height 2 into 22.
			Assert.True(source.AcceptChanges());
			source.StartUpdateRow(2);
			source.SetDataAsDouble((int)_GeoPointBaseType.GeoPB_Double, db.GetTagIndex(Height), 33);
			source.EndUpdateRow();
			// The rejected edit leaves O'Hara at 3.
			Assert.True(source.RejectChanges());
			source.StartInsertRow();
			source.SetDataAsString((int)_GeoPointBaseType.GeoPB_String, db.GetTagIndex(Name), A("D"));
			source.SetDataAsDouble((int)_GeoPointBaseType.GeoPB_Double, db.GetTagIndex(Height), 4);
			source.EndInsertRow();
			// The new row D is written on accept, with height 4.
			Assert.True(source.AcceptChanges());
			db.SetupQuery(null);
			Assert.Equal(new[] { 1.0, 22, 3, 4 }, Read(Height));
			// Another client's row lands right after the next insert: the inserted row keeps its own key.
			GeoPointBaseConnectionFactory.CreateDbCommand(Geo_DB_PointType.MIMER_ODBC, "CREATE TRIGGER OTHER AFTER INSERT ON GEOPOINTS WHEN NEW.NAME = 'E' BEGIN INSERT INTO GEOPOINTS (NAME, HEIGHT) VALUES ('F', 6); END", db.GetConnection()).ExecuteNonQuery();
			source.StartInsertRow();
			source.SetDataAsString((int)_GeoPointBaseType.GeoPB_String, db.GetTagIndex(Name), A("E"));
			source.EndInsertRow();
			Assert.True(source.AcceptChanges());
			// E was inserted with no height. Updating row 4 must hit E rather than F, which gives
			// E 5 and leaves F at 6.
			source.StartUpdateRow(4);
			source.SetDataAsDouble((int)_GeoPointBaseType.GeoPB_Double, db.GetTagIndex(Height), 5);
			source.EndUpdateRow();
			Assert.True(source.AcceptChanges());
			db.SetupQuery(null);
			Assert.Equal(new[] { 1.0, 22, 3, 4, 5, 6 }, Read(Height));
		}

		void EditHeight(GeoPointBaseAdapter source, _GeoPointBaseType type, double height)
		{
			// Edits row 0, point A, as a value of the given type.
			source.StartUpdateRow(0);
			source.SetDataAsDouble((int)type, db.GetTagIndex(Height), height);
			source.EndUpdateRow();
		}

		[Fact]
		public void AConcurrencyConflictRejectsTheLaterEdit()
		{
			int ds1 = db.OpenDataSource(), ds2 = db.OpenDataSource();
			Assert.Equal(3, db.DoSelectRows(ds1));
			// Both sources hold the same three rows before either one edits.
			Assert.Equal(3, db.DoSelectRows(ds2));
			EditHeight(db.GetDataSource(ds1), _GeoPointBaseType.GeoPB_Double, 5);
			Assert.True(db.GetDataSource(ds1).AcceptChanges());
			EditHeight(db.GetDataSource(ds2), _GeoPointBaseType.GeoPB_Double, 7);
			// The second accept reports true, yet the stored height stays at the first edit's 5.
			Assert.True(db.GetDataSource(ds2).AcceptChanges());
			Assert.Equal(0, db.GetDataSource(ds2).GetRowState(0));
			db.SetupQuery(null);
			Assert.Equal(new[] { 5.0, 2, 3 }, Read(Height));
		}

		[Fact]
		public void DecimalEditsKeepTheirFractions()
		{
			// A copy of the table named SURVEY, with HEIGHT as DECIMAL(10,3), which holds three
			// fraction digits.
			string sql = File.ReadAllText(Shipped("GeoPointBase.sql")).Replace("GEOPOINTS", "SURVEY").Replace("HEIGHT DOUBLE PRECISION", "HEIGHT DECIMAL(10,3)");
			GeoPointBaseConnectionFactory.CreateDbCommand(Geo_DB_PointType.MIMER_ODBC, sql, db.GetConnection()).ExecuteNonQuery();
			db.ChangeTableName(A("SURVEY"));
			Insert("A", 100, 10, 3700);
			int ds = db.OpenDataSource();
			Assert.Equal(1, db.DoSelectRows(ds));
			EditHeight(db.GetDataSource(ds), _GeoPointBaseType.GeoPB_Decimal, 3700.375);
			Assert.True(db.GetDataSource(ds).AcceptChanges());
			db.SetupQuery(null);
			// 3700.375 needs all three fraction digits, and it reads back exactly.
			Assert.Equal(new[] { 3700.375 }, Read(Height));
		}

		[Fact]
		public void SavedQueryIsReadBackAndSelects()
		{
			int ds = db.OpenDataSource();
			// The condition is North >= 200, given as text with true.
			db.AddDataSourceCondition(ds, db.GetTagIndex(North), (int)_GeoPointBaseCondition.GeoPB_GreaterEqual, A("200"), null, true);
			string file = Path.Combine(dir, "query.xml");
			Assert.True(db.SaveQuery(ds, A(file)));
			int read = db.OpenDataSource();
			// The saved XML, read into a fresh source, gives one condition that selects B and
			// O'Hara.
			Assert.True(db.ReadQuery(read, A(file)));
			Assert.Equal(1, db.GetDataSource(read).GetConditionCount());
			Assert.Equal(2, db.DoSelectRows(read));
		}

		[Fact]
		public void DataSetXmlWithItsSchemaIsReadAndAMissingFileReported()
		{
			var table = new DataTable("GEOPOINTS");
			table.Columns.Add("NAME", typeof(string));
			table.Rows.Add("A");
			table.Rows.Add("B");
			var set = new DataSet();
			set.Tables.Add(table);
			string file = Path.Combine(dir, "points.xml");
			// The schema is written into the file along with the two rows.
			set.WriteXml(file, XmlWriteMode.WriteSchema);
			GeoPointBaseAdapter source = db.GetDataSource(db.OpenDataSource());
			Assert.True(source.ReadXml(A(file)));
			Assert.Equal(2, source.GetRowCount());
			// A missing file makes ReadXml return false.
			Assert.False(source.ReadXml(A(Path.Combine(dir, "missing.xml"))));
		}
	}
}
