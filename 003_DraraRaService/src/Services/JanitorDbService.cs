/*
 * Keeps a SQLite queue of files awaiting deletion in the DeleteFileQueue table. The constructor
 * creates the table if it is missing, so the other methods can assume it exists. Every method
 * opens its own short-lived connection from SqliteHelper's connection string and disposes it
 * before returning. Rows are added, listed, counted as failed and removed by path or by id, and
 * the static FileMap registration lets Dapper fill File objects from the snake_case columns.
 */
using DraraRa.Service.Helpers;
using DraraRa.Service.Model.JanitorService;
using Dapper.FluentMap.Mapping;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Dapper;
using Dapper.FluentMap;
using System.Data.Common;

namespace DraraRa.Service.Services
{
    public class JanitorDbService
    {
        private readonly IConfiguration configuration;

        /// <summary>
        /// Each read of this property builds a new, unopened connection, so every caller opens it
        /// and owns its disposal.
        /// </summary>
        private DbConnection GetConnection => new SQLiteConnection(SqliteHelper.GetConnectionString());

        // The snake_case columns reach File only through FileMap, registered once.
        static JanitorDbService() => FluentMapper.Initialize(config => config.AddMap(new FileMap()));

        public JanitorDbService(IConfiguration configuration)
        {
            this.configuration = configuration;
            using (var connection = GetConnection)
            {
                connection.Open();
                var sql = @"
                        CREATE TABLE  IF NOT EXISTS DeleteFileQueue (
                                id UNIQUEIDENTIFIER  PRIMARY KEY NOT NULL,
                                path nvarchar NOT NULL,
                                user_id nvarchar NOT NULL,
                                created_on TIMESTAMP,
                                delete_attempts int
                            );
                        ";

                connection.Execute(sql);
            }
        }

        /// <summary>
        /// Path and id are applied as separate updates, so a row matching both is incremented
        /// twice, and with neither given nothing changes.
        /// </summary>
        public void IncrementFailedAttempt(string path = null, Guid? id = null)
        {
            using (var connection = GetConnection)
            {
                connection.Open();
                if (!string.IsNullOrEmpty(path))
                {
                    // IFNULL is needed because inserts leave delete_attempts null, so the first
                    // failure turns null into 1.
                    var sql = "UPDATE DeleteFileQueue SET delete_attempts = IFNULL(delete_attempts, 0) + 1 WHERE path = @path";
                    connection.Execute(sql, new { path = path });
                }
                if (id.HasValue)
                {
                    var sql = "UPDATE DeleteFileQueue SET delete_attempts = IFNULL(delete_attempts, 0) + 1 WHERE id = @id";
                    connection.Execute(sql, new { id = id.Value });
                }
            }
        }

        public IEnumerable<Model.JanitorService.File> GetFilesToCleanup(string path = null)
        {
            using (var connection = GetConnection)
            {
                connection.Open();
                // A null or empty path returns the whole queue rather than filtering.
                if (string.IsNullOrEmpty(path))
                {
                    return connection.Query<Model.JanitorService.File>("SELECT * FROM DeleteFileQueue");
                }
                return connection.Query<Model.JanitorService.File>("SELECT * FROM DeleteFileQueue where path = @path", new { path });
            }
        }

        /// <summary>
        /// As with the increment, path and id each run their own delete, and passing neither
        /// removes nothing.
        /// </summary>
        public void RemoveRecord(string path = null, Guid? id = null)
        {
            using (var connection = GetConnection)
            {
                connection.Open();
                if (!string.IsNullOrEmpty(path))
                {
                    connection.Execute("DELETE FROM DeleteFileQueue WHERE path = @path", new { path = path });
                }
                if (id.HasValue)
                {
                    connection.Execute("DELETE FROM DeleteFileQueue WHERE id = @id", new { id = id.Value });
                }
            }
        }

        public void AddFileToDeleteQueue(Model.JanitorService.File file)
        {
            using (var connection = GetConnection)
            {
                connection.Open();
                // Clearing any row with the same path or id first lets a file be re-queued.
                // Without it, a second insert with an existing id would break the primary key.
                connection.Execute("DELETE FROM DeleteFileQueue WHERE path = @path or id = @id", new { path = file.Path, id = file.Id });
                // Dapper binds @Id, @Path and @UserId from the file's properties. created_on and
                // delete_attempts are left null.
                connection.Execute("INSERT INTO DeleteFileQueue (id, path, user_id ) VALUES (@Id, @Path, @UserId)", file);
            }
        }
        /// <summary>
        /// Only Id, UserId and Path are mapped to columns here.
        /// </summary>
        internal class FileMap : EntityMap<Model.JanitorService.File>
        {
            public FileMap()
            {
                Map(s => s.Id).ToColumn("id", true);
                Map(s => s.UserId).ToColumn("user_id", true);
                Map(s => s.Path).ToColumn("path", true);
            }
        }
    }
}
