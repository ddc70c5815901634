/*
 * Runs SQL strings against one SQLite database file. Each call opens its own connection, runs
 * every statement of its string, separated by ';', and closes the connection again.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace Tools
{
    public class SQLiteDBHelper
    {
        /// <summary>
        /// 数据库连接字符串
        /// </summary>
        string mConnectionString = string.Empty;

        #region 构造函数
        /// <summary>
        /// Creates the folder of the database file when it is missing; SQLite creates the file
        /// itself on the first connection.
        /// </summary>
        /// <param name="dbPath">数据库文件路径</param>
        /// <param name="password">Not used: no password is set on the database, and the one caller passes null.</param>
        public SQLiteDBHelper(string dbPath, string password)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dbPath));
            mConnectionString = new SQLiteConnectionStringBuilder { DataSource = dbPath }.ToString();
        }
        #endregion

        /// <summary>
        /// The rows of the first query in sql.
        /// </summary>
        public DataTable ExecuteDataTable(string sql)
        {
            DataTable dataTable = new DataTable();
            using (SQLiteConnection connection = new SQLiteConnection(mConnectionString))
            using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(sql, connection))
            {
                adapter.Fill(dataTable);
            }
            return dataTable;
        }

        /// <summary>
        /// The number of rows that the statements of sql changed, 0 when none did.
        /// </summary>
        public int ExecuteNonQuery(string sql)
        {
            using (SQLiteConnection connection = new SQLiteConnection(mConnectionString))
            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                connection.Open();
                // SQLite reports -1 for a string that holds no statement which changes rows.
                return Math.Max(command.ExecuteNonQuery(), 0);
            }
        }

        /// <summary>
        /// The first column of the first row that sql returns with these parameters, or null.
        /// </summary>
        public object ExecuteScalar(string sql, SQLiteParameter[] parameters)
        {
            using (SQLiteConnection connection = new SQLiteConnection(mConnectionString))
            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                command.Parameters.AddRange(parameters);
                connection.Open();
                return command.ExecuteScalar();
            }
        }
    }
}
