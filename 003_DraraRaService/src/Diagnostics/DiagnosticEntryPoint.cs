using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DraraRa.Service.Diagnostics.Probes;

namespace DraraRa.Service.Diagnostics
{
    /// <summary>
    /// Handles the diagnostics switch before anything else runs: no host, no mutex, no configuration.
    /// Usage: --diagnostics [--exclusive] [--no-listing]
    /// </summary>
    public static class DiagnosticEntryPoint
    {
        public const string Switch = "--diagnostics";
        private const string ExclusiveSwitch = "--exclusive";
        private const string NoListingSwitch = "--no-listing";

        private static readonly IProbe[] Probes = { new HostProbe(), new FileSystemProbe() };

        /// <summary>
        /// Returns false when the arguments do not ask for diagnostics; otherwise runs every probe,
        /// writes the report and returns true.
        /// </summary>
        public static async Task<bool> TryHandleAsync(string[] args)
        {
            // The switch may appear anywhere in args, in any case. Without it the caller goes on
            // to start normally.
            if (args == null || !args.Any(a => string.Equals(a, Switch, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            // Any other arguments are ignored here.
            var options = new DiagnosticContext.DiagnosticOptions
            {
                Exclusive = args.Any(a => string.Equals(a, ExclusiveSwitch, StringComparison.OrdinalIgnoreCase)),
                NoListing = args.Any(a => string.Equals(a, NoListingSwitch, StringComparison.OrdinalIgnoreCase))
            };

            // Sorted by Number, so report sections follow their numbers whatever the order of the
            // Probes array.
            var probes = Probes.OrderBy(p => p.Number).ToList();
            // The denominator of the progress lines: two probes declaring 3 and 4 steps give [1/7]
            // up to [7/7].
            var total = probes.Sum(p => p.StepCount);
            var step = 0;
            var progress = new SynchronousProgress(message =>
            {
                step++;
                // Clamped, so a probe that reports more often than its StepCount shows [7/7] again
                // rather than [8/7].
                Console.WriteLine($"[{Math.Min(step, total)}/{total}] {message}");
            });
            var ctx = DiagnosticContext.Create(options, progress);

            var report = new StringBuilder();
            report.AppendLine("DraraRa Sync diagnostics");
            report.AppendLine($"created: {DateTimeOffset.Now:u}");
            report.AppendLine($"options: exclusive={options.Exclusive}, no listing={options.NoListing}");
            report.AppendLine();

            foreach (var probe in probes)
            {
                ProbeSection section;
                try
                {
                    section = await probe.RunAsync(ctx).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // One failing probe must not stop the others.
                    section = new ProbeSection(probe.Number, probe.Name);
                    // A failed probe still gets its own numbered section, holding one Fail result
                    // with the exception type and message.
                    section.Results.Add(ProbeResult.Fail(probe.Name, "The probe itself failed.").With("error", e.GetType().Name + ": " + e.Message));
                }
                Write(report, section);
            }

            // The report is written only after every probe has finished.
            var path = WriteReport(ctx, report.ToString());
            Console.WriteLine($"Diagnostic report written to {path}");
            Console.WriteLine("Attach this file when you contact support.");
            return true;
        }

        private static void Write(StringBuilder report, ProbeSection section)
        {
            report.AppendLine($"== {section.Number}. {section.Name} ==");
            foreach (var result in section.Results)
            {
                // The status is upper-cased, for example [WARN].
                report.AppendLine($"[{result.Status.ToString().ToUpperInvariant()}] {result.Name}");
                if (!string.IsNullOrEmpty(result.Action))
                    report.AppendLine($"    action: {result.Action}");
                foreach (var line in result.Details)
                    report.AppendLine($"    {line}");
            }
            report.AppendLine();
        }

        private static string WriteReport(DiagnosticContext ctx, string text)
        {
            // Local time to the second: two runs in the same second overwrite each other's file.
            var name = $"diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.txt";
            // The logs folder first, then the system temp folder. If both fail, the whole report
            // goes to the console instead.
            foreach (var dir in new[] { ctx.LogsDir, Path.GetTempPath() })
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    var path = Path.Combine(dir, name);
                    File.WriteAllText(path, text);
                    return path;
                }
                catch (Exception)
                {
                    // try the next place
                }
            }
            Console.WriteLine(text);
            return "(console)";
        }

        /// <summary>Reports on the calling thread, so progress lines stay in order.</summary>
        private sealed class SynchronousProgress : IProgress<string>
        {
            private readonly Action<string> handler;
            public SynchronousProgress(Action<string> handler) { this.handler = handler; }
            public void Report(string value) => handler(value);
        }
    }
}
