/*
 * Wraps one ADO.NET table for callers that work row by row, including native callers that pass
 * ANSI C strings as sbyte pointers. Conditions and WHERE settings collect in a GeoPointBaseQuery
 * until Select builds the SELECT text, fills a DataSet through a provider-specific adapter from
 * GeoPointBaseConnectionFactory, and hooks row events. Rows are then read by index, changed
 * through a Start…, SetDataAs…, End… sequence that shares the single edit-row field, and written
 * back by AcceptChanges through the adapter's Update. After each insert on Mimer or SQL Server,
 * RowUpdate reads the new key back into the row. Errors go to the GeoPointBase and come back as
 * false or -1.
 */
using System;
using System.Runtime.InteropServices;
using System.Data;
using System.Data.Common;
using System.Text;
using System.IO;
using System.Data.SqlClient;
using System.Xml;
using System.Diagnostics;

using Mimer.Mpm.Data;

using GDoc;
using GDocNET;

public partial class GeoPointBaseAdapter : IDisposable
{
	/*Row state return codes.*/
	private const int DTS_REC_UNCHANGED	= 0;
	/// <summary>
	/// Values returned by GetRowState; an added row maps to DTS_REC_EOF, and a detached row maps to
	/// DTS_REC_DELETED.
	/// </summary>
	private const int DTS_REC_MODIFIED	= 1;
	private const int DTS_REC_EOF		= 2;
	private const int DTS_REC_DELETED	= 3;
	/*Marks an empty numeric value.*/
	internal const double DBL_MIN		= 2.2250738585072014e-308;

	/*Protected member variables.*/
	protected GeoPointBase				mpDatabase;
	/// <summary>
	/// Holds the conditions, WHERE text and flags that Select turns into the query; created in the
	/// constructor, so it is never null.
	/// </summary>
	protected GeoPointBaseQuery			mpQuery;
	/*Generic .NET Database objects.*/
	protected IDbDataAdapter			mpDbAdapter;
	/*.NET Database objects.*/
	protected DataSet					mpPoints;
	/// <summary>
	/// Row being filled by SetDataAsString or SetDataAsDouble; set by StartInsertRow or
	/// StartUpdateRow and cleared by the matching End call, even when that call fails.
	/// </summary>
	protected DataRow					mpEditRow;
	/*Query string*/
	protected StringBuilder				msSELECT;
	/// <summary>
	/// Kept after Select so RowUpdate can query the same table for the key of an inserted row.
	/// </summary>
	protected StringBuilder				msTableName;
	protected StringBuilder				msColumns;
	/*Output table*/
	protected int						miTableIndex;
	/*Database type*/
	protected Geo_DB_PointType			mDbType;

	public GeoPointBaseAdapter(Geo_DB_PointType dbType)
	{
		mDbType = dbType;
		// Only this constructor assigns the table index, so every table access in the class uses
		// the first table of the DataSet.
		miTableIndex = 0;
		mpQuery = new GeoPointBaseQuery();
	}

	private void ReleaseResources()
	{
	}

