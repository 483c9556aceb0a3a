using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace DraraRa.Pdfium.Process;

/// <summary>
/// Provides access to a running PDF conversion process with control and monitoring capabilities.
/// </summary>
public class ProcessHandler : IDisposable
{
    private readonly System.Diagnostics.Process _process;
    private readonly TaskCompletionSource<PdfConversionResult> _completionSource;
    private readonly StringBuilder _stdout = new();
    private readonly StringBuilder _stderr = new();
    private readonly Stopwatch _stopwatch;
    private bool _disposed;

    internal ProcessHandler(System.Diagnostics.Process process)
    {
        _process = process;
        // The completion source is never completed in this class. Results come only from
        // WaitForExitAsync.
        _completionSource = new TaskCompletionSource<PdfConversionResult>();
        _stopwatch = Stopwatch.StartNew();

        // Output events run on thread-pool threads, and the StringBuilders are read only after the
        // process exits and both output streams have ended.
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null) _stdout.AppendLine(e.Data);
        };
        _process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null) _stderr.AppendLine(e.Data);
        };

        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>
    /// Gets the underlying Process object.
    /// </summary>
    public System.Diagnostics.Process Process => _process;

    /// <summary>
    /// Gets the working set memory usage of the process in bytes.
    /// </summary>
    public long WorkingSet64
    {
        get
        {
            // Refresh is needed because Process caches these values. Once the process has exited
            // or been disposed, the getters return 0 instead of throwing.
            try { _process.Refresh(); return _process.WorkingSet64; }
            catch { return 0; }
        }
    }

    /// <summary>
    /// Gets the total processor time used by the process.
    /// </summary>
    public TimeSpan TotalProcessorTime
    {
        get
        {
            try { _process.Refresh(); return _process.TotalProcessorTime; }
            catch { return TimeSpan.Zero; }
        }
    }

    /// <summary>
    /// Gets whether the process has exited.
    /// </summary>
    public bool HasExited
    {
        // Treats an unqueryable process, such as one that was disposed or never started, as
        // exited.
        get { try { return _process.HasExited; } catch { return true; } }
    }

    /// <summary>
    /// Waits for the process to complete without a timeout.
    /// </summary>
    public async Task<PdfConversionResult> WaitForExitAsync(CancellationToken cancellationToken = default)
    {
        return await WaitForExitAsync(Timeout.InfiniteTimeSpan, cancellationToken);
    }

    /// <summary>
    /// Waits for the process to complete with the specified timeout.
    /// </summary>
    public async Task<PdfConversionResult> WaitForExitAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var timedOut = false;
        try
        {
            // An infinite timespan (-1 ms) is accepted and never fires. A negative value other
            // than that throws ArgumentOutOfRangeException here.
            using var timeoutCts = new CancellationTokenSource(timeout);
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
            try
            {
                await _process.WaitForExitAsync(linkedCts.Token);
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                timedOut = true;
                Kill();
            }
        }
        catch (OperationCanceledException)
        {
            Kill();
            throw;
        }
        _stopwatch.Stop();

        // WaitForExitAsync with a token does not wait for the end-of-stream events; WaitForExit()
        // without a timeout does, so no output event runs while the buffers are read.
        _process.WaitForExit();

        var stdoutStr = _stdout.ToString();
        var stderrStr = _stderr.ToString();

        if (timedOut)
        {
            // ExitCode -1 is a fixed value here and is not read from the process, which was killed
            // and may not report a code.
            return new PdfConversionResult
            {
                Success = false,
                Error = "Conversion timed out",
                ExitCode = -1,
                StandardOutput = stdoutStr,
                StandardError = stderrStr,
                Duration = _stopwatch.Elapsed,
                TimedOut = true
            };
        }

        return PdfConverter.ParseResult(stdoutStr, stderrStr, _process.ExitCode, _stopwatch.Elapsed);
    }

    /// <summary>
    /// Forcibly terminates the running process.
    /// </summary>
    public void Kill()
    {
        try
        {
            if (!_process.HasExited)
            {
                // Kill ends only the converter process and not any children it starts.
                _process.Kill();
            }
        }
        catch
        {
            // Process might have already exited
        }
    }

    public void Dispose()
    {
        // Dispose runs only once. Disposing always kills a process that is still running, so
        // callers must finish waiting before they dispose.
        if (_disposed) return;
        _disposed = true;

        Kill();
        _process.Dispose();
    }
}
