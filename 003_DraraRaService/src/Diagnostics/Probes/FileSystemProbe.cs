/*
 * Runs a fixed sequence of local checks and gathers their results into one ProbeSection. The
 * checks are write access for each configured directory, deep-path creation under the logs
 * directory, a read-only look at the SQLite database, other running service processes, the fixed
 * TCP ports, and optionally a listing of the working directory. RunAsync reports one progress step
 * before each of the five main groups, and the listing, when enabled, runs after the ports without
 * a step of its own. Each helper catches its own exceptions and turns them into a Pass, Warn,
 * Fail, Info or Skip result, so one failing check does not stop the rest. All work is synchronous,
 * and the returned task is already completed.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace DraraRa.Service.Diagnostics.Probes
{
    /// <summary>
    /// Every filesystem the service touches, and whether it can actually do so.
    /// </summary>
    internal sealed class FileSystemProbe : IProbe
    {
        /// <summary>
        /// Upper bound on file lines written by DirectoryListing; files past it are still counted
        /// and sized but not listed.
        /// </summary>
        private const int ListingCap = 5000;
        /// <summary>
        /// Each port yields one PortProbe result, checked in this order.
        /// </summary>
        private static readonly int[] Ports = { 55861, 55862 };

        public int Number { get { return 1; } }
        public string Name { get { return "Filesystem and local resources"; } }
        /// <summary>
        /// Equals the five ctx.Progress.Report calls in RunAsync; the optional directory listing
        /// adds no step.
        /// </summary>
        public int StepCount { get { return 5; } }

        public Task<ProbeSection> RunAsync(DiagnosticContext ctx)
        {
            var section = new ProbeSection(Number, Name);

            ctx.Progress.Report("Write access");
            // Config, logs and install are always yielded, even when empty, so WriteProbe can
            // report them as skipped.
            foreach (var target in Targets(ctx))
                section.Results.Add(WriteProbe(target.Item1, target.Item2));

            ctx.Progress.Report("Long path support");
            section.Results.Add(LongPathProbe(ctx));

            ctx.Progress.Report("Database");
            section.Results.Add(DatabaseProbe(ctx));

            ctx.Progress.Report("Service processes");
            section.Results.Add(ServiceProcesses());

            ctx.Progress.Report("Ports");
            foreach (var port in Ports)
                section.Results.Add(PortProbe(ctx, port));

            // The listing runs unless the NoListing option is set.
            if (!ctx.Options.NoListing)
                section.Results.Add(DirectoryListing(ctx));

            return Task.FromResult(section);
        }

        /// <summary>
        /// Working and temp directories are yielded only when set, so unset ones produce no result
        /// at all, unlike the first three.
        /// </summary>
        private static IEnumerable<System.Tuple<string, string>> Targets(DiagnosticContext ctx)
        {
            yield return System.Tuple.Create("config directory", ctx.ConfigDir);
            yield return System.Tuple.Create("logs directory", ctx.LogsDir);
            yield return System.Tuple.Create("install directory", ctx.InstallDir);
            if (!string.IsNullOrEmpty(ctx.WorkingDirectory))
                yield return System.Tuple.Create("working directory", ctx.WorkingDirectory);
            if (!string.IsNullOrEmpty(ctx.TempDirectory))
                yield return System.Tuple.Create("temp directory", ctx.TempDirectory);
        }

        private static ProbeResult WriteProbe(string label, string path)
        {
            if (string.IsNullOrEmpty(path))
                return ProbeResult.Skip("Write access - " + label, "not configured");

            // The probe file name is ".bpdiag-" plus the first eight hex digits of a fresh GUID,
            // so repeated runs do not collide with each other or with an existing file.
            string probe = Path.Combine(path, ".bpdiag-" + System.Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                // Creates the directory if it is missing, so a directory that does not exist yet
                // passes when the account is able to create it.
                Directory.CreateDirectory(path);
                File.WriteAllText(probe, "probe");
                string back = File.ReadAllText(probe);
                File.Delete(probe);

                // Comparing the read-back text catches a write that reports success but stores
                // something else; the file is already deleted by this point.
                if (back != "probe")
                    return ProbeResult.Fail("Write access - " + label,
                        "Wrote a file but read back different content. The volume may be failing.")
                        .With("path", path);

                return ProbeResult.Pass("Write access - " + label).With("path", path);
            }
            catch (System.Exception e)
            {
                // Removes a file left behind when the write succeeded but the read or delete
                // threw; errors from this cleanup are ignored so the original exception is the one
                // reported.
                try { if (File.Exists(probe)) File.Delete(probe); } catch {}
                return ProbeResult.Fail("Write access - " + label,
                    "Grant this account write access to the path, or point the setting elsewhere.")
                    .With("path", path)
                    .With("error", e.GetType().Name + ": " + e.Message);
            }
        }

        private static ProbeResult LongPathProbe(DiagnosticContext ctx)
        {
            // The synced folders the user chose can already be near the limit, and choosing one three
            // levels deeper is enough to hit it. Report now rather than as a stream of per-file errors
            // later.
            string probe = Path.Combine(ctx.LogsDir, new string('a', 120));
            // The nested path adds components of 120, 120 and 60 characters plus separators,
            // roughly 303 characters on top of LogsDir, so it is always past 260; with a
            // 40-character logs directory the tested length is about 343.
            string deep = Path.Combine(probe, new string('b', 120), new string('c', 60));
            try
            {
                Directory.CreateDirectory(deep);
                string file = Path.Combine(deep, "probe.txt");
                // Writing a file proves the deep directory is usable, not just creatable.
                File.WriteAllText(file, "x");
                File.Delete(file);
                return ProbeResult.Pass("Long path support").With("tested length", deep.Length);
            }
            catch (System.Exception e)
            {
                return ProbeResult.Warn("Long path support",
                    "Paths beyond 260 characters fail, so deeply nested synced folders will not sync. " +
                    "Enable LongPathsEnabled on Windows, or shorten the working directory.")
                    .With("tested length", deep.Length)
                    .With("error", e.GetType().Name);
            }
            finally
            {
                // Deleting the top 'a' directory recursively removes the 'b' and 'c' levels and
                // any leftover file, whether or not the test succeeded.
                try { if (Directory.Exists(probe)) Directory.Delete(probe, true); } catch {}
            }
        }

        private static ProbeResult DatabaseProbe(DiagnosticContext ctx)
        {
            string path = Path.Combine(ctx.ConfigDir, "db.sqlite");
            // A missing database is a Warn, not a Fail, because a fresh install has none until the
            // service first starts.
            if (!File.Exists(path))
                return ProbeResult.Warn("Database", "The service creates it on first start.").With("path", path);

            try
            {
                // Read-only so the diagnostic never writes to the live database.
                var conn = new SQLiteConnection("Data Source=" + path + ";Version=3;Read Only=True;");
                using (conn)
                {
                    conn.Open();
                    // Size is whole kilobytes by integer division, so a 1,536-byte file shows as 1
                    // KB.
                    var result = ProbeResult.Pass("Database")
                        .With("path", path)
                        .With("size", (new FileInfo(path).Length / 1024).ToString("N0") + " KB");

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA quick_check";
                        // quick_check is SQLite's lighter integrity check; ExecuteScalar returns
                        // its first row, which is "ok" for a healthy file.
                        result.With("integrity", cmd.ExecuteScalar());
                    }

                    // Table names only.
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' ORDER BY name";
                        var tables = new List<string>();
                        using (var reader = cmd.ExecuteReader())
                            while (reader.Read()) tables.Add(reader.GetString(0));
                        result.With("tables", string.Join(", ", tables));
                    }

                    // Setting keys only, never values.
                    try
                    {
                        // A missing Settings table or Key column throws here and is swallowed,
                        // leaving the result as Pass with no setting keys line.
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "SELECT DISTINCT Key FROM Settings ORDER BY Key";
                            var keys = new List<string>();
                            using (var reader = cmd.ExecuteReader())
                                while (reader.Read()) keys.Add(reader.GetString(0));
                            result.With("setting keys", string.Join(", ", keys));
                        }
                    }
                    catch { /* table layout varies by version */ }

                    return result;
                }
            }
            catch (System.Exception e) when (e is System.DllNotFoundException
                                          || e is System.TypeLoadException
                                          || e is System.BadImageFormatException
                                          || e is System.EntryPointNotFoundException)
            {
                string hint = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                        System.Runtime.InteropServices.OSPlatform.Windows)
                    ? "The native SQLite library could not be loaded. This usually means a missing Visual C++ " +
                      "runtime, or that SQLite.Interop.dll is absent from the install."
                    : "The native SQLite library could not be loaded on this platform. This is a packaging " +
                      "fault in the build rather than anything wrong with this machine - report it with this " +
                      "file attached.";
                // Platform, OS description and process architecture are attached because a native
                // library built for the wrong architecture is one source of
                // BadImageFormatException.
                return ProbeResult.Fail("Database", hint)
                    .With("path", path)
                    .With("platform", System.Runtime.InteropServices.RuntimeInformation.OSDescription)
                    .With("process arch", System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture)
                    .With("error", e.GetType().Name + ": " + e.Message);
            }
            catch (System.Exception e)
            {
                // Any other failure, such as a file rejected at Open, lands here.
                return ProbeResult.Fail("Database", "The database could not be opened read-only.")
                    .With("path", path).With("error", e.GetType().Name + ": " + e.Message);
            }
        }

        private static ProbeResult ServiceProcesses()
        {
            try
            {
                int mine = System.Diagnostics.Process.GetCurrentProcess().Id;
                // Matches by process name and drops the current process, so a diagnostic running
                // inside a service process does not count itself.
                var others = System.Diagnostics.Process.GetProcessesByName("DraraRa.Service")
                    .Where(p => p.Id != mine)
                    .ToList();

                if (others.Count == 0)
                    return ProbeResult.Info("Service processes").With("running", "none");

                // Zero others gives Info "none", exactly one gives Info with its details, and two
                // or more give a Warn.
                var result = others.Count > 1
                    ? ProbeResult.Warn("Service processes",
                        "More than one service instance is running. They contend for the database, the local " +
                        "ports and the notification pipe. Quit the tray app, end all service processes, relaunch.")
                    : ProbeResult.Info("Service processes");

                foreach (var p in others)
                {
                    try
                    {
                        // Start time and working set can throw for processes this account cannot
                        // inspect; the catch then records the pid alone, and finally disposes each
                        // Process either way.
                        result.With($"pid {p.Id} started {p.StartTime:u} working set {p.WorkingSet64 / 1024 / 1024:N0} MB");
                    }
                    catch { result.With($"pid {p.Id}"); }
                    finally { p.Dispose(); }
                }
                return result;
            }
            catch (System.Exception e)
            {
                // Failure to enumerate processes at all is a Skip rather than a Fail.
                return ProbeResult.Skip("Service processes", e.Message);
            }
        }

        private static ProbeResult PortProbe(DiagnosticContext ctx, int port)
        {
            string label = "Port " + port;
            bool listening = false;
            try
            {
                // Passive check that needs no bind; listening stays false if enumeration throws,
                // so false can also mean unknown.
                listening = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties()
                    .GetActiveTcpListeners().Any(e => e.Port == port);
            }
            catch { /* some sandboxes forbid enumerating listeners */ }

            // Binding while the service owns the port fails by definition, so the real test is only
            // meaningful in exclusive mode. Live runs still report whether something is listening.
            if (!ctx.Options.Exclusive)
            {
                return ProbeResult.Info(label)
                    .With("listening", listening)
                    .With("note", "run with the service stopped for a definitive bind test");
            }

            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return ProbeResult.Pass(label).With("bind", "succeeded on 127.0.0.1");
            }
            catch (SocketException se)
            {
                // SocketErrorCode together with the earlier listening flag separates a port held
                // by a process from one the OS refuses outright.
                return ProbeResult.Fail(label,
                    "The service cannot bind this port. If no process owns it, the port may fall inside a " +
                    "reserved range - check: netsh int ipv4 show excludedportrange protocol=tcp. " +
                    "Hyper-V, WSL and Docker reserve blocks that can swallow it.")
                    .With("bind", "failed")
                    .With("socket error", se.SocketErrorCode)
                    .With("still listening", listening);
            }
            catch (System.Exception e)
            {
                return ProbeResult.Fail(label, "Unexpected failure binding the port.")
                    .With("error", e.GetType().Name + ": " + e.Message);
            }
        }

        private static ProbeResult DirectoryListing(DiagnosticContext ctx)
        {
            // Skipped when the setting is empty or the directory does not exist.
            if (string.IsNullOrEmpty(ctx.WorkingDirectory) || !Directory.Exists(ctx.WorkingDirectory))
                return ProbeResult.Skip("Working directory listing", "not configured or missing");

            var result = ProbeResult.Info("Working directory listing").With("root", ctx.WorkingDirectory);
            long total = 0, bytes = 0;
            bool truncated = false;

            // Size, mtime and relative path only.
            try
            {
                // Enumerates lazily across all subdirectories; an exception mid-walk stops the
                // walk but keeps the lines and totals gathered so far.
                foreach (var file in Directory.EnumerateFiles(ctx.WorkingDirectory, "*", SearchOption.AllDirectories))
                {
                    total++;
                    FileInfo fi;
                    // A file whose info cannot be read is still counted in total and uses up a
                    // slot against ListingCap, but adds no bytes and no line.
                    try { fi = new FileInfo(file); bytes += fi.Length; } catch { continue; }

                    if (total <= ListingCap)
                    {
                        // Strips the root and any leading separators, so C:\work\a\b.txt under
                        // C:\work becomes a\b.txt; a path no longer than the root is shown whole.
                        string rel = file.Length > ctx.WorkingDirectory.Length
                            ? file.Substring(ctx.WorkingDirectory.Length).TrimStart('\\', '/')
                            : file;
                        // Each line holds the local last-write time, the size in bytes
                        // right-aligned in 12 columns, and the relative path.
                        result.With($"{fi.LastWriteTime:yyyy-MM-dd HH:mm}  {fi.Length,12:N0}  {rel}");
                    }
                    else { truncated = true; }
                }
            }
            catch (System.Exception e)
            {
                result.With("enumeration stopped: " + e.GetType().Name);
            }

            result.With($"total files", total.ToString("N0"));
            // Megabytes by integer division, so a total under 1 MB shows as 0 MB.
            result.With("total size", (bytes / 1024 / 1024).ToString("N0") + " MB");
            if (truncated)
                result.With($"[listing truncated at {ListingCap:N0} entries; {total - ListingCap:N0} more not shown]");

            return result;
        }
    }
}