	public void SetDatabase(GeoPointBase pDatabase)
	{		
		// Must be set before Select or any method that reports errors, since those calls go
		// through this object.
		mpDatabase = pDatabase;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool SetDescription(sbyte* pszDescription)
	{
		mpQuery.Description = new string(pszDescription);

		// Keeps this instance reachable until the method ends, which matters when it is called
		// from native code; the same call closes most methods below.
		GC.KeepAlive(this);
		return true;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool AddCondition(string sColumn, _GeoPointBaseCondition icond, _GeoPointBaseType idatatype, string sItem1, string sItem2, [MarshalAs(UnmanagedType.U1)] bool fnumeric)
	{
		mpQuery.AddCondition(sColumn, icond, idatatype, sItem1, sItem2, fnumeric);

		GC.KeepAlive(this);
		return(true);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool AddCondition(string sColumn, _GeoPointBaseCondition icond, _GeoPointBaseType idatatype, sbyte* pszItem1, sbyte* pszItem2, [MarshalAs(UnmanagedType.U1)] bool fnumeric)
	{
		string	sItem1;
		string	sItem2;

		// A null pointer yields a null string here, so a missing second item reaches the query as
		// null.
		sItem1 = Marshal.PtrToStringAnsi(new IntPtr(pszItem1));
		sItem2 = Marshal.PtrToStringAnsi(new IntPtr(pszItem2));

		/*
		 * sColumn	Specifies the data column to apply to the condition to.
		 * icond	The type of condition.
		 * sItme1	First item of the condition (constant like, <, >, <=, >=, between).
		 * sItem2	Second item of the condition (constant like between).
		 */
		mpQuery.AddCondition(sColumn, icond, idatatype, sItem1, sItem2, fnumeric);

		GC.KeepAlive(this);
		return(true);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool AddPolygonCondition(string sColumn, _GeoPointBaseCondition icond, _GeoPointBaseType idatatype, string sItem1, string sItem2, [MarshalAs(UnmanagedType.U1)] bool fnumeric)
	{
		/*
		 * sColumn	Specifies the data column to apply to the condition to.
		 * icond	The type of condition.
		 * sItme1	First item of the condition (constant like, <, >, <=, >=, between).
		 * sItem2	Second item of the condition (constant like between).
		 */
		mpQuery.AddPolygonCondition(sColumn, icond, idatatype, sItem1, sItem2, fnumeric);

		GC.KeepAlive(this);
		return(true);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool SetUseWHEREClause(int fuse)
	{
		// Any nonzero value turns the flag on, following the C convention for int flags.
		mpQuery.UseWHERE = (fuse != 0) ? true : false;

		GC.KeepAlive(this);
		return(true);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool GetUseWHEREClause()
	{
		bool fuse = mpQuery.UseWHERE;

		GC.KeepAlive(this);
		return(fuse);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool SetWHEREClause(sbyte* pszWHERE)
	{
		mpQuery.WHERE = new string(pszWHERE);
		
		GC.KeepAlive(this);
		return(true);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool SetUseANDConditions(int fuse)
	{
		mpQuery.UseANDConditions = (fuse != 0) ? true : false;

		GC.KeepAlive(this);
		return(true);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool GetUseANDConditions()
	{
		bool fuse = mpQuery.UseANDConditions;

		GC.KeepAlive(this);
		return(fuse);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool ClearConditions()
	{
		mpQuery.ClearConditions();

		GC.KeepAlive(this);
		return(true);
	}

	public int GetConditionCount()
	{
		int iCnt = mpQuery.Condition.Count;

		GC.KeepAlive(this);
		return(iCnt);
	}

	public void SetPolygonName(string sPolygon, [MarshalAs(UnmanagedType.U1)] bool fInvert)
	{
		mpQuery.PolygonName = sPolygon;
		mpQuery.InvertPolygon = fInvert;

		GC.KeepAlive(this);
	}

	/// <summary>
	/// Builds "SELECT cols FROM table" and adds a WHERE part. Example: columns "X, Y", table "P",
	/// conditions "X &gt; 1" gives "SELECT X, Y FROM P WHERE X &gt; 1". Returns the number of rows
	/// filled, or -1 after reporting an error.
	/// </summary>
	public int Select(string sColumns, string sTable)
	{
		int	iRetCode;
		int	i;  
		IDbDataAdapter	lpAdapter;
		DbCommand lpQCommand;
		String		s;
		StringBuilder sWHERE;

		msColumns = new StringBuilder();

		msColumns.Append(sColumns);

		msTableName = new StringBuilder();

		msTableName.Append(sTable);

		msSELECT = null;

		msSELECT = new StringBuilder();
		msSELECT.Append("SELECT");
		msSELECT.Append(" ");
		msSELECT.Append(msColumns);
		msSELECT.Append(" ");
		msSELECT.Append("FROM");
		msSELECT.Append(" ");
		msSELECT.Append(msTableName);

		// Raw WHERE text set by SetWHEREClause takes precedence over the condition list; when the
		// flag is on, the list is ignored.
		if(mpQuery.UseWHERE)
		{
			msSELECT.Append(" ");
			msSELECT.Append("WHERE");
			msSELECT.Append(" ");
			msSELECT.Append(mpQuery.WHERE);
		}
		else
		{
			sWHERE = mpQuery.GetConditionList();
			// With no conditions, the query has no WHERE and selects the whole table.
			if(sWHERE.Length > 0)
			{
				msSELECT.Append(" ");
				msSELECT.Append("WHERE");
				msSELECT.Append(" ");
				msSELECT.Append(sWHERE);
			}			
		}

		// A new DataSet on each call drops any rows and pending edits from a previous Select.
		mpPoints = new DataSet();

		lpQCommand = GeoPointBaseConnectionFactory.CreateDbCommand(mDbType, "", mpDatabase.GetConnection());
		lpQCommand.CommandText = msSELECT.ToString();
		
		s = String.Format("Fill dataset by: {0} ", msSELECT.ToString());
		mpDatabase.LogMessageLine(s);
		
		iRetCode = 0;

		try
		{    
			lpAdapter = GeoPointBaseConnectionFactory.CreateDbDataAdapter(mDbType);
			mpDbAdapter = lpAdapter;
			lpAdapter.SelectCommand = lpQCommand;

			// The returned builder is not kept; it is created against this adapter, which
			// AcceptChanges later calls Update on to write changes back.
			GeoPointBaseConnectionFactory.CreateDbCommandBuilder(mDbType, lpAdapter);
			iRetCode = mpDbAdapter.Fill(mpPoints);

			// Only these two providers get the RowUpdated hook; with any other type, inserted rows
			// never have their keys read back.
			switch(mDbType)
			{
				case Geo_DB_PointType.GEO_DB_POINT_MIMER:
					((MpmDataAdapter)lpAdapter).RowUpdated += new MpmRowUpdatedEventHandler(MpmRow_Updated);
					break;
				case Geo_DB_PointType.GEO_DB_POINT_MSTSQL:
					((SqlDataAdapter)lpAdapter).RowUpdated += new SqlRowUpdatedEventHandler(SQLServerRow_Updated);
					break;
			}

			s = String.Format("Selected {0} rows", iRetCode.ToString());
			mpDatabase.LogMessageLine(s);

			mpPoints.Tables[miTableIndex].RowChanged	+= new DataRowChangeEventHandler(Row_Changed);
			mpPoints.Tables[miTableIndex].RowChanging += new DataRowChangeEventHandler(Row_Changing);
			mpPoints.Tables[miTableIndex].RowDeleted += new DataRowChangeEventHandler(Row_Deleted);
			mpPoints.Tables[miTableIndex].RowDeleting += new DataRowChangeEventHandler(Row_Deleting);

			// Logs each column's type and the value from the first row, to help diagnose type
			// mapping; skipped when nothing was selected.
			if(iRetCode > 0)
			{
				DataRow lpRow = mpPoints.Tables[miTableIndex].Rows[0];

				for (i = 0; i < mpPoints.Tables[miTableIndex].Columns.Count; i++)
				{ 
					s = String.Format("Sample column ({0}): {1}, {2}", mpPoints.Tables[miTableIndex].Columns[i].DataType.ToString(), i.ToString(), lpRow[i].ToString());
					mpDatabase.LogMessageLine(s);
				}
			}
		}
      
		catch (MpmException e)
		{
			mpDatabase.ReportOdbcException(e);
			iRetCode = -1;
		}
		catch (Exception e)
		{
			mpDatabase.ReportException(e);
			iRetCode = -1;
		}

		GC.KeepAlive(this);
		return(iRetCode);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool ReadXml(sbyte* pszxml)
	{
		string strXMLFILE;
		XmlTextReader lpReader = null;

		// Reuses an existing DataSet, so data read from XML is merged into the rows already loaded
		// by Select.
		if(mpPoints == null)
		{
			mpPoints = new DataSet();
		}

		strXMLFILE = Marshal.PtrToStringAnsi(new IntPtr(pszxml));
		if (pszxml != null)
		{
			try
			{
				lpReader = new XmlTextReader(new FileStream(strXMLFILE, FileMode.Open));
				lpReader.XmlResolver = null;
				// ReadSchema also reads an inline schema, so tables and column types can be
				// created from the file itself.
				mpPoints.ReadXml(lpReader, XmlReadMode.ReadSchema);
			}
			catch (Exception e)
			{
				mpDatabase.ReportException(e);
				if (lpReader != null)
					lpReader.Close();
				GC.KeepAlive(this);
				return(false);
			}

			lpReader.Close();
		}

		GC.KeepAlive(this);
		return(true);
	}

	public int GetRowCount()
	{
		int iCnt = mpPoints.Tables[miTableIndex].Rows.Count;

		GC.KeepAlive(this);
		return(iCnt);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool SetDataAsString(int itype, int icol, sbyte* pszvalue)
	{
		try
		{
            // A null pointer or an empty string stores DBNull instead of an empty text value.
            if (pszvalue != null && *pszvalue != 0)
			{
				string szValue = Marshal.PtrToStringAnsi(new IntPtr(pszvalue));
				mpEditRow[icol] = szValue;
			}
			else
			{
				mpEditRow[icol] = System.DBNull.Value;
			}
		}
		catch (IndexOutOfRangeException e)
		{
			mpDatabase.LogMessageLine(String.Format("Exception of type {0} occurred.", e.GetType()));
			return(false);	
		}
		catch (Exception e)
		{
			mpDatabase.ReportException(e);
			return(false);
		}

		GC.KeepAlive(this);
		return(true);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool SetDataAsDouble(int itype, int icol, double dvalue)
	{
		try
		{
			switch (itype)
			{
                // The value encodes the date as the integer part in the form YYYYMMDD and the time
                // as the fraction in the form .HHMMSS. For example, a fraction of .143005 times
                // 1e6 rounds to 143005, which gives hour 14, minute 30 and second 5.
                case (int)_GeoPointBaseType.GeoPB_Date:
                case (int)_GeoPointBaseType.GeoPB_Time:
                case (int)_GeoPointBaseType.GeoPB_DateTime:
                {
					int iDate;
					int iYear, iMonth, iDay, iHour, iMin, iSec;
					int iTime;
					double		dTime;
					double		dDate;

					iDate	= (int)dvalue;	/*Extract date*/
					iYear	= iDate / 10000;
					dDate	= dvalue - iYear * 10000.0;
					iMonth	= (int)dDate / 100;
					iDay	= (int)(dDate - iMonth * 100);
					dTime	= dvalue - iDate;	/*Extract time*/
					dTime = dTime * 1000000.0;
					// Rounds half away from zero, because the fraction times 1e6 can land just
					// under the integer, for example 143004.9999.
					if(dTime < 0.0)
						iTime = (int)(dTime - 0.5);
					else
						iTime = (int)(dTime + 0.5);
					
					iHour	= iTime / 10000;
					iMin	= (iTime - iHour * 10000) / 100;	
					iSec	= (iTime - (iHour * 100 + iMin) * 100);
					mpEditRow[icol] = new DateTime(iYear, iMonth, iDay, iHour, iMin, iSec);
					break;
                }
                case (int)_GeoPointBaseType.GeoPB_Decimal:
					// Exact comparison with the sentinel is intended, since callers pass that
					// exact value to mean empty; it becomes DBNull.
					if(dvalue != DBL_MIN)
					{
						mpEditRow[icol] = (decimal)dvalue;
					}
					else
					{
						mpEditRow[icol] = System.DBNull.Value;
					}
					break;
				case (int)_GeoPointBaseType.GeoPB_Double:
					if(dvalue != DBL_MIN)
					{
						mpEditRow[icol] = dvalue;
					}
					else
					{
						mpEditRow[icol] = System.DBNull.Value;
					}
					break;
			}
		}
		catch (IndexOutOfRangeException e)
		{
			mpDatabase.LogMessageLine(String.Format("Exception of type {0} occurred.", e.GetType()));
			return(false);	
		}
		catch (Exception e)
		{
			mpDatabase.ReportException(e);
			return(false);
		}
		
		GC.KeepAlive(this);
		return(true);
	}

	public int GetRowState(int irow)
	{		
		// Throws for an irow outside the table, because this method has no try block.
		DataRowState iState = mpPoints.Tables[miTableIndex].Rows[irow].RowState;

		switch (iState)
		{
			case DataRowState.Detached:
				mpDatabase.LogMessageLine("Row Detached.!?");
				GC.KeepAlive(this);
				return(DTS_REC_DELETED);
			case DataRowState.Unchanged:
				GC.KeepAlive(this);
				return(DTS_REC_UNCHANGED);
			case DataRowState.Added:
				GC.KeepAlive(this);
				return(DTS_REC_EOF);
			case DataRowState.Deleted:
				GC.KeepAlive(this);
				return(DTS_REC_DELETED);
			case DataRowState.Modified:
				GC.KeepAlive(this);
				return(DTS_REC_MODIFIED);
		}

		return(DTS_REC_EOF);
	}

	/* Data (row) operations */
	[return: MarshalAs(UnmanagedType.U1)]
	public bool StartInsertRow()
	{
		try
		{
			// NewRow creates a row with the table's schema that is not yet in the table; it joins
			// only in EndInsertRow.
			mpEditRow = mpPoints.Tables[miTableIndex].NewRow();
		}
		catch (Exception e)
		{
			mpDatabase.ReportException(e);
			return(false);
		}

		GC.KeepAlive(this);
		return(true);
	}
  
	[return: MarshalAs(UnmanagedType.U1)]
	public bool EndInsertRow()
	{
		try
		{
			// Adding the row marks it Added, so the next AcceptChanges inserts it, and then
			// RowUpdate fetches its key.
			mpPoints.Tables[miTableIndex].Rows.Add(mpEditRow);
		}
		catch (Exception e)
		{
			mpDatabase.ReportException(e);
			return(false);
		}
		finally
		{
			mpEditRow = null;
		}

		return(true);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool StartUpdateRow(int irow)
	{
		try
		{
			mpEditRow = mpPoints.Tables[miTableIndex].Rows[irow];
			// BeginEdit holds the proposed values until EndEdit, so the row's change events fire
			// once per update and not once per column.
			mpEditRow.BeginEdit();
		}
		catch (Exception e)
		{
			mpDatabase.ReportException(e);
			return(false);
		}

		GC.KeepAlive(this);
		return(true);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool EndUpdateRow()
	{
		try
		{
			mpEditRow.EndEdit();
		}
		catch (Exception e)
		{
			mpDatabase.ReportException(e);
			return(false);
		}
		finally
		{
			mpEditRow = null;
		}

		return(true);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool DeleteRow(int row)
	{
		try
		{
			// Delete only marks the row Deleted, so Update sends a DELETE; a row added since the
			// last accept is removed at once instead.
			mpPoints.Tables[miTableIndex].Rows[row].Delete();
		}
		catch (Exception e)
		{
			mpDatabase.ReportException(e);
			return(false);
		}

		GC.KeepAlive(this);
		return(true);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool RemoveRow(int row)
	{
		try
		{
			DataRow lpRow = mpPoints.Tables[miTableIndex].Rows[row];
			// Remove takes the row out of the table entirely, so no DELETE reaches the database
			// for it.
			mpPoints.Tables[miTableIndex].Rows.Remove(lpRow);
		}
		catch (Exception e)
		{
			mpDatabase.ReportException(e);
			return false;
		}

		GC.KeepAlive(this);
		return(true);
	}
    
	[return: MarshalAs(UnmanagedType.U1)]
	public bool AcceptChanges()
	{
		string	s;

		try
		{    
			// Update sends the inserts, updates and deletes to the database; the dataset's
			// AcceptChanges then makes the current values the new originals.
			mpDbAdapter.Update(mpPoints);
			mpPoints.AcceptChanges();
		}
		catch (MpmException e)
		{
			mpDatabase.ReportOdbcException(e);
			return(false);
		}
    	catch (DBConcurrencyException e)
		{
			using EventLog lpEvent = new EventLog();
			// Writes the conflict to the "Geo" event log source as well as to the database log.
			lpEvent.Source = "Geo";
			lpEvent.WriteEntry( e.Message);
			s = e.Message;
			mpDatabase.LogMessageLine(s);
			s = e.Row.ToString();
			mpDatabase.LogMessageLine(s);
			if(e.InnerException != null)
			{
				s = e.InnerException.Message;
				mpDatabase.LogMessageLine(s);
			}
	        
			/*Handle the conflict.*/
			HandleConcurrencyException(e);
		}
		catch (Exception e)
		{
			mpDatabase.ReportException(e);
			return(false);
		}
	
		GC.KeepAlive(this);
		return(true);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool RejectChanges()
	{
		string	s;

		try
		{    
			// Only reverts the DataSet to its last accepted state; nothing is sent to the
			// database.
			mpPoints.RejectChanges();
		}
		catch (MpmException e)
		{
			mpDatabase.ReportOdbcException(e);
			return(false);
		}
    	catch (DBConcurrencyException e)
		{
			EventLog lpEvent = new EventLog();
			lpEvent.Source = "Geo";
			lpEvent.WriteEntry( e.Message);
			s = e.Message;
			mpDatabase.LogMessageLine(s);
			s = e.Row.ToString();
			mpDatabase.LogMessageLine(s);
			if(e.InnerException != null)
			{
				s = e.InnerException.Message;
				mpDatabase.LogMessageLine(s);
			}
	        
			/*Handle the conflict.*/
			HandleConcurrencyException(e);
		}
		catch (Exception e)
		{
			mpDatabase.ReportException(e);
			return(false);
		}
		
		GC.KeepAlive(this);
		return(true);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool SaveQuery(string sfilename, string sdatabasename)
	{
		return WriteQueryFile(sfilename, sdatabasename);
	}

//	Eventhandlers
	protected void Row_Changed(object sender, DataRowChangeEventArgs e)
	{

	}

	protected void Row_Changing(object sender, DataRowChangeEventArgs e)
	{

	}

	protected void Row_Deleted(object sender, DataRowChangeEventArgs e)
	{

	}

	protected void Row_Deleting(object sender, DataRowChangeEventArgs e)
	{

	}

	protected void MpmRow_Updated(object sender, MpmRowUpdatedEventArgs e)
	{
		// Only inserts need handling here: updates and deletes keep the key the row already has.
		if(e.StatementType == System.Data.StatementType.Insert)
		{
			RowUpdate(e.StatementType, e.Row);
		}

		GC.KeepAlive(this);
	}

	protected void MpmRow_Updating(object sender, MpmRowUpdatingEventArgs e)
	{
	}

	protected void SQLServerRow_Updated(object sender, SqlRowUpdatedEventArgs e)
	{
		if(e.StatementType == System.Data.StatementType.Insert)
		{
			RowUpdate(e.StatementType, e.Row);
		}

		GC.KeepAlive(this);
	}

	private void RowUpdate(StatementType type, DataRow row)
	{
		if(type == StatementType.Insert)
		{
		    StringBuilder       lpSelect;
			string				sKeyColumn;	
            DbCommand			lpCommand;
			IDbDataAdapter		lpAdapter;

            // The table's last column is used as the key column; Caption equals ColumnName unless
            // it was set otherwise.
            sKeyColumn = mpPoints.Tables[miTableIndex].Columns[(mpPoints.Tables[miTableIndex].Columns.Count -1)].Caption;

            lpSelect = new StringBuilder();
			lpCommand = GeoPointBaseConnectionFactory.CreateDbCommand(mDbType, "", mpDatabase.GetConnection());

			lpSelect.Append("SELECT TOP 1 ");
			lpSelect.Append(sKeyColumn);
			lpSelect.Append(" FROM ");
			lpSelect.Append(msTableName);
			/*The key of the row holding this row's values (a row another client inserted meanwhile has a higher key);
			  decimal columns are left out, the database rounds them to their scale. No such row: the insert failed, the key stays.*/
			string sJoin = " WHERE ";
			// The loop stops before the key column itself. Example: for columns Name, Height
			// (decimal) and Id, the query is "SELECT TOP 1 Id FROM table WHERE Name = @p0 ORDER BY
			// Id DESC".
			for (int i = 0; i < row.Table.Columns.Count - 1; i++)
			{
				if (row.Table.Columns[i].DataType == typeof(decimal))
					continue;
				lpSelect.Append(sJoin);
				lpSelect.Append(row.Table.Columns[i].ColumnName);
				sJoin = " AND ";
				if (row[i] == DBNull.Value)
					lpSelect.Append(" IS NULL");
				else
				{
					DbParameter lpParameter = lpCommand.CreateParameter();
					// Parameter names use the column index, so they stay unique even when decimal
					// columns are skipped.
					lpParameter.ParameterName = "@p" + i;
					lpParameter.Value = row[i];
					lpCommand.Parameters.Add(lpParameter);
					lpSelect.Append(" = @p" + i);
				}
			}
			lpSelect.Append(" ORDER BY ");
			lpSelect.Append(sKeyColumn);
			lpSelect.Append(" DESC");

			lpAdapter = GeoPointBaseConnectionFactory.CreateDbDataAdapter(mDbType);
	        lpCommand.CommandText = lpSelect.ToString();
            lpAdapter.SelectCommand = lpCommand;

            // ExecuteScalar returns null when no row matches, and the row then keeps its current
            // key value.
            row[sKeyColumn] = lpCommand.ExecuteScalar() ?? row[sKeyColumn];
        }

		GC.KeepAlive(this);
    }

	/*
	'Summary' Implementing IDisposable.
	*/
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{     
		// Only the explicit Dispose path releases resources; a call with false does nothing.
		if (disposing == true)
		{
			ReleaseResources();
		}
	}

	/*
	 * Summary
	 *	Implementing IDisposable.
	*/ 
	public void Dispose() 
	{
		Dispose(true);
		// Take yourself off the Finalization queue 
		// to prevent finalization code for this object
		// from executing a second time.
		GC.SuppressFinalize(this);

		GC.KeepAlive(this);
	}   
}
