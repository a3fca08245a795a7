// Stand-in for SQL Server's dialect: the manager was written against SQL Server, which can't be
// had here. The one T-SQL batch it builds (DeviceManager.GetMovimentsOffLineDevice) is turned
// into MariaDB's before it runs:
//   SET DATEFORMAT <fmt>                          -> dropped
//   IF NOT EXISTS (<query>) INSERT INTO t (c) VALUES (v);
//                                                 -> INSERT INTO t (c) SELECT v FROM DUAL WHERE NOT EXISTS (<query>);
//   [name]                                        -> `name`
//   a backslash inside a string literal           -> doubled (T-SQL keeps it as a plain character)
using System.Text;
using System.Text.RegularExpressions;

namespace AccessLogic
{
    /// <summary>
    /// Turns the T-SQL constructs of the manager's batch into MariaDB's.
    /// </summary>
    public static class SqlServerDialect
    {
        /// <summary>
        /// The batch in MariaDB's dialect.
        /// </summary>
        public static string ToMariaDb(string tsql)
        {
            string sql = Regex.Replace(Literals(tsql ?? ""), @"\bSET\s+DATEFORMAT\s+\w+\s*;?", "", RegexOptions.IgnoreCase);
            StringBuilder sb = new StringBuilder();
            int pos = 0;
            Match m;
            Regex ifNotExists = new Regex(@"\bIF\s+NOT\s+EXISTS\s*\(", RegexOptions.IgnoreCase);
            Regex insert = new Regex(@"\G\s*(INSERT\s+INTO\s+[^(]+\([^)]*\))\s*VALUES\s*\(", RegexOptions.IgnoreCase);
            while ((m = Next(ifNotExists, sql, pos)) != null)
            {
                int condEnd = Close(sql, m.Index + m.Length);
                Match ins = insert.Match(sql, condEnd + 1);
                if (!ins.Success)
                    break;
                int valuesEnd = Close(sql, ins.Index + ins.Length);
                sb.Append(sql, pos, m.Index - pos);
                sb.Append(ins.Groups[1].Value.Trim()).Append(" SELECT ");
                sb.Append(sql, ins.Index + ins.Length, valuesEnd - ins.Index - ins.Length);
                sb.Append(" FROM DUAL WHERE NOT EXISTS ");
                sb.Append(sql, m.Index + m.Length - 1, condEnd - m.Index - m.Length + 2);
                pos = valuesEnd + 1;
            }
            sb.Append(sql, pos, sql.Length - pos);
            return sb.ToString();
        }

        // Brackets to backticks and backslashes doubled, outside and inside string literals respectively.
        private static string Literals(string sql)
        {
            StringBuilder sb = new StringBuilder();
            bool inString = false;
            foreach (char c in sql)
            {
                if (c == '\'') inString = !inString;
                if (inString && c == '\\') sb.Append('\\');
                sb.Append(!inString && c == '[' ? '`' : !inString && c == ']' ? '`' : c);
            }
            return sb.ToString();
        }

        // The next match outside string literals.
        private static Match Next(Regex re, string sql, int pos)
        {
            for (Match m = re.Match(sql, pos); m.Success; m = m.NextMatch())
                if (!InString(sql, m.Index))
                    return m;
            return null;
        }

        private static bool InString(string sql, int index)
        {
            bool inString = false;
            for (int i = 0; i < index; i++)
                if (sql[i] == '\'') inString = !inString;
            return inString;
        }

        // Index of the parenthesis closing the one opened just before start, skipping string literals.
        private static int Close(string sql, int start)
        {
            int depth = 1;
            bool inString = false;
            for (int i = start; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'') inString = !inString;
                else if (!inString && c == '(') depth++;
                else if (!inString && c == ')' && --depth == 0) return i;
            }
            return sql.Length - 1;
        }
    }
}
