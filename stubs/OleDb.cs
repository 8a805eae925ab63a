// Stand-in for the Jet OLE DB provider (System.Data.OleDb), used off Windows only, where Mono does
// not implement OleDb. It hands DBlink's SQL on to SQLite through Mono.Data.Sqlite, opening the
// file that Data Source names, and does for that SQL what Jet does: ? binds by position, and #date#
// literals and quoted dates become the same sortable text, 'yyyy-MM-dd HH:mm:ss'.
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    class OleDbConnection : IDisposable
    {
        private readonly string file;
        internal SqliteConnection Sqlite;

        public OleDbConnection(string connectionString)
        {
            file = (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"];
        }

        public ConnectionState State
        {
            get { return Sqlite == null ? ConnectionState.Closed : Sqlite.State; }
        }

        /// <summary>Fails when the file does not exist, as Jet's Open does.</summary>
        public void Open()
        {
            SqliteConnection connection = new SqliteConnection("Data Source=" + file + ";FailIfMissing=True");
            connection.Open();
            Sqlite = connection;
        }

        /// <summary>Closes the file.</summary>
        public void Dispose()
        {
            if (Sqlite != null)
            {
                Sqlite.Dispose();
            }
        }
    }

    class OleDbParameter
    {
        internal readonly object Value;

        public OleDbParameter(string name, object value)
        {
            Value = value;
        }
    }

    class OleDbCommand : IDisposable
    {
        private readonly string sql;
        private readonly OleDbConnection connection;
        public readonly List<OleDbParameter> Parameters = new List<OleDbParameter>();

        public OleDbCommand(string sql, OleDbConnection connection)
        {
            this.sql = sql;
            this.connection = connection;
        }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand command = ToSqlite())
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>Nothing to release: each run's SQLite command is disposed when it ends.</summary>
        public void Dispose()
        {
        }

        internal SqliteCommand ToSqlite()
        {
            SqliteCommand command = new SqliteCommand(Regex.Replace(sql, "#([^#]*)#|'([^']*)'", DateLiteral), connection.Sqlite);
            foreach (OleDbParameter parameter in Parameters)
            {
                // Unnamed, so they bind to the ? placeholders in order.
                command.Parameters.Add(new SqliteParameter { Value = parameter.Value });
            }
            return command;
        }

        private static string DateLiteral(Match literal)
        {
            DateTime date;
            bool isDate = literal.Groups[1].Success
                ? DateTime.TryParse(literal.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                : DateTime.TryParse(literal.Groups[2].Value, CultureInfo.CurrentCulture, DateTimeStyles.None, out date);
            return isDate ? "'" + date.ToString("yyyy-MM-dd HH:mm:ss") + "'" : literal.Value;
        }
    }

    class OleDbDataAdapter : IDisposable
    {
        public readonly OleDbCommand SelectCommand;

        public OleDbDataAdapter(string sql, OleDbConnection connection)
        {
            SelectCommand = new OleDbCommand(sql, connection);
        }

        public int Fill(DataTable dataTable)
        {
            using (SqliteCommand command = SelectCommand.ToSqlite())
            {
                return new SqliteDataAdapter(command).Fill(dataTable);
            }
        }

        public void Dispose()
        {
            SelectCommand.Dispose();
        }
    }
}
