using System.Data;
using System.Data.SqlClient;

namespace 小程序客服助手.DAL
{
    /// <summary>
    /// 数据库访问帮助类. Each call opens its own connection from ConnectionString.
    /// </summary>
    public static class SqlHelper
    {
        /// <summary>
        /// The connection string of the database, set by the caller before the first DAL call.
        /// </summary>
        public static string ConnectionString { get; set; }

        /// <summary>
        /// The reader closes its connection when the caller disposes it.
        /// </summary>
        public static SqlDataReader ExecuteReader(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            SqlConnection conn = new SqlConnection(connectionString);
            try
            {
                conn.Open();
                return CreateCommand(conn, commandType, commandText, commandParameters).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                conn.Close();
                throw;
            }
        }

        public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                return CreateCommand(conn, commandType, commandText, commandParameters).ExecuteScalar();
            }
        }

        /// <summary>
        /// Returns the rows affected.
        /// </summary>
        public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                return CreateCommand(conn, commandType, commandText, commandParameters).ExecuteNonQuery();
            }
        }

        private static SqlCommand CreateCommand(SqlConnection conn, CommandType commandType, string commandText, SqlParameter[] commandParameters)
        {
            SqlCommand cmd = new SqlCommand(commandText, conn) { CommandType = commandType };
            if (commandParameters != null)
            {
                cmd.Parameters.AddRange(commandParameters);
            }
            return cmd;
        }
    }
}
