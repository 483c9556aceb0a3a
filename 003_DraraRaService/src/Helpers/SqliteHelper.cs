/*
 * Finds the SQLite database under the application data folder, runs the DB.sql script shipped
 * beside the entry assembly against it, and caches the connection string so later callers skip the
 * script.
 */
using System;
using System.Data.SQLite;
using Dapper;
using System.Reflection;
using System.IO;

namespace DraraRa.Service.Helpers
{
    public static class SqliteHelper
    {
        private static string connStr;
        /// <summary>
        /// Until connStr is set this runs the init script; afterwards it returns the cached string.
        /// </summary>
        public static string GetConnectionString() =>
            connStr ?? EnsureDbExists();
        public static string EnsureDbExists()
        {
            var dbPath = Path.Combine(Program.appDataPath, ".config", "db.sqlite");
            // Max Pool Size=1 keeps a single pooled connection, and BusyTimeout makes a locked
            // database wait rather than fail at once.
            connStr = $"Data Source={dbPath};Version=3;Pooling=True;Max Pool Size=1;BusyTimeout=5000;";

            using (var conn = new SQLiteConnection(connStr))
            {
                var sqlLiteInitCommand = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "DB.sql"));
                conn.Open();
                conn.Execute(sqlLiteInitCommand);
            }
            return connStr;

        }

    }

}
