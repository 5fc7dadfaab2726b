// Replacement for the Mono.Data.Sqlite plug-in: its classes hand on to Microsoft.Data.Sqlite, mapping "URI=file:PATH", "Timeout=N", Add(name, DbType) and null values.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using Ms = Microsoft.Data.Sqlite;

namespace Mono.Data.Sqlite
{
    public class SqliteConnection : IDisposable
    {
        internal readonly Ms.SqliteConnection inner;

        public SqliteConnection(string connectionString)
        {
            inner = new Ms.SqliteConnection(MapConnectionString(connectionString));
        }

        /// <summary>"URI=file:/a/b.db;Timeout=300" becomes "Data Source=/a/b.db;Default Timeout=300".</summary>
        internal static string MapConnectionString(string connectionString)
        {
            var parts = new List<string>();
            foreach (var raw in connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = raw.IndexOf('=');
                string key = eq < 0 ? raw.Trim() : raw.Substring(0, eq).Trim();
                string value = eq < 0 ? "" : raw.Substring(eq + 1).Trim();
                switch (key.ToLowerInvariant())
                {
                    case "uri":
                        parts.Add("Data Source=" + (value.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? value.Substring(5) : value));
                        break;
                    case "timeout":
                        parts.Add("Default Timeout=" + value);
                        break;
                    default:
                        parts.Add(raw);
                        break;
                }
            }
            return string.Join(";", parts);
        }

        public void Open() => inner.Open();
        public Task OpenAsync() => inner.OpenAsync();
        public SqliteCommand CreateCommand() => new SqliteCommand(inner.CreateCommand());
        public SqliteTransaction BeginTransaction() => new SqliteTransaction(inner.BeginTransaction());
        public void Close() => inner.Close();
        public void Dispose() => inner.Dispose();
    }

    public class SqliteTransaction : IDisposable
    {
        internal readonly Ms.SqliteTransaction inner;
        internal SqliteTransaction(Ms.SqliteTransaction inner) { this.inner = inner; }
        public void Commit() => inner.Commit();
        public void Rollback() => inner.Rollback();
        public void Dispose() => inner.Dispose();
    }

    public class SqliteCommand : IDisposable
    {
        private readonly Ms.SqliteCommand inner;
        private SqliteTransaction transaction;

        internal SqliteCommand(Ms.SqliteCommand inner)
        {
            this.inner = inner;
            Parameters = new SqliteParameterCollection(inner.Parameters);
        }

        public string CommandText { get => inner.CommandText; set => inner.CommandText = value; }
        public SqliteParameterCollection Parameters { get; }

        public SqliteTransaction Transaction
        {
            get => transaction;
            set { transaction = value; inner.Transaction = value?.inner; }
        }

        /// <summary>Mono's provider binds a null value as NULL; Microsoft's needs DBNull.</summary>
        private Ms.SqliteCommand Prepared()
        {
            foreach (Ms.SqliteParameter p in inner.Parameters) p.Value ??= DBNull.Value;
            return inner;
        }

        public int ExecuteNonQuery() => Prepared().ExecuteNonQuery();
        public object ExecuteScalar() => Prepared().ExecuteScalar();
        public Task<int> ExecuteNonQueryAsync() => Prepared().ExecuteNonQueryAsync();
        public Task<object> ExecuteScalarAsync() => Prepared().ExecuteScalarAsync();
        public async Task<DbDataReader> ExecuteReaderAsync() => await Prepared().ExecuteReaderAsync();
        public DbDataReader ExecuteReader() => Prepared().ExecuteReader();
        public void Dispose() => inner.Dispose();
    }

    public class SqliteParameterCollection
    {
        private readonly Ms.SqliteParameterCollection inner;
        internal SqliteParameterCollection(Ms.SqliteParameterCollection inner) { this.inner = inner; }

        public Ms.SqliteParameter AddWithValue(string parameterName, object value) => inner.AddWithValue(parameterName, value ?? DBNull.Value);

        public Ms.SqliteParameter Add(string parameterName, DbType type) => inner.Add(parameterName, ToSqliteType(type));

        public void Clear() => inner.Clear();
        public int Count => inner.Count;

        private static Ms.SqliteType ToSqliteType(DbType type)
        {
            switch (type)
            {
                case DbType.Boolean: case DbType.Byte: case DbType.SByte: case DbType.Int16: case DbType.Int32:
                case DbType.Int64: case DbType.UInt16: case DbType.UInt32: case DbType.UInt64:
                    return Ms.SqliteType.Integer;
                case DbType.Single: case DbType.Double: case DbType.Decimal: case DbType.Currency:
                    return Ms.SqliteType.Real;
                case DbType.Binary:
                    return Ms.SqliteType.Blob;
                default:
                    return Ms.SqliteType.Text;
            }
        }
    }
}
