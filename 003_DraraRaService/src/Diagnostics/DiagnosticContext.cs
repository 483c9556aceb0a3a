using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace DraraRa.Service.Diagnostics
{
    /// <summary>
    /// What the probes look at. Built from the same locations the service uses, without starting it.
    /// </summary>
    internal sealed class DiagnosticContext
    {
        /// <summary>
        /// Set once from the command-line switches; probes only read it.
        /// </summary>
        internal sealed class DiagnosticOptions
        {
            /// <summary>The service is stopped, so ports can be bind-tested.</summary>
            public bool Exclusive { get; set; }
            /// <summary>Leave out the working-directory listing.</summary>
            public bool NoListing { get; set; }
        }

        public DiagnosticOptions Options { get; set; } = new DiagnosticOptions();
        public IProgress<string> Progress { get; set; }

        public string InstallDir { get; set; }
        public string AppDataPath { get; set; }
        public string ConfigDir { get; set; }
        public string LogsDir { get; set; }
        public string WorkingDirectory { get; set; }
        public string TempDirectory { get; set; }
        public string CurrentEnvironment { get; set; }

        public static DiagnosticContext Create(DiagnosticOptions options, IProgress<string> progress)
        {
            // Same rule as Program.appDataPath, repeated so that Program (and its appsettings.json) is not touched.
            var appData = Path.Combine(Environment.GetFolderPath(string.IsNullOrEmpty(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)) ? Environment.SpecialFolder.UserProfile : Environment.SpecialFolder.ApplicationData), "DraraRa");
            // Config and logs live in the .config and .logs subfolders of that path, for example
            // <appData>/.logs.
            var ctx = new DiagnosticContext
            {
                Options = options,
                Progress = progress,
                InstallDir = AppContext.BaseDirectory,
                AppDataPath = appData,
                ConfigDir = Path.Combine(appData, ".config"),
                LogsDir = Path.Combine(appData, ".logs")
            };

            // settings.json is read from the config folder, but appsettings.json from the current
            // directory, not InstallDir.
            var settings = ReadJson(Path.Combine(ctx.ConfigDir, "settings.json"));
            var appSettings = ReadJson(Path.Combine(Directory.GetCurrentDirectory(), "appsettings.json"));
            // Either file may be null when it is missing or unparsable, so every value below can
            // be null and probes must allow for that.
            ctx.WorkingDirectory = settings?.Value<string>("WorkingDirectory");
            ctx.TempDirectory = settings?.Value<string>("TempDirectory");
            // settings.json wins over appsettings.json for the environment; the two directories
            // come from settings.json only.
            ctx.CurrentEnvironment = settings?.Value<string>("CurrentEnvironment") ?? appSettings?.Value<string>("CurrentEnvironment");
            return ctx;
        }

        /// <summary>
        /// Returns null instead of throwing for a missing, unreadable or malformed file, so a
        /// broken configuration still yields a report.
        /// </summary>
        private static JObject ReadJson(string path)
        {
            try
            {
                return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
