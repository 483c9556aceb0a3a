/*
 * Resolves service locations and directories from configuration and stores per-user key/value
 * settings in the SQLite Settings table. Configuration-based properties prefer an explicit
 * top-level key and otherwise fall back to a derived value, for URLs usually the
 * Environments:<CurrentEnvironment> section. Get and Set filter rows by user.Id, so user must be
 * assigned before calling them. Each database call opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using DraraRa.Service.Helpers;
using DraraRa.Service.Model;
using DraraRa.Service.Model.Settings;
using Dapper;
using Dapper.FluentMap;
using Dapper.FluentMap.Mapping;
using Microsoft.Extensions.Configuration;

namespace DraraRa.Service.Services
{
    public class Settings
    {
        private readonly IConfiguration configuration;

        /// <summary>
        /// Each access builds a new connection, and the caller must open and dispose it.
        /// </summary>
        private DbConnection GetConnection => new SQLiteConnection(SqliteHelper.GetConnectionString());

        /// <summary>
        /// An explicit DrararaPAPI value wins; otherwise the Papi entry under
        /// Environments:&lt;CurrentEnvironment&gt; is used.
        /// </summary>
        public string PAPIUrl
        {
            get
            {
                if (configuration.GetSection("DrararaPAPI").Exists())
                {
                    return configuration.GetValue<string>("DrararaPAPI");
                }

                string environment = configuration.GetValue<string>("CurrentEnvironment");

                var environments = configuration.GetSection("Environments");
                return environments.GetSection(environment).GetValue<string>("Papi");
            }
        }

        public string WebUIUrl
        {
            get
            {
                if (configuration.GetSection("WebUIUrl").Exists())
                {
                    return configuration.GetValue<string>("WebUIUrl");
                }

                return $"{configuration.GetValue<string>("SelfAddress")}/index.html";
            }
        }

        /// <summary>
        /// Follows the same precedence as PAPIUrl: an explicit CyriviaUploadUrl key wins, otherwise
        /// the CyriviaUploadUrl entry of the current environment is used.
        /// </summary>
        public string CyriviaUploadUrl
        {
            get
            {
                if (configuration.GetSection("CyriviaUploadUrl").Exists())
                {
                    return configuration.GetValue<string>("CyriviaUploadUrl");
                }

                string environment = configuration.GetValue<string>("CurrentEnvironment");

                var environments = configuration.GetSection("Environments");
                return environments.GetSection(environment).GetValue<string>("CyriviaUploadUrl");
            }
        }

        /// <summary>
        /// Selects whose rows Get and Set read and write; NamedPipes uses Guid.Empty here for
        /// machine-wide values.
        /// </summary>
        public User user { get; set; }

        /// <summary>
        /// An empty or missing WorkingDirectory value falls back to a DraraRaSyncServer folder
        /// under local application data.
        /// </summary>
        public string WorkDir
        {
            get
            {
                if (string.IsNullOrEmpty(configuration.GetValue<string>("WorkingDirectory")))
                {
                    return Path.Combine(AppDataFolder(), "DraraRaSyncServer");
                }

                // Path.Combine with a single argument returns that path unchanged.
                return Path.Combine(configuration.GetValue<string>("WorkingDirectory"));
            }
        }

        public string TempDir
        {
            get
            {
                // An empty or missing TempDirectory value falls back to a DraraRaSyncServerTmp
                // folder under the system temp path.
                if (string.IsNullOrEmpty(configuration.GetValue<string>("TempDirectory")))
                {
                    return Path.Combine(Path.GetTempPath(), "DraraRaSyncServerTmp");
                }

                return Path.Combine(configuration.GetValue<string>("TempDirectory"));
            }
        }

        /// <summary>
        /// Dapper.FluentMap mapping of Setting properties onto the Settings columns of the same
        /// names.
        /// </summary>
        internal class SettingMap : EntityMap<Setting>
        {
            public SettingMap()
            {
                Map(s => s.UserId).ToColumn("UserId");
                Map(s => s.Key).ToColumn("Key");
                Map(s => s.Value).ToColumn("Value");
            }
        }
        /// <summary>
        /// Returns the local application data folder; Path.Combine with one argument adds nothing
        /// to it.
        /// </summary>
        public string AppDataFolder()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localAppData);
        }

        public Settings(IConfiguration configuration)
        {
            this.configuration = configuration;
            FluentMapper.Initialize(config =>
            {
            });
        }
 

        public string Get(string key)
        {
            using var db = GetConnection;
            db.Open();
            // A missing row gives null through FirstOrDefault, so a missing key and a stored null
            // both come back as null.
            var result = db.Query<Setting>("SELECT * FROM Settings WHERE UserId = @UserId AND [Key] = @Key", new { UserId = user.Id, Key = key }).FirstOrDefault();

            return result?.Value;
        }

        public List<string> GetActiveUsers()
        {
            using var db = GetConnection;
            db.Open();
            // Returns one entry per Settings row whose refresh_token value is not null, with
            // UserId read as a Guid and turned back into a string.
            var result = db.Query<Guid>("SELECT UserId FROM Settings WHERE [Key] = 'refresh_token' and Value is not null");

            return result.Select(a => a.ToString()).ToList();
        }

        public void Set(string key, string value)
        {
            using var db = GetConnection;
            db.Open();
            // A value is replaced by deleting every row for this user and key before inserting, so
            // after Set exactly one row holds the key.
            Setting item = db.Query<Setting>("SELECT * FROM Settings WHERE UserId = @UserId AND [Key] = @Key", new { UserId = user.Id, Key = key })
                .FirstOrDefault();
            if (item != null)
            {
                db.Execute("DELETE FROM Settings WHERE UserId = @UserId AND [Key] = @Key", new { UserId = user.Id, Key = key });
            }

            db.Execute("INSERT INTO Settings (UserId, [Key], Value) VALUES (@UserId, @Key, @Value)",
                     new { UserId = user.Id, Key = key, Value = value });
        }
    }
}
