// Plays the native program that calls GDocNET: strings go in as ANSI sbyte* pointers.
using System;
using System.IO;
using System.Runtime.InteropServices;
using GDoc;
using GDocNET;

unsafe class Program
{
    /// <summary>
    /// Copies s into unmanaged memory as a null-terminated ANSI string and returns its address, the
    /// form that GeoPointBase's sbyte* parameters take.
    /// </summary>
    static sbyte* A(string s) => (sbyte*)Marshal.StringToHGlobalAnsi(s);

    /// <summary>
    /// Runs the query set up by the caller's SetupQuery and conditions, reads north, east and
    /// height of each row through pointers to locals, and ends with FinishQuery.
    /// </summary>
    static void PrintPoints(GeoPointBase db)
    {
        double north, east, height;
        db.DoQuery();
        while (db.GetQueryData())
        {
            db.GetTaggedDataAsDouble((int)_GeoPointBaseTag.GeoPB_North, &north);
            db.GetTaggedDataAsDouble((int)_GeoPointBaseTag.GeoPB_East, &east);
            db.GetTaggedDataAsDouble((int)_GeoPointBaseTag.GeoPB_Height, &height);
            Console.WriteLine($"  point: north {north}, east {east}, height {height}");
        }
        db.FinishQuery();
    }

    static void Main()
    {
        string dir = Path.Combine(Path.GetTempPath(), "GDocNET.Example");
        Directory.CreateDirectory(dir);
        string dbFile = Path.Combine(dir, "points.db"), queryFile = Path.Combine(dir, "query.xml");
        // The folder was just created, so File.Delete does nothing when no database file is left,
        // and each run starts without the old file.
        File.Delete(dbFile);

        GeoPointBase db = new GeoPointBase();
        db.SetLogging(true, false);
        bool ok = db.Connect(Geo_DB_PointType.MIMER_ODBC, A("Data Source=" + dbFile), A(Path.Combine(AppContext.BaseDirectory, "GeoPointBase.xml")));
        Console.WriteLine("Connect: " + ok);
        // The schema script runs on Connect's connection, so the table exists before the inserts
        // below.
        GeoPointBaseConnectionFactory.CreateDbCommand(Geo_DB_PointType.MIMER_ODBC, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "GeoPointBase.sql")), db.GetConnection()).ExecuteNonQuery();
        db.ChangeTableName(A("GEOPOINTS"));
        db.SetDatabaseName(A("points"));

        // The apostrophe in the second name is inserted here and matched again by the Name
        // condition below.
        foreach (var (name, n, e, h) in new[] { ("P100", 1000.5, 2000.25, 10.0), ("O'Brien's peg", 1500.0, 2600.0, 12.5) })
        {
            // Each insert is SetupInsert, then one value per tag, then DoInsert, whose result is
            // printed.
            db.SetupInsert();
            db.AddInsertionString((int)_GeoPointBaseTag.GeoPB_Name, A(name));
            db.AddInsertionDouble((int)_GeoPointBaseTag.GeoPB_North, n);
            db.AddInsertionDouble((int)_GeoPointBaseTag.GeoPB_East, e);
            db.AddInsertionDouble((int)_GeoPointBaseTag.GeoPB_Height, h);
            db.AddInsertionString((int)_GeoPointBaseTag.GeoPB_Code, A("FP"));
            Console.WriteLine($"Insert {name}: {db.DoInsert()}");
        }
        Console.WriteLine("All points:");
        // With no condition added, the query selects every point.
        db.SetupQuery(null);
        PrintPoints(db);

        Console.WriteLine("North > 1200 and name = O'Brien's peg:");
        db.SetupQuery(null);
        db.AddConditionDouble((int)_GeoPointBaseTag.GeoPB_North, (int)_GeoPointBaseCondition.GeoPB_Greater, 1200, 0);
        db.AddConditionString((int)_GeoPointBaseTag.GeoPB_Name, (int)_GeoPointBaseCondition.GeoPB_Equal, A("O'Brien's peg"), null, false);
        PrintPoints(db);

        // OpenDataSource returns a handle that the DataSource calls and GetDataSource take;
        // GetTagIndex turns a tag into the column index those calls expect.
        int ds = db.OpenDataSource();
        db.AddDataSourceCondition(ds, db.GetTagIndex((int)_GeoPointBaseTag.GeoPB_Code), (int)_GeoPointBaseCondition.GeoPB_Equal, A("FP"), null, false);
        db.AddDataSourcePolygon(ds, A("site box"), 900, 1600, 1900, 2700, 0);
        Console.WriteLine("Rows selected in the box: " + db.DoSelectRows(ds));

        GeoPointBaseAdapter source = db.GetDataSource(ds);
        // Edits are buffered between StartUpdateRow and EndUpdateRow, and the row state is read
        // before AcceptChanges writes them back.
        source.StartUpdateRow(0);
        source.SetDataAsDouble((int)_GeoPointBaseType.GeoPB_Double, db.GetTagIndex((int)_GeoPointBaseTag.GeoPB_Height), 11.75);
        source.EndUpdateRow();
        Console.WriteLine("Row 0 state after edit: " + source.GetRowState(0) + ", written back: " + source.AcceptChanges());
        // Only name, north and east are set on the new row.
        source.StartInsertRow();
        source.SetDataAsString((int)_GeoPointBaseType.GeoPB_String, db.GetTagIndex((int)_GeoPointBaseTag.GeoPB_Name), A("P300"));
        source.SetDataAsDouble((int)_GeoPointBaseType.GeoPB_Double, db.GetTagIndex((int)_GeoPointBaseTag.GeoPB_North), 1200);
        source.SetDataAsDouble((int)_GeoPointBaseType.GeoPB_Double, db.GetTagIndex((int)_GeoPointBaseTag.GeoPB_East), 2200);
        source.EndInsertRow();
        Console.WriteLine("Row inserted in the data source, written back: " + source.AcceptChanges());
        // A fresh SetupQuery lets PrintPoints show the rows the data source wrote back.
        db.SetupQuery(null);
        Console.WriteLine("All points now:");
        PrintPoints(db);

        source.SetDescription(A("Fixed points in the site box"));
        Console.WriteLine("Save query: " + db.SaveQuery(ds, A(queryFile)));
        Console.WriteLine(File.ReadAllText(queryFile));
        // A second data source reads the saved file, so its condition count and selected rows can
        // be compared with the first.
        int ds2 = db.OpenDataSource();
        Console.WriteLine("Read query: " + db.ReadQuery(ds2, A(queryFile)) + ", conditions: " + db.GetDataSource(ds2).GetConditionCount());
        Console.WriteLine("Rows selected by the query read back: " + db.DoSelectRows(ds2));
        db.Disconnect();
    }
}
