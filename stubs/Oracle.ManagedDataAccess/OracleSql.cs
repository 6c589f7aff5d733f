// Part of the ODP.NET stand-in: turns the Oracle forms of the project's SQL into PostgreSQL.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace Oracle.ManagedDataAccess.Client
{
    internal static class OracleSql
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        /// <summary>a.b.NEXTVAL → nextval('a.b'), SYSDATE → LOCALTIMESTAMP, (+) → LEFT JOIN.</summary>
        public static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\b(\w+(?:\.\w+)?)\.NEXTVAL\b", "nextval('$1')", Options);
            sql = Regex.Replace(sql, @"\bSYSDATE\b", "LOCALTIMESTAMP", Options);
            return sql.Contains("(+)") ? OuterJoins(sql) : sql;
        }

        /// <summary>
        /// The FROM list is cross-joined, and each alias marked with (+) is LEFT JOINed on its
        /// marked conditions; the other conditions stay in WHERE.
        /// </summary>
        private static string OuterJoins(string sql)
        {
            var query = Regex.Match(sql, @"\bFROM\b(?<from>.*?)\bWHERE\b(?<where>.*)$", Options);
            var joins = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var where = new List<string>();
            foreach (var condition in Regex.Split(query.Groups["where"].Value, @"\bAND\b", Options))
            {
                var marked = Regex.Match(condition, @"(\w+)\.\w+\s*\(\+\)");
                if (!marked.Success)
                {
                    where.Add(condition.Trim());
                    continue;
                }
                var alias = marked.Groups[1].Value;
                if (!joins.ContainsKey(alias)) joins[alias] = new List<string>();
                joins[alias].Add(condition.Replace("(+)", "").Trim());
            }

            var tables = new List<string>();
            var leftJoins = new List<string>();
            foreach (var table in query.Groups["from"].Value.Split(',').Select(t => t.Trim()))
            {
                var alias = table.Split(' ').Last();
                if (joins.TryGetValue(alias, out var on)) leftJoins.Add($" LEFT JOIN {table} ON {string.Join(" AND ", on)}");
                else tables.Add(table);
            }
            return sql.Substring(0, query.Index) + "FROM " + string.Join(" CROSS JOIN ", tables) + string.Concat(leftJoins)
                + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "");
        }

        /// <summary>SELECT * FROM name(in_a => :in_a, …) over the input parameters.</summary>
        public static string Call(string name, OracleParameterCollection parameters) =>
            $"SELECT * FROM {name}({string.Join(", ", parameters.Where(p => p.Direction != ParameterDirection.Output).Select(p => $"{p.ParameterName} => :{p.ParameterName}"))})";
    }
}
