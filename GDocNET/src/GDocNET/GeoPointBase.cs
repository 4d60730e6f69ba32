/*
 * Builds SQL text from a column definition, runs it on one database connection, and forwards
 * data-source work to adapter objects. A query runs in this order: SetupQuery starts the SELECT,
 * each AddCondition call appends a WHERE or AND clause, DoQuery opens a reader, GetQueryData steps
 * through rows, GetTaggedDataAsDouble reads values, and FinishQuery closes the reader. An insert
 * uses SetupInsert, one AddInsertion call per column and then DoInsert, which joins a column list
 * and a value list that are kept in step. Columns are found by tag through the definition's table,
 * and text arguments arrive as pointers to zero-terminated byte strings. Adapters sit in an array
 * and are addressed by the index that OpenDataSource returns.
 */
using System;
using System.Data.SqlClient;
namespace GDocNET
{
    using System.Runtime.InteropServices;
    using System.Text;
    using GDoc;
    using System.Data;
    using System.Data.Common;
    using System.Diagnostics;
    using System.Globalization;
    using Mimer.Mpm.Data;

    public unsafe partial class GeoPointBase : IDisposable
    {

        /*
         * Member variables
         */
        protected GeoPointBaseDefinition mDefinition;
        /// <summary>
        /// Every command in this class runs on this connection; Disconnect closes it and Dispose
        /// disposes it.
        /// </summary>
        protected DbConnection mpDbConnection;
        /// <summary>
        /// DoQuery leaves this reader open; GetQueryData and GetTaggedDataAsDouble read from it
        /// until FinishQuery closes it.
        /// </summary>
        protected DbDataReader mpDbReader;
        /// <summary>
        /// Indexed by the value OpenDataSource returns; CloseDataSource only nulls a slot, so the
        /// other indices keep their meaning.
        /// </summary>
        protected GeoPointBaseAdapter[] mpAdapters;

        /// <summary>
        /// Holds the SELECT text being built; each SetupQuery replaces it.
        /// </summary>
        protected StringBuilder msQuery;
        /// <summary>
        /// Holds the column half of the INSERT; it is aligned entry for entry with
        /// msInsertionValues.
        /// </summary>
        protected StringBuilder msInsert;
        /// <summary>
        /// Holds the VALUES half of the INSERT; DoInsert appends it after the column list.
        /// </summary>
        protected StringBuilder msInsertionValues;
        protected string msTableName;
        protected string msDatabaseName;
        protected string msDefinitionFile;
        protected NETConsoleLogger mpLog;
        /// <summary>
        /// Counts the conditions appended since SetupQuery; while it is 0, the next condition
        /// writes WHERE instead of AND.
        /// </summary>
        protected int miCondCount;
        /// <summary>
        /// Counts the columns added since SetupInsert; AddInsertion uses it to choose between an
        /// opening parenthesis and a comma.
        /// </summary>
        protected int miInsertionCount;
        /// <summary>
        /// Counts the adapters ever opened; closing one does not lower it, so it is always the next
        /// free index.
        /// </summary>
        protected int miDataSourceCount;
        /// <summary>
        /// Chooses the provider for every command the connection factory creates.
        /// </summary>
        protected Geo_DB_PointType mDbType;
        protected GeoPointBaseQuery mpTempQuery;

        /*
         * Constructor
         */
        public GeoPointBase()
        {
            mDefinition = new GeoPointBaseDefinition();
            mpLog = new NETConsoleLogger();
            // The array starts with one slot, and OpenDataSource enlarges it for the second and
            // later sources.
            mpAdapters = new GeoPointBaseAdapter[1];
        }

        /*
         * Public base methods
         */

        public void ChangeDataBaseName(sbyte* databaseName)
        {
            try
            {
                // A failure is only reported through ReportException, so the caller gets no sign
                // that the database did not change.
                mpDbConnection.ChangeDatabase(Marshal.PtrToStringAnsi((IntPtr)databaseName));
            }
            catch (Exception ex)
            {
                ReportException(ex);
            }
        }

        public void ChangeTableName(sbyte* tableName)
        {
            // Only SELECTs and INSERTs set up after this call use the new name; text already built
            // keeps the old one.
            msTableName = Marshal.PtrToStringAnsi((IntPtr)tableName);
            // Keeps this instance reachable until this point; the same call follows the work in
            // most methods below.
            GC.KeepAlive(this);
        }

