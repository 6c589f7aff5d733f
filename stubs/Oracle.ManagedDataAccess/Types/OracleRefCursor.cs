// Part of the ODP.NET stand-in: a RefCursor output is a PostgreSQL cursor, fetched in the same transaction.
using Oracle.ManagedDataAccess.Client;
using Npgsql;

namespace Oracle.ManagedDataAccess.Types
{
    public class OracleRefCursor
    {
        private readonly OracleConnection _connection;
        private readonly string _name;

        internal OracleRefCursor(OracleConnection connection, string name)
        {
            _connection = connection;
            _name = name;
        }

        public OracleDataReader GetDataReader() =>
            _connection.OpenReader(new NpgsqlCommand($"FETCH ALL IN \"{_name.Replace("\"", "\"\"")}\"", _connection.Npgsql, _connection.Transaction?.Npgsql));
    }
}
