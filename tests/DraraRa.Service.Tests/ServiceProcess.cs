using System.Diagnostics;

namespace DraraRa.Service.Tests;

/// <summary>
/// Runs the built service (003's output folder, as the README says) with a temporary HOME and a
/// recording xdg-open first on PATH.
/// </summary>
public sealed class ServiceProcess : IDisposable
{
    /// <summary>
    /// Each instance gets its own temporary HOME. Tests can then run side by side without sharing
    /// settings, database or logs.
    /// </summary>
    public string Home { get; } = Directory.CreateTempSubdirectory("drarara-home-").FullName;
    public string OpenedLog => Path.Combine(Home, "xdg-open.log");
    public string AppData => Path.Combine(Home, ".config", "DraraRa");

    public static string OutputDir
    {
        get
        {
            // tests/DraraRa.Service.Tests/bin/{Configuration}/net10.0/
            var testBin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
            var configuration = testBin.Parent!.Name;
            // Five levels up from net10.0 are {Configuration}, bin, DraraRa.Service.Tests, tests
            // and then the root. The service must be built in the same configuration as the tests.
            var root = testBin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
            return Path.Combine(root, "003_DraraRaService", "bin", configuration, "net10.0");
        }
    }

    public ServiceProcess()
    {
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        var bin = Directory.CreateDirectory(Path.Combine(Home, "bin")).FullName;
        var script = Path.Combine(bin, "xdg-open");
        // The log path is fixed when the script is written. Every call the service makes to
        // xdg-open appends its arguments there, and Opened reads them back.
        File.WriteAllText(script, $"#!/bin/sh\necho \"$@\" >> \"{OpenedLog}\"\n");
        // Without the execute bit, the PATH lookup would not run the script.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public Process Start(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = OutputDir, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add("DraraRa.Service.dll");
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["HOME"] = Home;
        // With these variables removed, the service takes its config and documents folders from
        // HOME rather than from the caller's environment.
        info.Environment.Remove("XDG_CONFIG_HOME");
        info.Environment.Remove("XDG_DOCUMENTS_DIR");
        // The ':' separator makes this Unix-only. The recording script must come before any real
        // xdg-open.
        info.Environment["PATH"] = Path.Combine(Home, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        var process = Process.Start(info)!;
        // Both streams are read and thrown away so that a full pipe buffer cannot block the child.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>Runs an option to its end and returns the exit code.</summary>
    public int Run(params string[] args)
    {
        using var process = Start(args);
        Assert.True(process.WaitForExit(60_000), "the option did not end within a minute");
        return process.ExitCode;
    }

    /// <summary>What xdg-open was given (it runs after the service has exited).</summary>
    public string Opened()
    {
        // The service exits before xdg-open writes, so this polls up to 50 × 100 ms = 5 s. It
        // gives null if nothing was recorded.
        for (var i = 0; i < 50 && !File.Exists(OpenedLog); i++) Thread.Sleep(100);
        return File.Exists(OpenedLog) ? File.ReadAllText(OpenedLog).Trim() : null;
    }

    public void Dispose()
    {
        // IOException is ignored so that a folder still held by an exiting process does not fail
        // the test.
        try { Directory.Delete(Home, true); } catch (IOException) { }
    }
}