        public bool Disconnect()
        {
            mpLog.LogMessageLine("Disconnect");
            GC.KeepAlive(this);
            // Close leaves the connection object in place; Dispose is what releases it.
            mpDbConnection.Close();
            GC.KeepAlive(this);
            return true;
        }

        public DbConnection GetConnection()
        {
            return mpDbConnection;
        }

        public bool SetDatabaseName(sbyte* pszname)
        {
            // Reads bytes up to the first zero; in this class the name is used only by SaveQuery.
            msDatabaseName = new System.String(pszname);
            return true;
        }

        public bool SetupQuery(sbyte* pszSELECT)
        {
            int i;

            // A fresh builder keeps conditions from an earlier query out of the new one.
            msQuery = new StringBuilder();
            // A null pointer means the SELECT is generated from the definition; for columns A, B,
            // C and table T it becomes "SELECT A,B,C FROM T".
            if (pszSELECT == null)
            {
                msQuery.Append("SELECT ");
                for (i = 0; i < mDefinition.Table.Columns.Count; i++)
                {
                    GeoPointBaseColumn pbcol = (GeoPointBaseColumn)mDefinition.Table.Columns[i];
                    msQuery.Append(pbcol.Name);
                    // Puts a comma only between names, not after the last one.
                    if (i < mDefinition.Table.Columns.Count - 1)
                        msQuery.Append(",");

                }
                msQuery.Append(" FROM ");
                msQuery.Append(msTableName);
            }
            else
                msQuery.Append(Marshal.PtrToStringAnsi((IntPtr)pszSELECT));

            // Also clears the insert counter, so SetupQuery resets both kinds of statement state.
            miCondCount = 0;
            miInsertionCount = 0;

            return true;
        }

