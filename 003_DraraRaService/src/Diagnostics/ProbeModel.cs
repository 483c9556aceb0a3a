using System.Collections.Generic;
using System.Threading.Tasks;

namespace DraraRa.Service.Diagnostics
{
    /// <summary>
    /// One section of the diagnostic report. Probes run in the order of their Number.
    /// </summary>
    internal interface IProbe
    {
        /// <summary>
        /// Orders the sections and heads them as "== Number. Name ==".
        /// </summary>
        int Number { get; }
        string Name { get; }
        /// <summary>Number of progress reports the probe makes.</summary>
        int StepCount { get; }
        /// <summary>
        /// Exceptions thrown here are caught by the entry point and become a Fail result.
        /// </summary>
        Task<ProbeSection> RunAsync(DiagnosticContext ctx);
    }

    internal enum ProbeStatus
    {
        Info,
        Pass,
        Warn,
        Fail,
        Skip
    }

    internal sealed class ProbeSection
    {
        public ProbeSection(int number, string name)
        {
            Number = number;
            Name = name;
        }

        public int Number { get; }
        public string Name { get; }
        public List<ProbeResult> Results { get; } = new List<ProbeResult>();
    }

    /// <summary>
    /// A single check: its status, what to do about it, and detail lines.
    /// </summary>
    internal sealed class ProbeResult
    {
        private ProbeResult(string name, ProbeStatus status, string action)
        {
            Name = name;
            Status = status;
            Action = action;
        }

        public string Name { get; }
        /// <summary>
        /// Status and Action are settable, so a probe can change a result after creating it.
        /// </summary>
        public ProbeStatus Status { get; set; }
        public string Action { get; set; }
        public List<string> Details { get; } = new List<string>();

        /// <summary>
        /// Info and Pass carry no action, while Warn and Fail take one. Skip puts its reason in
        /// Details as "skipped: reason", not in Action.
        /// </summary>
        public static ProbeResult Info(string name) => new ProbeResult(name, ProbeStatus.Info, null);
        public static ProbeResult Pass(string name) => new ProbeResult(name, ProbeStatus.Pass, null);
        public static ProbeResult Warn(string name, string action) => new ProbeResult(name, ProbeStatus.Warn, action);
        public static ProbeResult Fail(string name, string action) => new ProbeResult(name, ProbeStatus.Fail, action);
        public static ProbeResult Skip(string name, string reason) => new ProbeResult(name, ProbeStatus.Skip, null).With("skipped", reason);

        /// <summary>
        /// Returns this, so calls chain. Each call adds one "key: value" line in call order.
        /// </summary>
        public ProbeResult With(string key, object value)
        {
            Details.Add($"{key}: {value}");
            return this;
        }

        /// <summary>
        /// Adds the line as given, without a key.
        /// </summary>
        public ProbeResult With(string line)
        {
            Details.Add(line);
            return this;
        }
    }
}
