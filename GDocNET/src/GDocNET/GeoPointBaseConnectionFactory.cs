/*
 * Creates provider objects for either the Mimer provider or SqlClient, chosen by a
 * Geo_DB_PointType value, and returns them as the common ADO.NET base types. Any other type value
 * returns null. If construction throws, the exception goes to Module1.hr and the method returns
 * null, so callers must check for null. GeoPointBase uses CreateDbCommand for every statement it
 * runs.
 */
using System;
using System.Data;
using Mimer.Mpm.Data;
using GDoc;

namespace GDocNET
{
    public class GeoPointBaseConnectionFactory : IDisposable
    {
       // admissible values for dbType are 0 and 1 
        public static System.Data.Common.DbConnection CreateDbConnection(Geo_DB_PointType dbType, String connectionString)
        {
            // An empty connection string returns null without trying to create a connection.
            if (connectionString.Length != 0)
            {
                try
                {	// Create appropriate type of connection: Mimer or SQL Server
                    switch (dbType)
                    {
                        case Geo_DB_PointType.MIMER_ODBC:
                            return new MpmConnection(connectionString);
                        case Geo_DB_PointType.SQLNCLI:
                            return new System.Data.SqlClient.SqlConnection(connectionString);
                        default:
                            return null;
                    }
                }
                catch (Exception ex)
                {
                    GDocNET.Module1.hr(ex);
                }
            }
            return null;

        }

        public static System.Data.Common.DbCommand CreateDbCommand(Geo_DB_PointType dbType, String cmdTxt, System.Data.Common.DbConnection connection)
        {
            // A null connection returns null, with no command created.
            if (connection != null)
            {
                try
                {	// Create appropriate type of command: Mimer or SQL Server
                    switch (dbType)
                    {
                        case Geo_DB_PointType.MIMER_ODBC:
                            // The as cast gives null if the connection belongs to the other
                            // provider, and the command is then built without a connection.
                            return new MpmCommand(cmdTxt, connection as Mimer.Mpm.Data.MpmConnection);
                        case Geo_DB_PointType.SQLNCLI:
                            return new System.Data.SqlClient.SqlCommand(cmdTxt, connection as System.Data.SqlClient.SqlConnection);
                        default:
                            return null;
                    }
                }
                catch (Exception ex)
                {
                    GDocNET.Module1.hr(ex);
                }
            }
            return null;
        }

        public static System.Data.Common.DbCommandBuilder CreateDbCommandBuilder(Geo_DB_PointType dbType, IDbDataAdapter dbAdapter)
        {
            try
            {
                switch (dbType)
                {
                    case Geo_DB_PointType.MIMER_ODBC:
                        // The adapter is cast the same way, so an adapter from the other provider
                        // becomes null here.
                        return new MpmCommandBuilder(dbAdapter as MpmDataAdapter);
                    case Geo_DB_PointType.SQLNCLI:
                        return new System.Data.SqlClient.SqlCommandBuilder(dbAdapter as System.Data.SqlClient.SqlDataAdapter);
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                GDocNET.Module1.hr(ex);
            }
            return null;
        }

        public static System.Data.Common.DbConnectionStringBuilder CreateDbConnectionStringBuilder(Geo_DB_PointType dbType)
        {
            try
            {
                switch (dbType)
                {
                    case Geo_DB_PointType.MIMER_ODBC:
                        return new MpmConnectionStringBuilder();
                    case Geo_DB_PointType.SQLNCLI:
                        return new System.Data.SqlClient.SqlConnectionStringBuilder();
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                GDocNET.Module1.hr(ex);
            }
            return null;
        }

        public static System.Data.IDbDataAdapter CreateDbDataAdapter(Geo_DB_PointType dbType)
        {
            try
            {
                switch (dbType)
                {
                    case Geo_DB_PointType.MIMER_ODBC:
                        return new MpmDataAdapter();
                    case Geo_DB_PointType.SQLNCLI:
                        return new System.Data.SqlClient.SqlDataAdapter();
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                GDocNET.Module1.hr(ex);
            }
            return null;
        }
        /// <summary>
        /// The class holds no state, so there is nothing to release.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
