using System;
using System.Linq;
using System.Net.Http.Headers;
using Oracle.ManagedDataAccess.Client;

namespace Selrezo.Was.Extension
{
    public static class Extensions
    {
        /// <summary>
        /// The column's value as T; DBNull gives default.
        /// </summary>
        public static T Get<T>(this OracleDataReader reader, string name)
        {
            return ConvertTo<T>(reader[name]);
        }

        /// <summary>
        /// The parameter's value as T; DBNull gives default.
        /// </summary>
        public static T GetValue<T>(this OracleParameterCollection parameters, string name)
        {
            return ConvertTo<T>(parameters[name].Value);
        }

        /// <summary>
        /// The header's first value, or null.
        /// </summary>
        public static string Get(this HttpRequestHeaders headers, string name)
        {
            return headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;
        }

        private static T ConvertTo<T>(object value)
        {
            if (value == null || value is DBNull) return default(T);
            return (T)Convert.ChangeType(value, typeof(T));
        }
    }
}
