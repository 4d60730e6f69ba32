/*
 * Opens the point database and keeps its table definition in step with an XML file. Connect stores
 * the database type, passes the definition file to SetDefinition, sets the connection string on
 * mDefinition, creates the connection through GeoPointBaseConnectionFactory and opens it.
 * ReadDatabaseDefinition and WriteDatabaseDefinition move mDefinition to and from msDefinitionFile
 * with XmlSerializer. Failures are logged to mpLog, through ReportOdbcException for the Mimer
 * provider's exceptions and ReportException for all others, and each ends in a false result.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
namespace GDocNET
{
    using GDoc;
    using Mimer.Mpm.Data;

    public unsafe partial class GeoPointBase
    {
        public bool Connect(Geo_DB_PointType dbType, sbyte* pszconnstring, sbyte* pszdef_file)
        {
            mDbType = dbType;
            SetDefinition(pszdef_file);
            mDefinition.SetConnectionString(pszconnstring);
            mpLog.LogMessageLine("Connect");
            mpDbConnection = GeoPointBaseConnectionFactory.CreateDbConnection(mDbType, mDefinition.ConnectionString);
            if (mpDbConnection == null)
                return false;
            // The cast holds only for the Mimer type, and subscribing before Open lets info
            // messages raised while opening reach HandleConnectionInfoEvent.
            if (mDbType == Geo_DB_PointType.MIMER_ODBC)
                ((MpmConnection)mpDbConnection).InfoMessage += new MpmInfoMessageEventHandler(HandleConnectionInfoEvent);
            try
            {
                mpDbConnection.Open();
                return true;
            }
            catch (MpmException omex)
            {
                // This handler comes before the general one, so every entry of the exception's
                // Errors collection is logged rather than just its type and message.
                ReportOdbcException(omex);
                return false;
            }
            catch (Exception ex)
            {
                ReportException(ex);
                return false;
            }
        }

        public void ReportException(Exception ex)
        {
            mpLog.LogMessageLine(String.Format("Exception of type {0} occurred: {1}", ex.GetType(), ex.Message));
            // Keeps this object reachable until here, so it is not collected while a native caller
            // is still inside the call.
            GC.KeepAlive(this);
        }

        public void ReportOdbcException(MpmException ex)
        {
            string sMsg = "";
            // Each error adds one block, so two errors log an Index #: 0 block and an Index #: 1
            // block; an empty collection logs an empty line.
            for (int idx = 0; idx < ex.Errors.Count; idx++)
            {
                MpmError error = ex.Errors[idx];

                sMsg += "Index #: " + idx + "\n" +
                    "Message: " + error.Message + "\n" +
                    "NativeError: " + error.NativeError + "\n" +
                    "Source: " + error.Source + "\n" +
                    "SQL: " + error.SQLState + "\n";
            }
            mpLog.LogMessageLine(sMsg);
            GC.KeepAlive(this);
        }

        protected bool ReadDatabaseDefinition()
        {
            bool read = true;
            try
            {
                using (FileStream file = new FileStream(msDefinitionFile, FileMode.Open))
                    mDefinition = (GeoPointBaseDefinition)new XmlSerializer(typeof(GeoPointBaseDefinition)).Deserialize(file);
            }
            catch (Exception ex)
            {
                ReportException(ex);
                read = false;
            }
            // Index the columns of the definition in use by tag (-1: no column has the tag) and build the select list.
            mDefinition.Table.TaggedColumnIndex.Clear();
            foreach (_GeoPointBaseTag tag in Enum.GetValues(typeof(_GeoPointBaseTag)))
                mDefinition.Table.AddTaggedIndex(-1);
            // Walking from the last column back leaves the lowest index in a slot when several
            // columns share a tag: columns 2 and 4 both tagged North leave 2 in slot 1.
            for (int i = mDefinition.Table.Columns.Count - 1; i >= 0; i--)
                ((TaggedIndex)mDefinition.Table.TaggedColumnIndex[(int)((GeoPointBaseColumn)mDefinition.Table.Columns[i]).Tag]).ColumnIndex = i;
            mDefinition.SetSelectColumns();
            return read;
        }

        // Writes the definition in use as the template for a missing file; an existing file is never overwritten.
        protected bool WriteDatabaseDefinition()
        {
            if (File.Exists(msDefinitionFile))
                return false;
            try
            {
                using (FileStream file = new FileStream(msDefinitionFile, FileMode.Create))
                    new XmlSerializer(typeof(GeoPointBaseDefinition)).Serialize(file, mDefinition);
                return true;
            }
            catch (Exception ex)
            {
                ReportException(ex);
                return false;
            }
        }
    }
}
