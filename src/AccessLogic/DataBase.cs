using System;
using System.Configuration;
using System.Data;
using MySqlConnector;

namespace AccessLogic
{
    /// <summary>
    /// Runs parameterised SQL on the database named by the "AccessTrack" connection string.
    /// Parameters are given as name/value pairs: "@id", id, "@name", name ...
    /// </summary>
    public static class DataBase
    {
        public static string ConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings["AccessTrack"].ConnectionString; }
        }

        private static MySqlCommand BuildCommand(MySqlConnection conn, string sql, object[] parameters)
        {
            MySqlCommand cmd = new MySqlCommand(sql, conn);
            for (int i = 0; i + 1 < parameters.Length; i += 2)
                cmd.Parameters.AddWithValue(parameters[i].ToString(), parameters[i + 1] ?? DBNull.Value);
            return cmd;
        }

        /// <summary>
        /// Returns the rows of a query as a DataTable (column names as the query names them).
        /// </summary>
        public static DataTable GetTable(string sql, params object[] parameters)
        {
            using (MySqlConnection conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                using (MySqlCommand cmd = BuildCommand(conn, sql, parameters))
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    DataTable dt = new DataTable();
                    dt.Load(reader);
                    return dt;
                }
            }
        }

        /// <summary>
        /// Runs a statement and returns the number of rows it changed.
        /// </summary>
        public static int Execute(string sql, params object[] parameters)
        {
            using (MySqlConnection conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                using (MySqlCommand cmd = BuildCommand(conn, sql, parameters))
                    return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the first column of the first row, or null when there is none.
        /// </summary>
        public static object Scalar(string sql, params object[] parameters)
        {
            using (MySqlConnection conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                using (MySqlCommand cmd = BuildCommand(conn, sql, parameters))
                {
                    object value = cmd.ExecuteScalar();
                    return value == DBNull.Value ? null : value;
                }
            }
        }
    }
}