        public bool AddConditionString(int tag, int iCondition, sbyte* pszItem1, sbyte* pszItem2, bool fnumeric)
        {
            // Turns the tag into the column position whose name is written into the clause.
            int id = mDefinition.Table.GetTaggedIndex(tag);
            GeoPointBaseColumn pbcol = (GeoPointBaseColumn)mDefinition.Table.Columns[id];

            string sItem1 = Marshal.PtrToStringAnsi((IntPtr)pszItem1);
            // The second item is read for BETWEEN and NOT BETWEEN only.
            string sItem2 = (iCondition == (int)_GeoPointBaseCondition.GeoPB_Between || iCondition == (int)_GeoPointBaseCondition.GeoPB_Not_Between) ? Marshal.PtrToStringAnsi((IntPtr)pszItem2) : null;
            // In text values single quotes are doubled, so it's becomes 'it''s' inside the
            // literal.
            if (!fnumeric && sItem2 != null)
                sItem2 = sItem2.Replace("'", "''");
            if (!fnumeric && sItem1 != null)
                sItem1 = sItem1.Replace("'", "''");
            else if (fnumeric && (sItem1 != null && !IsNumericLiteral(sItem1) || sItem2 != null && !IsNumericLiteral(sItem2)))
            {
                mpLog.LogMessageLine("Invalid numeric condition value");
                GC.KeepAlive(this);
                return false;
            }

            if (miCondCount == 0)
            {
                msQuery.Append(" WHERE ");
            }

            // The post-increment makes the first call write only WHERE and every later call write
            // AND, giving for example " WHERE A = 1 AND B > 2".
            if (miCondCount++ > 0)
            {
                msQuery.Append(" AND ");
            }

            /*
             * The query
             */
            msQuery.Append(pbcol.Name);

            /*
             * Operator
             */
            switch (iCondition)
            {
                // Text equality uses LIKE, so % and _ in the value act as wildcards.
                case (int)_GeoPointBaseCondition.GeoPB_Equal:
                    if (fnumeric)
                        msQuery.Append(" = ");
                    else
                    {
                        msQuery.Append(" LIKE ");
                        msQuery.Append("'");
                    }
                    msQuery.Append(sItem1);
                    if (!fnumeric)
                        msQuery.Append("'");
                    break;
                case (int)_GeoPointBaseCondition.GeoPB_Not_Equal:
                    // Text inequality uses NOT LIKE, with the same wildcard meaning as the
                    // equality case.
                    msQuery.Append(fnumeric ? " <> " : " NOT LIKE ");
                    if (!fnumeric)
                        msQuery.Append("'");
                    msQuery.Append(sItem1);
                    if (!fnumeric)
                        msQuery.Append("'");
                    break;
                case (int)_GeoPointBaseCondition.GeoPB_Greater:
                    msQuery.Append(" > ");
                    if (!fnumeric)
                        msQuery.Append("'");
                    msQuery.Append(sItem1);
                    if (!fnumeric)
                        msQuery.Append("'");
                    break;
                case (int)_GeoPointBaseCondition.GeoPB_Less:
                    msQuery.Append(" < ");
                    if (!fnumeric)
                        msQuery.Append("'");
                    msQuery.Append(sItem1);
                    if (!fnumeric)
                        msQuery.Append("'");
                    break;
                case (int)_GeoPointBaseCondition.GeoPB_Greater_Equal:
                    msQuery.Append(" >= ");
                    if (!fnumeric)
                        msQuery.Append("'");
                    msQuery.Append(sItem1);
                    if (!fnumeric)
                        msQuery.Append("'");
                    break;
                case (int)_GeoPointBaseCondition.GeoPB_Less_Equal:
                    msQuery.Append(" <= ");
                    {
                        if (!fnumeric)
                            msQuery.Append("'");
                        msQuery.Append(sItem1);
                        if (!fnumeric)
                            msQuery.Append("'");
                        break;
                    }
                case (int)_GeoPointBaseCondition.GeoPB_Between:
                    // BETWEEN becomes two comparisons that repeat the column: column H with 1 and
                    // 5 gives "H >= 1 AND H <= 5 ".
                    msQuery.Append(String.Format(fnumeric ? " >= {0} AND {1} <= {2} " : " >= '{0}' AND {1} <= '{2}' ", sItem1, pbcol.Name, sItem2));
                    break;
                case (int)_GeoPointBaseCondition.GeoPB_Not_Between:
                    // Puts "(" just before the column name already appended, so the OR stays
                    // grouped inside the AND chain: "(H < 1 OR H > 5) ".
                    msQuery.Insert(msQuery.Length - pbcol.Name.Length, "(");
                    msQuery.Append(String.Format(fnumeric ? " < {0} OR {1} > {2}) " : " < '{0}' OR {1} > '{2}') ", sItem1, pbcol.Name, sItem2));
                    break;
                default:
                    break;
            }

            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// Uses the same WHERE/AND and operator logic as AddConditionString, but always compares
        /// numbers; invariant formatting writes 2.5 as "2.5" under any culture.
        /// </summary>
        public bool AddConditionDouble(int tag, int iCondition, double dItem1, double dItem2)
        {
            int id = mDefinition.Table.GetTaggedIndex(tag);
            GeoPointBaseColumn pbcol = (GeoPointBaseColumn)mDefinition.Table.Columns[id];

            if (miCondCount == 0)
            {
                msQuery.Append(" WHERE ");
            }

            if (miCondCount++ > 0)
            {
                msQuery.Append(" AND ");
            }

            /*
             * The query
             */
            msQuery.Append(pbcol.Name);

            /*
             * Operator
             */
            switch (iCondition)
            {
                case (int)_GeoPointBaseCondition.GeoPB_Equal:
                    msQuery.Append(" = ");
                    msQuery.Append(String.Format("{0}" , dItem1.ToString(CultureInfo.InvariantCulture)));
                    break;
                case (int)_GeoPointBaseCondition.GeoPB_Not_Equal:
                    msQuery.Append(" <> ");
                    msQuery.Append(String.Format("{0}", dItem1.ToString(CultureInfo.InvariantCulture)));
                    break;
                case (int)_GeoPointBaseCondition.GeoPB_Greater:
                    msQuery.Append(" > ");
                    msQuery.Append(String.Format("{0}", dItem1.ToString(CultureInfo.InvariantCulture)));
                    break;
                case (int)_GeoPointBaseCondition.GeoPB_Less:
                    msQuery.Append(" < ");
                    msQuery.Append(String.Format("{0}", dItem1.ToString(CultureInfo.InvariantCulture)));
                    break;
                case (int)_GeoPointBaseCondition.GeoPB_Greater_Equal:
                    msQuery.Append(" >= ");
                    msQuery.Append(String.Format("{0}", dItem1.ToString(CultureInfo.InvariantCulture)));
                    break;
                case (int)_GeoPointBaseCondition.GeoPB_Less_Equal:
                    msQuery.Append(" <= ");
                    msQuery.Append(String.Format("{0}", dItem1.ToString(CultureInfo.InvariantCulture)));
                    break;
                case (int)_GeoPointBaseCondition.GeoPB_Between:
                    msQuery.Append(" >= ");
                    msQuery.Append(String.Format("{0} ", dItem1.ToString(CultureInfo.InvariantCulture)));
                    msQuery.Append("AND ");
                    msQuery.Append(pbcol.Name);
                    msQuery.Append(" <= ");
                    msQuery.Append(String.Format("{0} ", dItem2.ToString(CultureInfo.InvariantCulture)));
                    break;
                case (int)_GeoPointBaseCondition.GeoPB_Not_Between:
                    // Adds the same opening parenthesis before the column name as the text
                    // version, so the OR is grouped.
                    msQuery.Insert(msQuery.Length - pbcol.Name.Length, "(");
                    msQuery.Append(" < ");
                    msQuery.Append(String.Format("{0} ", dItem1.ToString(CultureInfo.InvariantCulture)));
                    msQuery.Append("OR ");
                    msQuery.Append(pbcol.Name);
                    msQuery.Append(" > ");
                    msQuery.Append(String.Format("{0}) ", dItem2.ToString(CultureInfo.InvariantCulture)));
                    break;
                default:
                    break;
            }

            GC.KeepAlive(this);
            return true;
        }

        public bool DoQuery()
        {
            mpLog.LogMessageLine("DoQuery: " + msQuery.ToString());
            GC.KeepAlive(this);

            // The command is built for mDbType on the shared connection; if the factory returns
            // null, the call below throws inside the try, and the method reports it and returns
            // false.
            DbCommand cmd = GeoPointBaseConnectionFactory.CreateDbCommand(mDbType, msQuery.ToString(), mpDbConnection);

            try
            {
                // The reader holds the connection until FinishQuery closes it.
                mpDbReader = cmd.ExecuteReader();
                return true;
            }
            catch (MpmException omex)
            {
                // Provider exceptions go to ReportOdbcException and all others to ReportException;
                // either way the query counts as failed.
                ReportOdbcException(omex);
                GC.KeepAlive(this);
                return false;
            }
            catch (Exception ex)
            {
                ReportException(ex);
                GC.KeepAlive(this);
                return false;
            }
        }

        public bool GetQueryData()
        {
            bool bvalue = false;

            try
            {
                // Moves to the next row; false means no more rows or an error, so callers loop
                // while it is true.
                bvalue = mpDbReader.Read();
            }
            catch (MpmException omex)
            {
                ReportOdbcException(omex);
                bvalue = false;
            }
            catch (Exception ex)
            {
                ReportException(ex);
                bvalue = false;
            }

            return bvalue;
        }

        public bool GetTaggedDataAsDouble(int tag, double* dvalue)
        {
            int i;
            i = mDefinition.Table.GetTaggedIndex(tag);
            // An unknown tag returns false and leaves *dvalue untouched.
            if (i == -1)
            {
                GC.KeepAlive(this);
                return false;
            }

            // The type comes from the definition, and i serves both as the definition index and as
            // the reader ordinal, so the SELECT columns must follow the definition order, as the
            // generated SELECT does.
            int iType = GetColumnDataType(i);
            switch (iType)
            {
                case (int)_GeoPointBaseType.GeoPB_Decimal:
                    {
                        // A NullReferenceException, for example with no reader, sets DBL_MIN and
                        // returns false; only this decimal branch catches it.
                        try
                        {
                            // SQL NULL is reported as DBL_MIN and still returns true, so callers
                            // must check for that value themselves.
                            if (!mpDbReader.IsDBNull(i))
                            {
                                *dvalue = Decimal.ToDouble(mpDbReader.GetDecimal(i));
                            }
                            else
                                *dvalue = GeoPointBaseAdapter.DBL_MIN;
                        }
                        catch (NullReferenceException)
                        {
                            *dvalue = GeoPointBaseAdapter.DBL_MIN;
                            GC.KeepAlive(this);
                            return false;
                        }
                        break;
                    }
                case (int)_GeoPointBaseType.GeoPB_Double:
                    {
                        // This branch has no try, so errors from the reader reach the caller.
                        if (!mpDbReader.IsDBNull(i))
                            *dvalue = mpDbReader.GetDouble(i);
                        else
                            *dvalue = GeoPointBaseAdapter.DBL_MIN;
                        break;
                    }
                default:
                    {
                        // Column types other than decimal and double return false and leave
                        // *dvalue unchanged.
                        mpLog.LogMessageLine("Unhandled column type");
                        GC.KeepAlive(this);
                        return false;
                    }
            }
            return true;
        }

        public bool FinishQuery()
        {
            mpLog.LogMessageLine("FinishQuery");
            GC.KeepAlive(this);

            try
            {
                // Errors on closing are only logged; the method returns true either way.
                mpDbReader.Close();
            }
            catch (MpmException odbcex)
            {
                ReportOdbcException(odbcex);
            }
            catch (Exception ex)
            {
                ReportException(ex);
            }
            finally
            {
            }

            return true;
        }

        public bool SetupInsert()
        {
            // Starts "INSERT INTO T"; the value list is cleared as well.
            msInsert = new StringBuilder();
            msInsert.Append("INSERT INTO ");
            msInsert.Append(msTableName);
            miInsertionCount = 0;
            msInsertionValues = new StringBuilder();
            return true;
        }

        public bool AddInsertionString(int tag, sbyte* pszValue)
        {
            int i = mDefinition.Table.GetTaggedIndex(tag);
            GeoPointBaseColumn pbcol = mDefinition.Table.Columns[i] as GeoPointBaseColumn;

            // Adds " ( " or ", " to both builders first, so each column and its value stay at the
            // same position.
            AddInsertion();
            msInsert.Append(pbcol.Name);
            msInsertionValues.Append("'");
            string sValue = Marshal.PtrToStringAnsi((IntPtr)pszValue);
            // A null pointer gives a null string, which appends nothing, so the value becomes ''.
            msInsertionValues.Append(sValue == null ? null : sValue.Replace("'", "''"));
            msInsertionValues.Append("'");

            GC.KeepAlive(this);
            return true;
        }

        public bool AddInsertionDouble(int tag, double dValue)
        {
            int i = mDefinition.Table.GetTaggedIndex(tag);
            GeoPointBaseColumn pbcol = mDefinition.Table.Columns[i] as GeoPointBaseColumn;

            AddInsertion();
            msInsert.Append(pbcol.Name);
            // A new NumberFormatInfo is culture-independent, so 3.25 is written as "3.25 " with a
            // point.
            System.Globalization.NumberFormatInfo provider = new System.Globalization.NumberFormatInfo();
            msInsertionValues.Append(String.Format("{0} ", dValue.ToString(provider)));
            GC.KeepAlive(this);
            return true;
        }

        public bool DoInsert()
        {
            // With columns A and B this gives "INSERT INTO T ( A, B) VALUES  ( 'x', 1.5 ) "; it
            // changes msInsert, so call it once per SetupInsert.
            msInsert.Append(") VALUES ");
            msInsert.Append(msInsertionValues.ToString());
            msInsert.Append(") ");

            mpLog.LogMessageLine("DoInsert: " + msInsert.ToString());
            GC.KeepAlive(this);

            DbCommand cmd = GeoPointBaseConnectionFactory.CreateDbCommand(mDbType, msInsert.ToString(), mpDbConnection);
            
            try
            {

                int nRows = cmd.ExecuteNonQuery();
                // Zero affected rows counts as failure.
                if (nRows == 0)
                {
                    mpLog.LogMessageLine("No rows were inserted.");
                    GC.KeepAlive(this);
                    return false;
                }
            }
            catch (MpmException odbcex)
            {
                ReportOdbcException(odbcex);
                GC.KeepAlive(this);
                return false;
            }
            catch (System.InvalidOperationException e)
            {
                using EventLog evtLog = new EventLog();
                // This exception type is written to the Windows event log under source "Geo", and
                // the console log gets only a generic line.
                evtLog.Source = "Geo";
                evtLog.WriteEntry(e.Message);
                mpLog.LogMessageLine("An exception occurred. Please contact your system administrator.");
                GC.KeepAlive(this);
                return false;
            }
            catch (Exception ex)
            {
                ReportException(ex);
                GC.KeepAlive(this);
                return false;
            }

            return true;
        }

        public int OpenDataSource()
        {
            // The count goes up first, so the first call returns 0 and the second returns 1; from
            // the second source on, the array is replaced with one sized to the count.
            int nSources = ++miDataSourceCount;
            if (nSources > 1)
            {
                mpAdapters = (GeoPointBaseAdapter[])Module1.gr(mpAdapters, nSources);
            }
            mpAdapters[miDataSourceCount - 1] = new GeoPointBaseAdapter(mDbType);

            // Each adapter is handed this instance after it is created with the same provider
            // type.
            mpAdapters[miDataSourceCount - 1].SetDatabase(this);

            return miDataSourceCount - 1;
        }

        public bool CloseDataSource(int iDataSource)
        {
            // Only the slot is cleared; the counter stays, so indices are not reused, and later
            // calls with this index find null.
            mpAdapters[iDataSource] = null;
            return true;
        }

        public GeoPointBaseAdapter GetDataSource(int iDataSource)
        {
            return mpAdapters[iDataSource];
        }

        public bool AddDataSourceCondition(int iDataSource, int iColumn, int iCondition, sbyte* pszItem1, sbyte* pszItem2, bool fnumeric)
        {

            // iColumn is a column position, not a tag as in the AddCondition methods.
            GeoPointBaseColumn pbcol = mDefinition.Table.Columns[iColumn] as GeoPointBaseColumn;
            bool bvalue = mpAdapters[iDataSource].AddCondition(pbcol.Name, (_GeoPointBaseCondition)iCondition, pbcol.DataType, pszItem1, pszItem2, fnumeric);

            GC.KeepAlive(this);
            return bvalue;
        }
        public bool AddDataSourcePolygon(int iDataSource, sbyte* pszpolygon, double dMinNorth, double dMaxNorth, double dMinEast, double dMaxEast, int fInvert)
        {

            // The north and east BETWEEN bounds are added only when fInvert is 0.
            if (fInvert == 0)
            {

                int id = mDefinition.Table.GetTaggedIndex((int)_GeoPointBaseTag.GeoPB_North);
                GeoPointBaseColumn pbNorthCol = mDefinition.Table.Columns[id] as GeoPointBaseColumn;
                id = mDefinition.Table.GetTaggedIndex((int)_GeoPointBaseTag.GeoPB_East);
                GeoPointBaseColumn pbEastCol = mDefinition.Table.Columns[id] as GeoPointBaseColumn;

                // MinNorth
                String sMin = dMinNorth.ToString(CultureInfo.InvariantCulture);
                String sMax = dMaxNorth.ToString(CultureInfo.InvariantCulture);
                mpAdapters[iDataSource].AddPolygonCondition(pbNorthCol.Name, _GeoPointBaseCondition.GeoPB_Between, pbNorthCol.DataType, sMin, sMax, true);

                // MinEast
                sMin = dMinEast.ToString(CultureInfo.InvariantCulture);
                sMax = dMaxEast.ToString(CultureInfo.InvariantCulture);
                mpAdapters[iDataSource].AddPolygonCondition(pbEastCol.Name, _GeoPointBaseCondition.GeoPB_Between, pbEastCol.DataType, sMin, sMax, true);
            }
            String s = new System.String(pszpolygon);
            byte invert;

            // Any nonzero fInvert counts as inverted.
            if (fInvert == 0)
                invert = 0;
            else
                invert = 1;


            mpAdapters[iDataSource].SetPolygonName(s, invert != 0);
            GC.KeepAlive(this);
            return true;
        }

        public int DoSelectRows(int iDataSource)
        {
            GeoPointBaseAdapter pAdapter = mpAdapters[iDataSource];
            // The column list comes from the definition; the adapter runs the selection on
            // msTableName and returns its row count.
            string sSELECT = mDefinition.GetSelectColumns().ToString();

            int nRows = pAdapter.Select(sSELECT, msTableName);
            GC.KeepAlive(this);
            return nRows;
        }

        public bool SaveQuery(int iDataSource, sbyte* pszfilename)
        {
            bool bvalue;
            // Passes the name stored by SetDatabaseName, which may still be null if it was never
            // set.
            bvalue = mpAdapters[iDataSource].SaveQuery(new System.String(pszfilename), msDatabaseName);
            GC.KeepAlive(this);
            return bvalue;
        }

        public bool ReadQuery(int iDataSource, sbyte* pszfilename)
        {
            // The raw pointer is passed through unconverted.
            bool bvalue = mpAdapters[iDataSource].ReadQuery(pszfilename);
            GC.KeepAlive(this);
            return bvalue;
        }

        /// <summary>
        /// This and the GetColumn accessors below take a column position; GetTagIndex turns a tag
        /// into that position.
        /// </summary>
        public int GetColumnCount()
        {
            int iCount = mDefinition.Table.Columns.Count;
            GC.KeepAlive(this);
            return iCount;
        }

        public int GetColumnTag(int col)
        {
            _GeoPointBaseTag iTag = ((GeoPointBaseColumn)mDefinition.Table.Columns[col]).Tag;
            GC.KeepAlive(this);
            return (int)iTag;
        }

        public int GetColumnDataType(int col)
        {
            _GeoPointBaseType iType = ((GeoPointBaseColumn)mDefinition.Table.Columns[col]).DataType;
            GC.KeepAlive(this);
            return (int)iType;
        }

        public int GetColumnAlignment(int col)
        {
            _GeoPointBaseAlignment iAlign = ((GeoPointBaseColumn)mDefinition.Table.Columns[col]).Alignment;
            GC.KeepAlive(this);
            return (int)iAlign;
        }

        public int GetColumnState(int col)
        {
            _GeoPointBaseState iState = ((GeoPointBaseColumn)mDefinition.Table.Columns[col]).State;
            GC.KeepAlive(this);
            return (int)iState;
        }

        public int GetColumnLength(int col)
        {
            // The short length is widened to int on return.
            short s = ((GeoPointBaseColumn)mDefinition.Table.Columns[col]).Length;
            GC.KeepAlive(this);
            return s;
        }

        public int GetColumnPrecision(int col)
        {
            short s = ((GeoPointBaseColumn)mDefinition.Table.Columns[col]).Precision;
            GC.KeepAlive(this);
            return s;
        }

        public int GetTagIndex(int tag)
        {
            int iTaggedIndex = mDefinition.Table.GetTaggedIndex(tag);
            GC.KeepAlive(this);
            return iTaggedIndex;
        }

        public bool SetLogging(bool fuse, bool fdumptofile)
        {
            mpLog.SetFlags(fuse, fdumptofile);
            GC.KeepAlive(this);
            return true;
        }

        public void LogMessage(String sMessage)
        {
            mpLog.LogMessage(sMessage);
            GC.KeepAlive(this);
        }

        public void LogMessageLine(String sMessage)
        {
            mpLog.LogMessageLine(sMessage);
            GC.KeepAlive(this);
        }

        protected bool SetDefinition(sbyte* pszdef_file)
        {
            msDefinitionFile = new String(pszdef_file);
            // If the definition cannot be read, one is written out; the method returns true either
            // way.
            if (!ReadDatabaseDefinition())
                WriteDatabaseDefinition();
            return true;
        }

        private static bool IsNumericLiteral(string sValue)
        {
            decimal dParsed;
            // Float style accepts a sign, a decimal point, an exponent and surrounding spaces, but
            // no thousands separators.
            return Decimal.TryParse(sValue, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out dParsed);
        }

        protected bool AddInsertion()
        {
            // The post-increment means only the first column opens the parentheses.
            if (miInsertionCount++ == 0)
            {
                msInsert.Append(" ( ");
                msInsertionValues.Append(" ( ");
            }
            else
            {
                msInsert.Append(", ");
                msInsertionValues.Append(", ");
            }
            GC.KeepAlive(this);
            return true;
        }

        protected void HandleConnectionInfoEvent(object sender, MpmInfoMessageEventArgs e)
        {
            string sMsg = "";
            for (int idx = 0; idx < e.Errors.Count; idx++)
            {
                MpmError error = e.Errors[idx];

                // Writes one block per provider error, with its index, message, native code,
                // source and SQLSTATE.
                sMsg += "Index #: " + idx + "\n" +
                    "Message: " + error.Message + "\n" +
                    "NativeError: " + error.NativeError + "\n" +
                    "Source: " + error.Source + "\n" +
                    "SQL: " + error.SQLState + "\n";
            }

            using EventLog evtLog = new EventLog();
            // The same text goes to the event log under "Geo" and to the console log.
            evtLog.Source = "Geo";
            evtLog.WriteEntry(sMsg);
            mpLog.LogMessageLine(sMsg);
            GC.KeepAlive(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only when disposing: the reader is closed first, then the connection is disposed;
            // either may be null.
            if (disposing && mpDbReader != null)
                mpDbReader.Close();
            if (disposing && mpDbConnection != null)
                mpDbConnection.Dispose();
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
