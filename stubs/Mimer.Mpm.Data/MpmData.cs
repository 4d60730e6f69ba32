// Stand-in for the Mimer SQL client (Mimer.Mpm.Data, not available here): the members the project calls,
// handing the SQL on to an in-process SQLite database (the file named in the connection string, e.g. "Data Source=points.db").
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Mimer.Mpm.Data
{
    public delegate void MpmInfoMessageEventHandler(object sender, MpmInfoMessageEventArgs e);
    public delegate void MpmRowUpdatedEventHandler(object sender, MpmRowUpdatedEventArgs e);
    public delegate void MpmRowUpdatingEventHandler(object sender, MpmRowUpdatingEventArgs e);

    public class MpmConnection : SqliteConnection
    {
        public MpmConnection(string connectionString) : base(connectionString) { }
        // SQLite sends no informational messages; the event is there for the callers that listen to it.
#pragma warning disable CS0067
        public event MpmInfoMessageEventHandler InfoMessage;
#pragma warning restore CS0067
        public override SqliteCommand CreateCommand() => new MpmCommand(null, this);
    }

    public class MpmConnectionStringBuilder : SqliteConnectionStringBuilder { }

    public class MpmCommand : SqliteCommand
    {
        public MpmCommand(string cmdText, MpmConnection connection) : base(cmdText, connection) { }
        // The Mimer dialect's "SELECT TOP n ..." is run as SQLite's "SELECT ... LIMIT n".
        public override string CommandText
        {
            get => base.CommandText;
            set => base.CommandText = Regex.Replace(value ?? "", @"^\s*SELECT\s+TOP\s+(\d+)\s+(.*)$", "SELECT $2 LIMIT $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
        public override SqliteParameter CreateParameter() => new MpmParameter();
        public override SqliteDataReader ExecuteReader(CommandBehavior behavior)
        {
            try { return base.ExecuteReader(behavior); }
            catch (SqliteException e) { throw new MpmException(e); }
        }
    }

    // Keeps the row version the data adapter asks for (SQLite's parameter drops it) and leaves text untruncated.
    public class MpmParameter : SqliteParameter
    {
        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
        public override int Size { get => 0; set { } }
    }

    public class MpmCommandBuilder : DbCommandBuilder
    {
        public MpmCommandBuilder(MpmDataAdapter adapter) { DataAdapter = adapter; }
        protected override void ApplyParameterInfo(DbParameter parameter, DataRow row, StatementType statementType, bool whereClause) { }
        protected override string GetParameterName(int parameterOrdinal) => "@p" + parameterOrdinal;
        protected override string GetParameterName(string parameterName) => "@" + parameterName;
        protected override string GetParameterPlaceholder(int parameterOrdinal) => "@p" + parameterOrdinal;
        protected override void SetRowUpdatingHandler(DbDataAdapter adapter)
        {
            if (adapter == DataAdapter) ((MpmDataAdapter)adapter).RowUpdating -= OnRowUpdating;
            else ((MpmDataAdapter)adapter).RowUpdating += OnRowUpdating;
        }
        private void OnRowUpdating(object sender, MpmRowUpdatingEventArgs e) => RowUpdatingHandler(e);
    }

    public class MpmDataAdapter : DbDataAdapter
    {
        public event MpmRowUpdatedEventHandler RowUpdated;
        public event MpmRowUpdatingEventHandler RowUpdating;
        protected override RowUpdatedEventArgs CreateRowUpdatedEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
            => new MpmRowUpdatedEventArgs(dataRow, command, statementType, tableMapping);
        protected override RowUpdatingEventArgs CreateRowUpdatingEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
            => new MpmRowUpdatingEventArgs(dataRow, command, statementType, tableMapping);
        protected override void OnRowUpdated(RowUpdatedEventArgs value) => RowUpdated?.Invoke(this, (MpmRowUpdatedEventArgs)value);
        protected override void OnRowUpdating(RowUpdatingEventArgs value) => RowUpdating?.Invoke(this, (MpmRowUpdatingEventArgs)value);

        // Lays the table's columns out from the declared column types, as the Mimer client does
        // (SQLite would type a column by its first row's value: a whole DECIMAL would become Int64).
        protected override int Fill(DataSet dataSet, string srcTable, IDataReader dataReader, int startRecord, int maxRecords)
        {
            if (!dataSet.Tables.Contains(srcTable))
            {
                DataTable table = dataSet.Tables.Add(srcTable);
                for (int i = 0; i < dataReader.FieldCount; i++)
                    table.Columns.Add(dataReader.GetName(i), DeclaredType(dataReader.GetDataTypeName(i)) ?? dataReader.GetFieldType(i));
            }
            return base.Fill(dataSet, srcTable, dataReader, startRecord, maxRecords);
        }

        private static Type DeclaredType(string declared)
        {
            string type = (declared ?? "").ToUpperInvariant();
            if (type.Contains("DEC") || type.Contains("NUMERIC")) return typeof(decimal);
            if (type.Contains("REAL") || type.Contains("DOUBLE") || type.Contains("FLOAT")) return typeof(double);
            if (type.Contains("INT")) return typeof(long);
            if (type.Contains("CHAR") || type.Contains("CLOB") || type.Contains("TEXT")) return typeof(string);
            return null;
        }
    }

    public class MpmRowUpdatedEventArgs : RowUpdatedEventArgs
    {
        public MpmRowUpdatedEventArgs(DataRow row, IDbCommand command, StatementType statementType, DataTableMapping tableMapping) : base(row, command, statementType, tableMapping) { }
    }

    public class MpmRowUpdatingEventArgs : RowUpdatingEventArgs
    {
        public MpmRowUpdatingEventArgs(DataRow row, IDbCommand command, StatementType statementType, DataTableMapping tableMapping) : base(row, command, statementType, tableMapping) { }
    }

    public class MpmError
    {
        public string Message { get; set; }
        public int NativeError { get; set; }
        public string Source { get; set; }
        public string SQLState { get; set; }
    }

    public class MpmException : DbException
    {
        public MpmException(SqliteException e) : base(e.Message, e)
        {
            // NativeError carries the SQLite error code in this stub, not a Mimer SQL error
            // number, so code that checks for particular Mimer error numbers will not match it.
            Errors.Add(new MpmError { Message = e.Message, NativeError = e.SqliteErrorCode, Source = e.Source, SQLState = e.SqlState });
        }
        public List<MpmError> Errors { get; } = new List<MpmError>();
    }

    public class MpmInfoMessageEventArgs : EventArgs
    {
        public List<MpmError> Errors { get; } = new List<MpmError>();
    }
}
