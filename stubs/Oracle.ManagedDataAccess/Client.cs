// Stand-in for ODP.NET (Oracle.ManagedDataAccess.Client): no Oracle client or server can be had here,
// so each statement goes to PostgreSQL through Npgsql. Only the members that the project calls exist.
// "User ID=U;Password=P;Data Source=D" opens database lower(D) on 127.0.0.1:5432 as user lower(U),
// whose schema comes first on PostgreSQL's "$user" search path, as an Oracle user is its schema.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;
using Oracle.ManagedDataAccess.Types;

namespace Oracle.ManagedDataAccess.Client
{
    public enum OracleDbType { Varchar2, RefCursor, Int32, NClob }

    public class OracleConnection : IDisposable
    {
        internal readonly NpgsqlConnection Npgsql;
        internal OracleTransaction Transaction;
        private OracleDataReader _openReader;

        public OracleConnection(string connectionString)
        {
            var oracle = new DbConnectionStringBuilder { ConnectionString = connectionString };
            Npgsql = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
            {
                Host = "127.0.0.1",
                Port = 5432,
                Database = ((string)oracle["Data Source"]).ToLowerInvariant(),
                Username = ((string)oracle["User ID"]).ToLowerInvariant(),
                Password = (string)oracle["Password"]
            }.ConnectionString);
        }

        public void Open() => Npgsql.Open();

        public OracleTransaction BeginTransaction()
        {
            CloseReader();
            return Transaction = new OracleTransaction(this, Npgsql.BeginTransaction());
        }

        public void Dispose() => Npgsql.Dispose();

        // Oracle keeps several readers open on one connection, PostgreSQL only one: the open one is
        // closed before the next statement or the end of a transaction.
        internal OracleDataReader OpenReader(NpgsqlCommand command)
        {
            CloseReader();
            return _openReader = new OracleDataReader(command.ExecuteReader());
        }

        internal void CloseReader()
        {
            if (_openReader != null && !_openReader.IsClosed) _openReader.Close();
        }
    }

    public class OracleTransaction : IDisposable
    {
        private readonly OracleConnection _connection;
        internal readonly NpgsqlTransaction Npgsql;

        internal OracleTransaction(OracleConnection connection, NpgsqlTransaction transaction)
        {
            _connection = connection;
            Npgsql = transaction;
        }

        public void Commit()
        {
            _connection.CloseReader();
            Npgsql.Commit();
        }

        public void Rollback()
        {
            _connection.CloseReader();
            Npgsql.Rollback();
        }

        public void Dispose()
        {
            Npgsql.Dispose();
            _connection.Transaction = null;
        }
    }

    public class OracleCommand
    {
        private readonly OracleConnection _connection;

        public OracleCommand(string commandText, OracleConnection connection)
        {
            CommandText = commandText;
            _connection = connection;
        }

        public string CommandText { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        public bool BindByName { get; set; }
        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        public OracleDataReader ExecuteReader() => _connection.OpenReader(Build());

        /// <summary>
        /// A stored procedure runs as the PostgreSQL function of that name with the input
        /// parameters; its result row fills the output parameters, a RefCursor one as a cursor.
        /// </summary>
        public int ExecuteNonQuery()
        {
            if (CommandType != CommandType.StoredProcedure)
            {
                _connection.CloseReader();
                return Build().ExecuteNonQuery();
            }
            using (var reader = ExecuteReader())
            {
                if (reader.Read())
                {
                    foreach (var parameter in Parameters)
                    {
                        if (parameter.Direction == ParameterDirection.Input) continue;
                        var value = reader[parameter.ParameterName];
                        parameter.Value = parameter.OracleDbType == OracleDbType.RefCursor && value is string name
                            ? new OracleRefCursor(_connection, name)
                            : value;
                    }
                }
            }
            return -1;
        }

        private NpgsqlCommand Build()
        {
            var sql = CommandType == CommandType.StoredProcedure ? OracleSql.Call(CommandText, Parameters) : OracleSql.Translate(CommandText);
            var command = new NpgsqlCommand(sql, _connection.Npgsql, _connection.Transaction?.Npgsql);
            foreach (var parameter in Parameters)
            {
                if (parameter.Direction == ParameterDirection.Input || parameter.Direction == ParameterDirection.InputOutput)
                    command.Parameters.Add(parameter.ToNpgsql());
            }
            return command;
        }
    }

    public class OracleParameter
    {
        private string _name;

        public OracleParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        /// <summary>Parameters bind by name; a leading ':' is dropped.</summary>
        public string ParameterName { get => _name; set => _name = value.TrimStart(':'); }
        public object Value { get; set; }
        public OracleDbType OracleDbType { get; set; }
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        /// <summary>
        /// Null and "" go as NULL, as Oracle treats ''; strings go untyped, so that PostgreSQL
        /// converts them to the column's type as Oracle does.
        /// </summary>
        internal NpgsqlParameter ToNpgsql()
        {
            var value = Value as string == "" ? null : Value;
            var parameter = new NpgsqlParameter(ParameterName, value ?? DBNull.Value);
            if (value == null || value is string) parameter.NpgsqlDbType = NpgsqlDbType.Unknown;
            return parameter;
        }
    }

    public class OracleParameterCollection : IEnumerable<OracleParameter>
    {
        private readonly List<OracleParameter> _parameters = new List<OracleParameter>();

        public OracleParameter Add(string name, object value)
        {
            var parameter = new OracleParameter(name, value);
            _parameters.Add(parameter);
            return parameter;
        }

        public OracleParameter Add(string name, OracleDbType type)
        {
            var parameter = Add(name, null);
            parameter.OracleDbType = type;
            return parameter;
        }

        public OracleParameter this[string name] =>
            _parameters.Find(p => string.Equals(p.ParameterName, name.TrimStart(':'), StringComparison.OrdinalIgnoreCase));

        public IEnumerator<OracleParameter> GetEnumerator() => _parameters.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Columns are found by name, case-insensitively.</summary>
    public class OracleDataReader : IDisposable
    {
        private readonly DbDataReader _reader;

        internal OracleDataReader(DbDataReader reader) => _reader = reader;

        public bool HasRows => _reader.HasRows;
        public bool IsClosed => _reader.IsClosed;
        public object this[string name] => _reader[name];
        public bool Read() => _reader.Read();
        public void Close() => _reader.Close();
        public void Dispose() => _reader.Dispose();
    }
}
