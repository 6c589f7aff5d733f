using System;
using Oracle.ManagedDataAccess.Client;
using Selrezo.Was.Helpers;

namespace Selrezo.Was.Database
{
    /// <summary>
    /// Runs work on one open connection per call.
    /// </summary>
    public class OracleDbHelper
    {
        public string Connection { get; set; }

        /// <summary>
        /// required: without a connection string, true throws and false does nothing.
        /// </summary>
        public void Execute(Action<OracleExecutor> work, bool required = true)
        {
            Execute<object>(exec =>
            {
                work(exec);
                return null;
            }, required);
        }

        /// <summary>
        /// required: without a connection string, true throws and false returns default.
        /// </summary>
        public T Execute<T>(Func<OracleExecutor, T> work, bool required = true)
        {
            if (string.IsNullOrEmpty(Connection))
            {
                if (required) throw new InvalidOperationException("No connection string is set for this database helper.");
                return default(T);
            }
            using (var connection = new OracleConnection(Connection))
            {
                connection.Open();
                return work(new OracleExecutor(connection));
            }
        }

        /// <summary>
        /// Commits when the work ends, or rolls back and rethrows.
        /// </summary>
        public void ExecuteWithTransaction(Action<OracleExecutor> work)
        {
            Execute(exec =>
            {
                using (var transaction = exec.Connection.BeginTransaction())
                {
                    try
                    {
                        work(exec);
                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            });
        }
    }
}
