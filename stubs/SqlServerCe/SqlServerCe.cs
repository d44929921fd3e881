// Stand-in for Microsoft SQL Server Compact (assembly System.Data.SqlServerCe), which has no
// build for this platform. It offers the members TxnBatch calls and runs TxnBatch's own SQL for
// real on SQLite (Microsoft.Data.Sqlite). SQL CE connection-string keys other than
// "Data Source" (Password, encryption mode, Encrypt) are accepted and not passed on.
using System;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    internal static class SqlCeConnectionString
    {
        // Keeps only the database file of a SQL CE connection string, as a local path.
        public static string ToSqlite(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            string dataSource = (string)builder["Data Source"];
            if (Path.DirectorySeparatorChar != '\\')
                dataSource = dataSource.Replace('\\', Path.DirectorySeparatorChar);
            return new SqliteConnectionStringBuilder { DataSource = dataSource, Pooling = false }.ToString();
        }
    }

    public sealed class SqlCeEngine : IDisposable
    {
        private readonly string _connectionString;

        public SqlCeEngine(string connectionString)
        {
            _connectionString = SqlCeConnectionString.ToSqlite(connectionString);
        }

        public void CreateDatabase()
        {
            using (SqliteConnection connection = new SqliteConnection(_connectionString))
                connection.Open();
        }

        public void Dispose()
        {
        }
    }

    public sealed class SqlCeConnection : IDisposable
    {
        internal readonly SqliteConnection Connection;

        public SqlCeConnection(string connectionString)
        {
            Connection = new SqliteConnection(SqlCeConnectionString.ToSqlite(connectionString));
        }

        public void Open()
        {
            Connection.Open();
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }

    public sealed class SqlCeParameterCollection
    {
        private readonly SqliteCommand _command;

        internal SqlCeParameterCollection(SqliteCommand command)
        {
            _command = command;
        }

        public void AddWithValue(string parameterName, object value)
        {
            // SQL CE stores enums by their integer value
            if (value is Enum)
                value = Convert.ToInt32(value);
            _command.Parameters.AddWithValue(parameterName, value ?? DBNull.Value);
        }
    }

    public sealed class SqlCeCommand : IDisposable
    {
        private readonly SqliteCommand _command;

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            _command = new SqliteCommand(commandText, connection.Connection);
            Parameters = new SqlCeParameterCollection(_command);
        }

        public SqlCeParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery()
        {
            return _command.ExecuteNonQuery();
        }

        public SqlCeDataReader ExecuteReader()
        {
            return new SqlCeDataReader(_command.ExecuteReader());
        }

        public void Dispose()
        {
            _command.Dispose();
        }
    }

    public sealed class SqlCeDataReader : IDisposable
    {
        private readonly SqliteDataReader _reader;

        internal SqlCeDataReader(SqliteDataReader reader)
        {
            _reader = reader;
        }

        public bool Read()
        {
            return _reader.Read();
        }

        // SQLite returns every integer as Int64; SQL CE's int columns and COUNT(*) are Int32
        public object this[string name]
        {
            get
            {
                object value = _reader[name];
                return value is long ? (object)Convert.ToInt32(value) : value;
            }
        }

        public Guid GetGuid(int ordinal)
        {
            return _reader.GetGuid(ordinal);
        }

        public string GetString(int ordinal)
        {
            return _reader.GetString(ordinal);
        }

        public int GetInt32(int ordinal)
        {
            return _reader.GetInt32(ordinal);
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
