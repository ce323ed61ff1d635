using Logging;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;

namespace DataCollection.Helper
{
    /// <summary>
    /// Runs SQL on the SQLite file at the given path, one connection a call.
    /// </summary>
    public class DbHelper
    {
        public static DbHelper Instance { get; } = new DbHelper();

        /// <summary>
        /// Creates the folder and the file when missing, then runs the DDL.
        /// </summary>
        public void InitializeDbFile(string path, string ddl)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            ExecuteSqlNonQuery(path, ddl);
        }

        public int QueryDataCount(string path, string sql)
        {
            using (var connection = Open(path, true))
            using (var command = new SqliteCommand(sql, connection))
            {
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// One dictionary a row, column name to value. With keepOpen the connection goes back to
        /// the pool open.
        /// </summary>
        public List<Dictionary<string, object>> ExecuteSqlWithQuery2(string path, string sql, bool keepOpen = true)
        {
            var rows = new List<Dictionary<string, object>>();
            using (var connection = Open(path, keepOpen))
            using (var command = new SqliteCommand(sql, connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new Dictionary<string, object>();
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = reader.GetValue(i);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>
        /// Parameter names may come with or without '@'.
        /// </summary>
        public void ExecuteSqlNonQuery(string path, string sql, Dictionary<string, object> prms = null)
        {
            using (var connection = Open(path, true))
            using (var command = new SqliteCommand(sql, connection))
            {
                foreach (var prm in prms ?? new Dictionary<string, object>())
                {
                    command.Parameters.AddWithValue(prm.Key.StartsWith("@") ? prm.Key : "@" + prm.Key, prm.Value ?? DBNull.Value);
                }
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// SQLite opens the file itself, so a path's '\' are turned into this system's separator.
        /// </summary>
        private static SqliteConnection Open(string path, bool pooled)
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path.Replace('\\', Path.DirectorySeparatorChar), Pooling = pooled }.ToString());
            connection.Open();
            return connection;
        }
    }
}
