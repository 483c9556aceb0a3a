/*
 * Runs a local service that first offers one-shot maintenance commands (log out, edit config, open
 * logs, log in, open update, reset) and otherwise starts a web host on loopback behind a
 * machine-wide mutex. A static constructor builds a shared configuration and resolves the per-user
 * data folder before any other member runs; the command handlers, logger factory and web host all
 * read from these. Startup ensures the config and log folders exist, hooks process-wide crash
 * handlers, then parses arguments twice: once for commands that exit immediately and once, after
 * the mutex check, for start. Crash and exit records go to a size-rotated crash log with temp-file
 * and console fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using CommandLine;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;

using Serilog;
using Serilog.Core;

using DraraRa.Service.Helpers;
using DraraRa.Service.Services;
using DraraRa.Service.Tasks;
using Newtonsoft.Json;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using DraraRa.Service.Diagnostics;

namespace DraraRa.Service
{
    /// <summary>
    /// Entry type whose static state (Configuration, Version, appDataPath) is set once in the
    /// static constructor and shared by every other member.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Command-line switches parsed by CommandLineParser; all default to false. Main is nested
        /// here, so it reaches Program's private members as an enclosing type.
        /// </summary>
        private class Options
        {
            [Option("start", Default = false, HelpText = "Start service")]
            public bool Start { get; set; }

            [Option("reset", Default = false, HelpText = "Reset service")]
            public bool Reset { get; set; }

            [Option("login", Default = false, HelpText = "Login to BP Sync")]
            public bool Login { get; set; }

            [Option("editconfig", Default = false, HelpText = "Edit config")]
            public bool Config { get; set; }

            [Option("logout", Default = false, HelpText = "Logout current user")]
            public bool Logout { get; set; }

            [Option("logs", Default = false, HelpText = "Show logs")]
            public bool Logs { get; set; }

            [Option("downloadupdate", Default = false, HelpText = "Download update")]
            public bool Update { get; set; }

            /// <summary>
            /// Each one-shot switch ends the process with Environment.Exit inside the first parse,
            /// so at most one of them runs and later switches are ignored; only when none matched
            /// does control reach the mutex and the second parse for start.
            /// </summary>
            public static async Task Main(string[] args)
            {
                // Diagnostic arguments are tried first; when they are handled, no folders are
                // created and no handlers are installed.
                var handled = await DiagnosticEntryPoint.TryHandleAsync(args);
                if (handled)
                {
                    return;
                }

                // Both folders are created up front because the settings file, per-command log
                // files and crash.log are all written under them.
                string config_file = Path.Combine(Program.appDataPath, ".config", "settings.json");
                if (!Directory.Exists(Path.Combine(Program.appDataPath, ".config")))
                {
                    Directory.CreateDirectory(Path.Combine(Program.appDataPath, ".config"));
                }
                if (!Directory.Exists(Path.Combine(Program.appDataPath, ".logs")))
                {
                    Directory.CreateDirectory(Path.Combine(Program.appDataPath, ".logs"));
                }
                
                // Installed before argument handling so a failure in any command path still
                // reaches the crash log.
                SetupGlobalExceptionHandlers();
                
                try
                {
                    Log.Information("Starting up");

                    // First pass: only commands that finish and exit. A missing or unknown switch
                    // falls through without error, because WithNotParsed is not attached here.
                    Parser.Default.ParseArguments<Options>(args).WithParsed(opts =>
                     {
                         if (opts.Logout)
                         {
                             // Each command logs to its own file named after the command, so
                             // logout output goes to logout.txt in the logs folder.
                             Log.Logger = CreateLogger("logout");
                             Log.Information("Performing logout");
                             DoLogout();
                             Environment.Exit(0);
                         }

                         if (opts.Config)
                         {
                             Log.Logger = CreateLogger("config");
                             Log.Information($"Edit config is requested ({config_file})");

                             try
                             {
                                 // The settings file is rewritten only if it is absent or parses
                                 // as JSON; a malformed file is left as is and simply opened for
                                 // the user to repair.
                                 if (!System.IO.File.Exists(config_file) || Program.IsJsonFile(config_file))
                                 {
                                     SaveSettingsFile(config_file);
                                 }
                             }
                             catch (Exception ex)
                             {
                                 Log.Error(ex, "Error saving settings file");
                             }

                             // Runs even when saving failed, so the user can still inspect the
                             // file.
                             OSHelper.OpenPathInFileManager(config_file);
                             Environment.Exit(0);
                         }

                         if (opts.Logs)
                         {
                             Log.Logger = CreateLogger("showlogs");
                             Log.Information($"Opening logs directroy ({Path.Combine(Program.appDataPath, ".logs")})");
                             OSHelper.OpenPathInFileManager(Path.Combine(Program.appDataPath, ".logs"));
                             Environment.Exit(0);
                         }

                         // Builds an authorization-code request for the configured identity
                         // server: client id and scopes are fixed here, the redirect target is
                         // SelfAddress plus /Auth/Callback, and state comes from Auth.LoginState.
                         // The browser then drives the flow back to the running service.
                         if (opts.Login)
                         {
                             Log.Logger = CreateLogger("login");
                             var identity_server = Program.Configuration.GetSection("IdentityServer");
                             var redirect_uri = Program.Configuration.GetValue<string>("SelfAddress") + "/Auth/Callback";
                             var url = $"{identity_server.GetValue<string>("Authority")}/connect/authorize?client_id={identity_server.GetValue<string>("ClientId")}&redirect_uri={redirect_uri}&response_type=code&scope=openid+profile+email+roles+offline_access+DraraRaPublicApi&state={Auth.LoginState(Program.Configuration)}";
                             OSHelper.OpenUrlInBrowser(url);

                             Environment.Exit(0);
                         }

                         if (opts.Update)
                         {
                             Log.Logger = CreateLogger("update");
                             Log.Information("Open update url is requested. Opening in file browser");
                             new CheckForUpdateTask(Program.Configuration).OpenUpdateUrl();

                             Environment.Exit(0);
                         }

                         // Deletes the entire data folder, including settings and logs, and exits
                         // through finally whether or not the delete threw.
                         if (opts.Reset)
                         {
                             try
                             {
                                 if (Directory.Exists(Program.appDataPath))
                                     Directory.Delete(Program.appDataPath, true);
                             }
                             catch (Exception e)
                             {
                                 Console.WriteLine(e.ToString());
                             }
                             finally
                             {
                                 Environment.Exit(0);
                             }
                         }

                     });

                    // --- Enforce single instance (must happen before using default logger or config)
                    var mutex = new Mutex(true, mutexName, out var createdNew);
                    // The mutex is checked only after the one-shot commands, so those can run
                    // while the service instance is already up. A second start attempt logs to
                    // failedstart.txt and exits with code 0.
                    if (!createdNew)
                    {
                        Log.Logger = CreateLogger("failedstart");
                        Log.Warning($"{mutexName} is already running! Exiting the application.");
                        Environment.Exit(0);
                    }
                    
                    // Second pass: only start does anything; with no recognised switch the process
                    // falls through and exits after flushing logs.
                    Parser.Default.ParseArguments<Options>(args).WithParsed(opts =>
                    {
                        if (opts.Start)
                        {
                            Log.Logger = CreateLogger("service");
                            // Fills in missing directory settings before the host reads
                            // settings.json, which the host registers as required.
                            SaveSettingsFile(config_file);

                            // The whole settings file is echoed into the service log at startup.
                            Log.Information("Starting DraraRa Sync {ver} with the config file located at {path}:  {file}", Program.Version, config_file, System.IO.File.ReadAllText(config_file));
                            
                            // This works, don't use .RunAsService()
                            CreateWebHostBuilder(args).Build().Run();
                        }
                    }).WithNotParsed(errs => { });

                }
                catch (Exception ex)
                {
                    // Catches failures from either parse pass and the host run; Environment.Exit
                    // calls end the process without reaching this.
                    Log.Fatal(ex, "Application start-up failed");
                }
                finally
                {
                    // Flushes whichever logger was last assigned to Log.Logger.
                    Log.CloseAndFlush();
                }
            }

            /// <summary>
            /// Host listens only on the loopback interface: plain HTTP on 55861 and HTTPS on 55862,
            /// uses Serilog, and layers settings.json (required, reloaded on change) over the
            /// default host configuration.
            /// </summary>
            public static IWebHostBuilder CreateWebHostBuilder(string[] args) =>
                WebHost.CreateDefaultBuilder(args)
                    .UseSerilog()
                    .UseIISIntegration()
                    .UseKestrel(options => {
                        options.Listen(IPAddress.Loopback, 55861);
                        // The HTTPS certificate is resolved in this callback, in three steps: the
                        // bundled PFX, then a cached base64 copy if the bundled one has expired,
                        // then a fresh download.
                        options.Listen(IPAddress.Loopback, 55862, listenOptions =>
                        {
                            var certificate = new X509Certificate2("cert_passw.pfx", "PFX_PASSWORD_PLACEHOLDER");
                            var cachedCertificatePath = Path.Combine(appDataPath, ".config", "sync.txt");
                            // Expiry is compared against local time; a certificate whose NotAfter
                            // equals now counts as expired.
                            if (certificate.NotAfter <= DateTime.Now)
                            {
                                var cachedCertificate = TryLoadCachedCert(cachedCertificatePath);
                                if (cachedCertificate != null && cachedCertificate.NotAfter > DateTime.Now)
                                {
                                    certificate = cachedCertificate;
                                }
                                else
                                {
                                    // The download is blocking and its text is written to the
                                    // cache before decoding, so the next start finds it through
                                    // TryLoadCachedCert. If the text is not valid base64,
                                    // Convert.FromBase64String throws here and endpoint setup
                                    // fails.
                                    var sync_tmp = new HttpClient().GetAsync("https://updates.example/sync.txt").GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult();
                                    File.WriteAllText(cachedCertificatePath, sync_tmp);
                                    certificate = new X509Certificate2(Convert.FromBase64String(sync_tmp));
                                }
                            }
                            
                            listenOptions.UseHttps(certificate);
                        }
                      );
                    })
                    .ConfigureAppConfiguration((ctx, config) =>
                    {
                        config.AddJsonFile(Path.Combine(appDataPath, ".config", "settings.json"), optional: false, reloadOnChange: true);
                    })
                    .UseStartup<Startup>();
        }

        /// <summary>
        /// Returns null for a missing, blank or unreadable cache file, and logs a warning only in
        /// the unreadable case, so the caller downloads afresh.
        /// </summary>
        private static X509Certificate2 TryLoadCachedCert(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                var cachedCertificateBase64 = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(cachedCertificateBase64))
                {
                    return null;
                }

                var cachedCertificate = new X509Certificate2(Convert.FromBase64String(cachedCertificateBase64));
                // Reading NotAfter forces the certificate to be parsed here, so a bad file fails
                // inside this try rather than later at the caller.
                _ = cachedCertificate.NotAfter; // validate decoded certificate can be consumed
                return cachedCertificate;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Cached certificate at {path} could not be loaded. Re-downloading it.", path);
                return null;
            }
        }

        /// <summary>
        /// Adds WorkingDirectory and TempDirectory to the settings JSON when they are absent and
        /// writes the file back only if something was added. Existing values are never replaced. A
        /// file that exists but is not valid JSON makes JObject.Parse throw to the caller.
        /// </summary>
        private static void SaveSettingsFile(String filePath)
        {
            var jsonObject = System.IO.File.Exists(filePath) ? JObject.Parse(System.IO.File.ReadAllText(filePath)) : new JObject();
            // Candidate roots tried in order; UseDirectory keeps the first one that can be created
            // or already exists.
            var paths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DraraRa"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DraraRa"),
                Program.appDataPath
            };

            // The non-short-circuit | makes both TryAddProperty calls run. With ||, a missing
            // WorkingDirectory would stop TempDirectory from being added in the same pass.
            if (TryAddProperty(jsonObject, "WorkingDirectory", () => UseDirectory(paths))
                | TryAddProperty(jsonObject, "TempDirectory", () => UseDirectory(paths.Select(path => Path.Combine(path, ".tmp")))))
            {
                System.IO.File.WriteAllText(filePath, jsonObject.ToString(Formatting.Indented));
            }

            // Returns true only when the key was missing and a value was assigned; the value
            // function runs only in that case, so directories are touched only for missing keys.
            bool TryAddProperty(JObject o, String propertyName, Func<String> valueFunc)
            {
                if (o.ContainsKey(propertyName))
                {
                    return false;
                }

                Log.Information("{config} config is missing. Creating {config} setting.", propertyName);
                // If every candidate fails, UseDirectory throws AggregateException and nothing is
                // written.
                o[propertyName] = valueFunc();

                return true;
            }
        }

        /// <summary>
        /// Logout is done by opening the running service's /Logout page in the browser.
        /// </summary>
        private static void DoLogout()
        {
            var url = Program.Configuration.GetValue<string>("SelfAddress") + "/Logout";
            OSHelper.OpenUrlInBrowser(url);
            Environment.Exit(0);
        }

        /// <summary>
        /// Builds a logger from the Serilog section of the shared configuration, plus a
        /// daily-rolling file in the logs folder named after the caller's tag and a console sink
        /// that uses the same template.
        /// </summary>
        private static Logger CreateLogger(string name)
        {
            return new LoggerConfiguration()
                .ReadFrom.Configuration(Program.Configuration)
                .Enrich.FromLogContext() 
                .WriteTo.File(Path.Combine(Program.appDataPath, ".logs", $"{name}.txt"), outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj} [{Properties:SourceContext}] {NewLine}{Exception}{NewLine}", rollingInterval: RollingInterval.Day)
                .WriteTo.Console(outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj} [{Properties:SourceContext}] {NewLine}{Exception}{NewLine}")
                .CreateLogger();
        }

        /// <summary>
        /// Hooks unhandled exceptions, unobserved task exceptions and Ctrl+C so each one leaves a
        /// record in crash.log.
        /// </summary>
        private static void SetupGlobalExceptionHandlers()
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                var exception = args.ExceptionObject as Exception;
                var isTerminating = args.IsTerminating;
                LogCrash(exception, "AppDomain.UnhandledException", isTerminating);
            };

            TaskScheduler.UnobservedTaskException += (sender, args) =>
            {
                LogCrash(args.Exception, "TaskScheduler.UnobservedTaskException", false);
                // Marking the exception observed stops it from being escalated after it has been
                // logged.
                args.SetObserved();
            };

            Thread.GetDomain().UnhandledException += (sender, args) =>
            {
                var exception = args.ExceptionObject as Exception;
                LogCrash(exception, "Thread.UnhandledException", args.IsTerminating);
            };

            Console.CancelKeyPress += (sender, args) =>
            {
                LogProcessExit("Console.CancelKeyPress - User interrupted (Ctrl+C or SIGTERM)");
                // Cancel=false keeps the default behaviour: the process still terminates after the
                // exit record is written.
                args.Cancel = false;
            };
        }

        /// <summary>
        /// Writes a full crash record to crash.log and echoes it to Serilog and stderr. If building
        /// or writing fails, it writes a temp-folder file instead, and prints to the console as a
        /// last resort. It never throws to the handler that called it.
        /// </summary>
        private static void LogCrash(Exception exception, string source, bool isTerminating)
        {
            // Timestamps are in UTC so records from different machines line up.
            var logPath = Path.Combine(Program.appDataPath, ".logs", "crash.log");
            var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
            
            try
            {
                var crashInfo = new StringBuilder();
                crashInfo.AppendLine("================================================================================");
                crashInfo.AppendLine($"CRASH REPORT - {timestamp} UTC");
                crashInfo.AppendLine("================================================================================");
                crashInfo.AppendLine($"Source: {source}");
                crashInfo.AppendLine($"Is Terminating: {isTerminating}");
                crashInfo.AppendLine($"Application Version: {Version}");
                crashInfo.AppendLine($"OS: {Environment.OSVersion}");
                crashInfo.AppendLine($"64-bit OS: {Environment.Is64BitOperatingSystem}");
                crashInfo.AppendLine($"64-bit Process: {Environment.Is64BitProcess}");
                crashInfo.AppendLine($"CLR Version: {Environment.Version}");
                crashInfo.AppendLine($"Machine Name: {Environment.MachineName}");
                crashInfo.AppendLine($"User Name: {Environment.UserName}");
                crashInfo.AppendLine($"Working Directory: {Environment.CurrentDirectory}");
                crashInfo.AppendLine($"Command Line: {Environment.CommandLine}");
                crashInfo.AppendLine();
                
                if (exception != null)
                {
                    crashInfo.AppendLine("EXCEPTION DETAILS:");
                    crashInfo.AppendLine("--------------------------------------------------------------------------------");
                    AppendExceptionDetails(crashInfo, exception);
                }
                else
                {
                    crashInfo.AppendLine("Exception object is null");
                }
                
                crashInfo.AppendLine("================================================================================");
                crashInfo.AppendLine();

                // Rotate log file if it exceeds 100MB
                RotateCrashLogIfNeeded(logPath);

                // Rotation runs just before the append, so one record is never split across two
                // files.
                File.AppendAllText(logPath, crashInfo.ToString());

                // Try to log via Serilog as well if available
                if (Log.Logger != null)
                {
                    Log.Fatal(exception, "UNHANDLED EXCEPTION from {Source}. Terminating: {IsTerminating}", source, isTerminating);
                }
                
                // Also write to console as fallback
                Console.Error.WriteLine(crashInfo.ToString());
            }
            catch (Exception logException)
            {
                // If logging fails, try to write to a fallback location
                try
                {
                    // The fallback file name carries a UTC time to the second, so failures within
                    // the same second overwrite each other.
                    var fallbackPath = Path.Combine(Path.GetTempPath(), $"DraraRa_Crash_{DateTime.UtcNow:yyyyMMdd_HHmmss}.txt");
                    File.WriteAllText(fallbackPath, $"Failed to write main crash log: {logException}\n\nOriginal exception: {exception}");
                }
                catch
                {
                    // Last resort - write to console only
                    Console.Error.WriteLine($"CRITICAL: Failed to log crash: {logException}");
                    Console.Error.WriteLine($"Original exception: {exception}");
                }
            }
        }

        /// <summary>
        /// Renders one exception and, recursively, its inner ones, indenting two spaces per level.
        /// Aggregate inners are each written at level+1, so all are labelled INNER EXCEPTION #1 and
        /// numbered only by the Aggregate Inner Exception index; a plain InnerException chain
        /// climbs one level per link, giving #1, #2 and so on.
        /// </summary>
        private static void AppendExceptionDetails(StringBuilder sb, Exception exception, int level = 0)
        {
            if (exception == null) return;
            
            var indent = new string(' ', level * 2);
            
            if (level > 0)
                sb.AppendLine($"{indent}INNER EXCEPTION #{level}:");
                
            sb.AppendLine($"{indent}Type: {exception.GetType().FullName}");
            sb.AppendLine($"{indent}Message: {exception.Message}");
            sb.AppendLine($"{indent}Source: {exception.Source}");

            if (!string.IsNullOrEmpty(exception.HelpLink))
                sb.AppendLine($"{indent}HelpLink: {exception.HelpLink}");
            
            sb.AppendLine($"{indent}Stack Trace:");
            if (!string.IsNullOrEmpty(exception.StackTrace))
            {
                // Each stack line is re-indented and trailing whitespace such as a leftover
                // carriage return is trimmed, so the frames stay aligned under the header.
                var stackLines = exception.StackTrace.Split('\n');
                foreach (var line in stackLines)
                {
                    sb.AppendLine($"{indent}  {line.TrimEnd()}");
                }
            }
            else
            {
                sb.AppendLine($"{indent}  (No stack trace available)");
            }

            // Add exception-specific data if available
            if (exception.Data != null && exception.Data.Count > 0)
            {
                sb.AppendLine($"{indent}Exception Data:");
                foreach (var key in exception.Data.Keys)
                {
                    sb.AppendLine($"{indent}  {key}: {exception.Data[key]}");
                }
            }
            
            // Handle AggregateException specially
            if (exception is AggregateException aggEx)
            {
                sb.AppendLine($"{indent}AGGREGATE EXCEPTION with {aggEx.InnerExceptions.Count} inner exceptions:");
                var index = 0;
                foreach (var innerEx in aggEx.InnerExceptions)
                {
                    sb.AppendLine($"{indent}--- Aggregate Inner Exception #{index++} ---");
                    AppendExceptionDetails(sb, innerEx, level + 1);
                }
            }
            else if (exception.InnerException != null)
            {
                sb.AppendLine();
                AppendExceptionDetails(sb, exception.InnerException, level + 1);
            }
            
            // Only the outermost call closes the block with a separator line.
            if (level == 0)
                sb.AppendLine("--------------------------------------------------------------------------------");
        }

        /// <summary>
        /// Records a user-initiated exit in the same crash.log and rotation scheme as crashes. A
        /// failure here is reported to stderr only.
        /// </summary>
        private static void LogProcessExit(string reason)
        {
            var logPath = Path.Combine(Program.appDataPath, ".logs", "crash.log");
            var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
            
            try
            {
                var exitInfo = new StringBuilder();
                exitInfo.AppendLine("================================================================================");
                exitInfo.AppendLine($"PROCESS EXIT - {timestamp} UTC");
                exitInfo.AppendLine("================================================================================");
                exitInfo.AppendLine($"Reason: {reason}");
                exitInfo.AppendLine($"Application Version: {Version}");
                exitInfo.AppendLine($"OS: {Environment.OSVersion}");
                exitInfo.AppendLine($"Machine Name: {Environment.MachineName}");
                exitInfo.AppendLine($"User Name: {Environment.UserName}");
                exitInfo.AppendLine($"Working Directory: {Environment.CurrentDirectory}");
                // The hh:mm:ss format shows only the hours within a day, so 26 hours of uptime
                // prints as 02:00:00.
                exitInfo.AppendLine($"Uptime: {DateTime.UtcNow - Process.GetCurrentProcess().StartTime.ToUniversalTime():hh\\:mm\\:ss}");
                exitInfo.AppendLine("================================================================================");
                exitInfo.AppendLine();
                
                // Rotate log file if it exceeds 100MB
                RotateCrashLogIfNeeded(logPath);

                File.AppendAllText(logPath, exitInfo.ToString());
                
                // Log to Serilog if available
                if (Log.Logger != null)
                {
                    Log.Warning("PROCESS EXIT: {Reason}", reason);
                }
            }
            catch (Exception logException)
            {
                try
                {
                    Console.Error.WriteLine($"Failed to log process exit: {logException}");
                    Console.Error.WriteLine($"Exit reason: {reason}");
                }
                catch
                {
                    // Nothing more we can do
                }
            }
        }

        /// <summary>
        /// Rotation starts once crash.log reaches 100 MB. For example: .5 is deleted, .4 becomes .5
        /// down to .1 becomes .2, crash.log becomes .1, and a new crash.log starts with a notice.
        /// This keeps the current file plus at most five older ones.
        /// </summary>
        private static void RotateCrashLogIfNeeded(string crashLogPath)
        {
            try
            {
                if (!File.Exists(crashLogPath))
                    return;

                var fileInfo = new FileInfo(crashLogPath);
                const long MaxFileSizeBytes = 100 * 1024 * 1024; // 100MB
                const int MaxRotatedFiles = 5;

                if (fileInfo.Length < MaxFileSizeBytes)
                    return;

                // Rotate existing files first
                var oldestFile = $"{crashLogPath}.{MaxRotatedFiles}";
                if (File.Exists(oldestFile))
                    File.Delete(oldestFile);

                // Files are renamed from highest to lowest number so each move targets a name that
                // has just been freed; moving upward would collide with existing files.
                for (int i = MaxRotatedFiles - 1; i >= 1; i--)
                {
                    var currentFile = $"{crashLogPath}.{i}";
                    var nextFile = $"{crashLogPath}.{i + 1}";
                    
                    if (File.Exists(currentFile))
                        File.Move(currentFile, nextFile);
                }

                // Move current log to .1
                File.Move(crashLogPath, crashLogPath + ".1");

                // Create new empty log file with rotation notice
                var rotationNotice = new StringBuilder();
                rotationNotice.AppendLine("================================================================================");
                rotationNotice.AppendLine($"LOG ROTATION - {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} UTC");
                rotationNotice.AppendLine("================================================================================");
                rotationNotice.AppendLine($"Previous log file exceeded 100MB and was rotated to crash.log.1");
                // The size shown is the one read before the move; for example, 104857600 bytes
                // prints as 100.00 MB.
                rotationNotice.AppendLine($"Previous log size: {fileInfo.Length / (1024.0 * 1024.0):F2} MB");
                rotationNotice.AppendLine($"Older logs: crash.log.1 (newest) through crash.log.{MaxRotatedFiles} (oldest)");
                rotationNotice.AppendLine("================================================================================");
                rotationNotice.AppendLine();
                
                File.WriteAllText(crashLogPath, rotationNotice.ToString());
            }
            catch (Exception ex)
            {
                // If rotation fails, log to console but don't fail the crash logging
                try
                {
                    Console.Error.WriteLine($"Warning: Failed to rotate crash log: {ex.Message}");
                }
                catch
                {
                    // Nothing more we can do
                }
            }
        }

        /// <summary>
        /// Layered configuration shared by every command path and the logger factory; assigned only
        /// in the static constructor.
        /// </summary>
        public static IConfiguration Configuration { get; }
        public static string Version;
        public static string appDataPath;

        /// <summary>
        /// The Global\ prefix puts the mutex in the machine-wide namespace, so the single-instance
        /// check spans all user sessions.
        /// </summary>
        private const string mutexName = @"Global\DraraRaService";

        /// <summary>
        /// Runs before Main, in a set order: Version and appDataPath are set first, because the
        /// settings path below depends on appDataPath.
        /// </summary>
        static Program()
        {
            Program.Version = System.Reflection.Assembly.GetEntryAssembly().GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>().InformationalVersion;

            // Falls back to the user profile when no application-data folder is reported, giving,
            // for example, a DraraRa folder under the home directory.
            Program.appDataPath = Path.Combine(Environment.GetFolderPath(string.IsNullOrEmpty(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)) ? Environment.SpecialFolder.UserProfile : Environment.SpecialFolder.ApplicationData), @"DraraRa");

            // Later sources override earlier ones: appsettings.json (required), the
            // environment-specific file (Production if ASPNETCORE_ENVIRONMENT is unset),
            // settings.json, then environment variables.
            var builder = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .AddJsonFile($"appsettings.{Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production"}.json", optional: true);

            // settings.json is added only when it is missing or parses, so a malformed file cannot
            // stop the type from initialising.
            if (IsJsonFile(Path.Combine(appDataPath, ".config", "settings.json")))
            {
                builder.AddJsonFile(Path.Combine(appDataPath, ".config", "settings.json"), optional: true, reloadOnChange: true);
            }

            Program.Configuration = builder
                .AddEnvironmentVariables()
                .Build();
        }

        /// <summary>
        /// Returns true for a missing file, so callers treat absent and valid alike. Otherwise,
        /// building a throwaway configuration forces a parse, and any exception counts as not JSON.
        /// </summary>
        private static bool IsJsonFile(string path)
        {
            if (!System.IO.File.Exists(path))
            {
                return true;
            }

            try
            {
                // Try to load the file as a JSON configuration source. If it succeeds, it's valid JSON.
                var jsonObject = new ConfigurationBuilder().AddJsonFile(path, optional: true, reloadOnChange: false).Build();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the full path of the first candidate that exists or can be created. If every
        /// candidate fails, it throws AggregateException with all the collected errors; an empty
        /// sequence returns null.
        /// </summary>
        private static String UseDirectory(IEnumerable<String> paths)
        {
            var exceptions = new List<Exception>();
            foreach (var path in paths)
            {
                try
                {
                    return CreateDirectory(path);
                }
                catch (Exception e)
                {
                    exceptions.Add(e);
                    Log.Error(e, "Error during directory create : {path}", path);
                }
            }
            if (exceptions.Count > 0)
                throw new AggregateException(exceptions);
            return null;
        }

        /// <summary>
        /// Creates the folder if needed and returns its absolute path; a path that already exists
        /// is accepted as is.
        /// </summary>
        private static String CreateDirectory(String path)
        {
            var directoryInfo = new DirectoryInfo(path);
            if (!directoryInfo.Exists)
            {
                Log.Information("Trying to create a new directory {path}", path);

                directoryInfo.Create();
            }
            else
            {
                Log.Information("Directory {path} already exists.", path);
            }

            return directoryInfo.FullName;
        }
    }
}
