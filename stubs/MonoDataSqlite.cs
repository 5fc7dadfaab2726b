// Replacement for the Mono.Data.Sqlite plug-in: its classes hand on to Microsoft.Data.Sqlite, mapping "URI=file:PATH", "Timeout=N", Add(name, DbType) and null values; a disposed connection is closed, as Mono's is (no pooling).
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Ms = Microsoft.Data.Sqlite;

namespace Mono.Data.Sqlite
{
    /// <summary>
    /// Only IDisposable here, unlike Mono's SqliteConnection, which derives from DbConnection and
    /// so also has Close, State and ConnectionString.
    /// </summary>
    public class SqliteConnection : IDisposable
    {
        internal readonly Ms.SqliteConnection inner;

        public SqliteConnection(string connectionString)
        {
            // Mono.Data.Sqlite closes the connection on Dispose, so temporary tables end with it
            inner = new Ms.SqliteConnection(MapConnectionString(connectionString) + ";Pooling=False");
        }

        /// <summary>"URI=file:/a/b.db;Timeout=300" becomes "Data Source=/a/b.db;Default Timeout=300".</summary>
        private static string MapConnectionString(string connectionString) => string.Join(";", connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(raw =>
        {
            int eq = raw.IndexOf('=');
            string key = eq < 0 ? raw.Trim() : raw[..eq].Trim(), value = eq < 0 ? "" : raw[(eq + 1)..].Trim();
            return key.ToLowerInvariant() switch
            {
                "uri" => "Data Source=" + (value.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? value[5..] : value),
                "timeout" => "Default Timeout=" + value,
                _ => raw,
            };
        }));

        public void Open() => inner.Open();
        public Task OpenAsync() => inner.OpenAsync();
        public SqliteCommand CreateCommand() => new SqliteCommand(inner.CreateCommand());
        public SqliteTransaction BeginTransaction() => new SqliteTransaction(inner.BeginTransaction());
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

        internal SqliteCommand(Ms.SqliteCommand inner)
        {
            this.inner = inner;
            Parameters = new SqliteParameterCollection(inner.Parameters);
        }

        public string CommandText { get => inner.CommandText; set => inner.CommandText = value; }
        public SqliteParameterCollection Parameters { get; }

        /// <summary>
        /// This stub has only a setter, unlike Mono's SqliteCommand, whose Transaction can also be
        /// read; a null transaction clears the inner command's transaction.
        /// </summary>
        public SqliteTransaction Transaction { set => inner.Transaction = value?.inner; }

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
        public void Dispose() => inner.Dispose();
    }

    public class SqliteParameterCollection
    {
        private readonly Ms.SqliteParameterCollection inner;
        internal SqliteParameterCollection(Ms.SqliteParameterCollection inner) { this.inner = inner; }

        public Ms.SqliteParameter AddWithValue(string parameterName, object value) => inner.AddWithValue(parameterName, value ?? DBNull.Value);

        public Ms.SqliteParameter Add(string parameterName, DbType type) => inner.Add(parameterName, ToSqliteType(type));

        public void Clear() => inner.Clear();

        private static Ms.SqliteType ToSqliteType(DbType type) => type switch
        {
            DbType.Boolean or DbType.Byte or DbType.SByte or DbType.Int16 or DbType.Int32 or DbType.Int64 or DbType.UInt16 or DbType.UInt32 or DbType.UInt64 => Ms.SqliteType.Integer,
            DbType.Single or DbType.Double or DbType.Decimal or DbType.Currency => Ms.SqliteType.Real,
            DbType.Binary => Ms.SqliteType.Blob,
            _ => Ms.SqliteType.Text,
        };
    }
}
