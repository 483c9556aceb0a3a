/*
 * Collects facts about the host that the other probes are read against: OS and runtime details,
 * the application version and run mode, free space on each volume the service uses, and clock
 * offset from the sync server. RunAsync reports four progress steps, one before each result,
 * matching StepCount. It awaits only the clock check, which is the single network call. Each
 * helper turns its own failures into a result instead of throwing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace DraraRa.Service.Diagnostics.Probes
{
    /// <summary>
    /// The machine itself: what the process thinks it is running on, what the clock says, and how much
    /// disk is left. Every later probe is interpreted against this.
    /// </summary>
    internal sealed class HostProbe : IProbe
    {
        public int Number { get { return 0; } }
        public string Name { get { return "Host and runtime"; } }
        public int StepCount { get { return 4; } }

        public async Task<ProbeSection> RunAsync(DiagnosticContext ctx)
        {
            var section = new ProbeSection(Number, Name);

            ctx.Progress.Report("Host and runtime");
            // Elevation is reported as a string because IsElevated can also answer "unknown".
            section.Results.Add(ProbeResult.Info("Machine")
                .With("os", RuntimeInformation.OSDescription)
                .With("os version", Environment.OSVersion.VersionString)
                .With("architecture", RuntimeInformation.OSArchitecture)
                .With("process arch", RuntimeInformation.ProcessArchitecture)
                .With("runtime", RuntimeInformation.FrameworkDescription)
                .With("machine", Environment.MachineName)
                .With("user", Environment.UserName)
                .With("elevated", IsElevated())
                .With("culture", CultureInfo.CurrentCulture.Name)
                .With("timezone", TimeZoneInfo.Local.StandardName));

            ctx.Progress.Report("Application version");
            // Version?.ToString leaves the value null when the assembly carries no version.
            section.Results.Add(ProbeResult.Info("Application")
                .With("version", typeof(HostProbe).Assembly.GetName().Version?.ToString())
                .With("install dir", ctx.InstallDir)
                .With("app data", ctx.AppDataPath)
                .With("environment", ctx.CurrentEnvironment)
                .With("mode", ctx.Options.Exclusive ? "exclusive (service stopped)" : "live"));

            ctx.Progress.Report("Disk space");
            section.Results.Add(DiskSpace(ctx));

            ctx.Progress.Report("Clock offset");
            section.Results.Add(await ClockOffsetAsync(ctx).ConfigureAwait(false));

            return section;
        }

        private static ProbeResult DiskSpace(DiagnosticContext ctx)
        {
            // Starts as Pass and is downgraded to Warn by any volume under 500 MB; a path that
            // throws adds a line but leaves the status alone.
            var result = ProbeResult.Pass("Disk space");
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var path in new[] { ctx.AppDataPath, ctx.WorkingDirectory, ctx.TempDirectory })
            {
                if (string.IsNullOrEmpty(path)) continue;
                try
                {
                    var root = Path.GetPathRoot(Path.GetFullPath(path));
                    // Each path is resolved to its full form before taking the root, and the root
                    // set ignores case, so AppData and the working directory on the same drive
                    // produce one line.
                    if (!seen.Add(root)) continue; // already reported this volume
                    var di = new DriveInfo(root);
                    // Whole megabytes by integer division; 499 MB free triggers the warning, and
                    // 500 does not.
                    long freeMb = di.AvailableFreeSpace / 1024 / 1024;
                    result.With($"{root} free {freeMb:N0} MB of {di.TotalSize / 1024 / 1024:N0} MB");
                    if (freeMb < 500)
                    {
                        result.Status = ProbeStatus.Warn;
                        // The Action text is the same for every low volume, so a later one simply
                        // overwrites it.
                        result.Action = "Less than 500 MB free. Sync needs working space for conversions and uploads.";
                    }
                }
                catch (Exception e) { result.With($"{path}: {e.GetType().Name}"); }
            }
            return result;
        }

        private static async Task<ProbeResult> ClockOffsetAsync(DiagnosticContext ctx)
        {
            // A HEAD against the server's Date header is enough to spot a grossly wrong clock, which
            // looks like certificate failures and intermittent 401s rather than an obvious time error.
            try
            {
                // Ten-second timeout; a timeout, DNS or TLS failure all fall to the catch and
                // become a Skip.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                using (var req = new HttpRequestMessage(HttpMethod.Head, "https://sync.drarara.example/"))
                using (var resp = await http.SendAsync(req).ConfigureAwait(false))
                {
                    var dateHeader = resp.Headers.Date;
                    if (dateHeader == null)
                        return ProbeResult.Skip("Clock offset", "server did not return a Date header");

                    // A positive offset means the local clock is ahead; the Date header has
                    // whole-second precision, so offsets within a second are noise.
                    var offset = DateTimeOffset.UtcNow - dateHeader.Value;
                    // Either direction counts: -150 s gives an absolute 150, which is over 120, so
                    // Fail, while 90 s passes.
                    var result = (Math.Abs(offset.TotalSeconds) > 120 ? ProbeResult.Fail("Clock offset", null) : ProbeResult.Pass("Clock offset"))
                        .With("local utc", DateTimeOffset.UtcNow.ToString("u"))
                        .With("server utc", dateHeader.Value.ToString("u"))
                        .With("offset", $"{offset.TotalSeconds:F1} s");
                    // The Fail result is created with a null action and gets its text here.
                    if (result.Status == ProbeStatus.Fail)
                        result.Action = "System clock is more than two minutes out. Certificate validation and token expiry will fail. Enable automatic time synchronisation.";
                    return result;
                }
            }
            catch (Exception e)
            {
                return ProbeResult.Skip("Clock offset", "could not reach a time source: " + e.Message);
            }
        }

        private static string IsElevated()
        {
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
                    {
                        var principal = new System.Security.Principal.WindowsPrincipal(identity);
                        return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator) ? "yes" : "no";
                    }
                }
                // Off Windows, only a user named root counts as elevated; any other account shows
                // "no".
                return Environment.UserName == "root" ? "yes" : "no";
            }
            catch { return "unknown"; }
        }
    }
}
