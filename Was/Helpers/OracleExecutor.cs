using System;
using System.Data;
using Oracle.ManagedDataAccess.Client;

namespace Selrezo.Was.Helpers
{
    /// <summary>
    /// Statements on the open connection of one OracleDbHelper call; parameters bind by name.
    /// </summary>
    public class OracleExecutor
    {
        public OracleExecutor(OracleConnection connection)
        {
            Connection = connection;
        }

        public OracleConnection Connection { get; }

        public bool TrySql(string sql, out OracleDataReader reader)
        {
            return TrySql(sql, null, out reader);
        }

        /// <summary>
        /// Whether a first row was read; the reader is left on it. An empty sql runs nothing.
        /// </summary>
        public bool TrySql(string sql, Action<OracleParameterCollection> pars, out OracleDataReader reader)
        {
            reader = null;
            if (string.IsNullOrWhiteSpace(sql)) return false;
            reader = Command(sql, CommandType.Text, pars).ExecuteReader();
            return reader.Read();
        }

        public int NonQuery(string sql, Action<OracleParameterCollection> pars)
        {
            return Command(sql, CommandType.Text, pars).ExecuteNonQuery();
        }

        /// <summary>
        /// Runs a stored procedure and hands its parameters, outputs filled, to ret.
        /// </summary>
        public T Procedure<T>(string name, Action<OracleParameterCollection> pars, Func<OracleParameterCollection, T> ret)
        {
            var command = Command(name, CommandType.StoredProcedure, pars);
            command.ExecuteNonQuery();
            return ret(command.Parameters);
        }

        private OracleCommand Command(string sql, CommandType type, Action<OracleParameterCollection> pars)
        {
            var command = new OracleCommand(sql, Connection) { CommandType = type, BindByName = true };
            pars?.Invoke(command.Parameters);
            return command;
        }
    }
}
