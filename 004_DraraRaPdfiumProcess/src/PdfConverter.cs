using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace DraraRa.Pdfium.Process;

/// <summary>
/// Options for PDF conversion.
/// </summary>
public class PdfConversionOptions
{
    /// <summary>
    /// DPI for rendering (default: 150)
    /// </summary>
    public int Dpi { get; set; } = 150;

    /// <summary>
    /// Maximum width in pixels, preserves aspect ratio (default: 2000, set to 0 for unlimited)
    /// </summary>
    public int MaxWidth { get; set; } = 2000;

    /// <summary>
    /// Extract embedded metadata from each rendered page
    /// </summary>
    public bool ExtractMetadata { get; set; }

    /// <summary>
    /// Extract metadata only without rendering pages
    /// </summary>
    public bool MetadataOnly { get; set; }

    /// <summary>
    /// Extract metadata from a specific 0-indexed page only (-1 for all pages)
    /// </summary>
    public int MetadataPage { get; set; } = -1;

    /// <summary>
    /// Timeout for the conversion process (default: 5 minutes)
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(5);
}

/// <summary>
/// Result of a PDF conversion operation.
/// </summary>
public class PdfConversionResult
{
    /// <summary>
    /// True if the conversion completed successfully.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Number of pages converted.
    /// </summary>
    public int PageCount { get; set; }

    /// <summary>
    /// Paths to the generated output files.
    /// </summary>
    public IReadOnlyList<string> OutputFiles { get; set; } = [];

    /// <summary>
    /// Error message if conversion failed.
    /// </summary>
    public string? Error { get; set; }

    /// <summary>
    /// Exit code from the native process.
    /// </summary>
    public int ExitCode { get; set; }

    /// <summary>
    /// Standard output from the native process (for debugging).
    /// </summary>
    public string? StandardOutput { get; set; }

    /// <summary>
    /// Standard error from the native process (for debugging).
    /// </summary>
    public string? StandardError { get; set; }

    /// <summary>
    /// Duration of the conversion.
    /// </summary>
    public TimeSpan Duration { get; set; }

    /// <summary>
    /// True if the process timed out.
    /// </summary>
    public bool TimedOut { get; set; }

    /// <summary>
    /// Embedded metadata extracted from each page (empty if --meta not used).
    /// </summary>
    public IReadOnlyList<IReadOnlyDictionary<string, string>> PageMetadata { get; set; } = [];
}

/// <summary>
/// Runs PDF to PNG conversion using the native PDFium process.
/// </summary>
public class PdfConverter
{
    /// <summary>
    /// Converts a PDF to PNG files asynchronously.
    /// </summary>
    /// <param name="inputPath">Path to the input PDF file.</param>
    /// <param name="outputPathTemplate">
    /// Output path template. Use {n} placeholder for page number (1-indexed).
    /// Example: "output_{n}.png" → output_1.png, output_2.png, ...
    /// </param>
    /// <param name="options">Conversion options.</param>
    /// <returns>Result of the conversion.</returns>
    public async Task<PdfConversionResult> ConvertAsync(string inputPath, string outputPathTemplate, PdfConversionOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Null options fall back to the defaults: 150 DPI, a 2000 pixel width cap, a five minute
        // timeout and no metadata.
        options ??= new PdfConversionOptions();
        // Disposing the handler kills the process if it is still running, so an exception thrown
        // while waiting leaves no converter process behind.
        using var handler = StartConversion(inputPath, outputPathTemplate, options);
        return await handler.WaitForExitAsync(options.Timeout, cancellationToken);
    }

    /// <summary>
    /// Extracts only the metadata from a PDF without rendering any pages.
    /// </summary>
    /// <param name="inputPath">Path to the input PDF file.</param>
    /// <param name="page">
    /// Extract from a specific 0-indexed page only. Use -1 for all pages (default).
    /// </param>
    /// <param name="timeout">Timeout for the operation. Null for default (1 minute).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Result with PageMetadata populated.</returns>
    public async Task<PdfConversionResult> ExtractMetadataAsync(string inputPath, int page = -1, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        // Both metadata flags are set, but StartConversion only looks at MetadataOnly here, so no
        // output template, DPI or width is passed and the empty template is never sent.
        var options = new PdfConversionOptions { MetadataOnly = true, ExtractMetadata = true, MetadataPage = page, Timeout = timeout ?? TimeSpan.FromMinutes(1) };
        using var handler = StartConversion(inputPath, "", options);
        return await handler.WaitForExitAsync(options.Timeout, cancellationToken);
    }

    /// <summary>
    /// Starts a PDF conversion process without waiting for completion.
    /// </summary>
    /// <param name="inputPath">Path to the input PDF file.</param>
    /// <param name="outputPathTemplate">Output path template with {n} for page number.</param>
    /// <param name="options">Conversion options.</param>
    /// <returns>A ProcessHandler for monitoring and control.</returns>
    public ProcessHandler StartConversion(string inputPath, string outputPathTemplate, PdfConversionOptions? options = null)
    {
        options ??= new PdfConversionOptions();

        var execPath = GetExecutablePath();

        // ArgumentList hands each entry to the process as its own argument, so paths with spaces
        // need no quoting.
        var args = new List<string> { "--input", Path.GetFullPath(inputPath) };
        if (options.MetadataOnly)
        {
            args.Add("--metadata-only");
        }
        else
        {
            args.Add("--output");
            args.Add(Path.GetFullPath(outputPathTemplate));
            args.Add("--dpi");
            args.Add($"{options.Dpi}");
            args.Add("--max-width");
            args.Add($"{options.MaxWidth}");
            if (options.ExtractMetadata)
            {
                args.Add("--metadata");
            }
        }
        // The page filter is added in both modes, so it also limits metadata gathered during a
        // full render. Any negative value means all pages.
        if (options.MetadataPage >= 0)
        {
            args.Add("--metadata-page");
            args.Add($"{options.MetadataPage}");
        }

        // The temp directory becomes the working directory; the input path and output template
        // were made full above, so relative ones resolve against the caller's current directory.
        var workingDir = Path.GetTempPath();

        var startInfo = new ProcessStartInfo
        {
            FileName = execPath,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
            CreateNoWindow = true,
            WorkingDirectory = workingDir
        };
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        // Start is called here, but output redirection is read only once ProcessHandler begins its
        // asynchronous reads. If the constructor is skipped, a full pipe can stall the converter.
        var process = new System.Diagnostics.Process { StartInfo = startInfo };
        process.Start();

        return new ProcessHandler(process);
    }

    /// <summary>
    /// Builds every candidate path in a fixed order and returns the first one that exists. The
    /// order is what decides between copies when more than one is installed.
    /// </summary>
    private static string GetExecutablePath()
    {
        string execName;
        var runtimePaths = new List<string>();

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            execName = "pdfium-converter.exe";
            runtimePaths.Add(Path.Combine("runtimes", "win-x64", "native"));
            // A 32-bit process on Windows still tries win-x64 first and falls back to win-x86
            // after it.
            if (RuntimeInformation.ProcessArchitecture == Architecture.X86)
            {
                runtimePaths.Add(Path.Combine("runtimes", "win-x86", "native"));
            }
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            execName = "pdfium-converter";
            runtimePaths.Add(Path.Combine("runtimes", "linux-x64", "native"));
            runtimePaths.Add(Path.Combine("runtimes", "linux-musl-x64", "native"));
            runtimePaths.Add(Path.Combine("runtimes", "linux", "native"));
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            execName = "pdfium-converter";
            // On Apple silicon the osx-x64 build stays as a fallback after osx-arm64. The generic
            // osx folder is tried last on both architectures.
            if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
            {
                runtimePaths.Add(Path.Combine("runtimes", "osx-arm64", "native"));
                runtimePaths.Add(Path.Combine("runtimes", "osx-x64", "native"));
            }
            else
            {
                runtimePaths.Add(Path.Combine("runtimes", "osx-x64", "native"));
            }
            runtimePaths.Add(Path.Combine("runtimes", "osx", "native"));
        }
        else
        {
            throw new PlatformNotSupportedException("Only Windows, Linux, and macOS are supported.");
        }

        // Search bases in priority order: application base, this assembly's folder, the entry
        // assembly's folder, then the current directory.
        var searchBases = new List<string> { AppDomain.CurrentDomain.BaseDirectory };

        // Location is empty for single-file published apps, so those bases are skipped instead of
        // combining with an empty directory.
        var assemblyLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
        if (!string.IsNullOrEmpty(assemblyLocation))
        {
            var assemblyDir = Path.GetDirectoryName(assemblyLocation);
            if (!string.IsNullOrEmpty(assemblyDir))
            {
                searchBases.Add(assemblyDir);
            }
        }

        var entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
        if (entryAssembly != null)
        {
            var entryLocation = entryAssembly.Location;
            if (!string.IsNullOrEmpty(entryLocation))
            {
                var entryDir = Path.GetDirectoryName(entryLocation);
                if (!string.IsNullOrEmpty(entryDir))
                {
                    searchBases.Add(entryDir);
                }
            }
        }

        searchBases.Add(Environment.CurrentDirectory);

        var searchPaths = new List<string>();
        // Distinct drops bases that point to the same folder, for example when the app base and
        // assembly folder match. Differences in case or a trailing separator are not collapsed.
        foreach (var basePath in searchBases.Distinct())
        {
            if (!string.IsNullOrEmpty(basePath))
            {
                // Within each base the order is: the base itself, the runtimes subfolders, bin,
                // bin plus the runtimes subfolders, and then the parent's runtimes and
                // bin/runtimes.
                searchPaths.Add(Path.Combine(basePath, execName));

                foreach (var rp in runtimePaths)
                {
                    searchPaths.Add(Path.Combine(basePath, rp, execName));
                }

                searchPaths.Add(Path.Combine(basePath, "bin", execName));
                foreach (var rp in runtimePaths)
                {
                    searchPaths.Add(Path.Combine(basePath, "bin", rp, execName));
                }

                // For a base ending in a separator, such as "/app/bin/", GetDirectoryName gives
                // "/app/bin" and not "/app", so the parent step looks inside the same folder.
                var parent = Path.GetDirectoryName(basePath);
                if (!string.IsNullOrEmpty(parent))
                {
                    foreach (var rp in runtimePaths)
                    {
                        searchPaths.Add(Path.Combine(parent, rp, execName));
                        searchPaths.Add(Path.Combine(parent, "bin", rp, execName));
                    }
                }
            }
        }

        foreach (var path in searchPaths)
        {
            if (File.Exists(path))
            {
                return Path.GetFullPath(path);
            }
        }

        // Distinct keeps the error message short when several bases produce the same candidate.
        throw new FileNotFoundException($"Could not find pdfium-converter executable. Searched in:\n{string.Join("\n", searchPaths.Distinct())}");
    }

    /// <summary>
    /// Case-insensitive matching lets "success", "pages" or "pageMetadata" from the converter bind
    /// to these PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private class ConverterOutput
    {
        public bool Success { get; set; }
        public int Code { get; set; }
        public int Pages { get; set; }
        public string[]? Files { get; set; }
        public string? Error { get; set; }
        public Dictionary<string, string>[]? PageMetadata { get; set; }
    }

    /// <summary>
    /// Any JSON object on stdout is taken as the outcome, even if the exit code is non-zero. Only
    /// empty output, invalid JSON or a literal null leads to the generic failure below.
    /// </summary>
    internal static PdfConversionResult ParseResult(string stdout, string stderr, int exitCode, TimeSpan duration)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(stdout))
            {
                // Trim removes the trailing newline added by line-based capture. Stdout must hold
                // exactly one JSON value, so extra log lines cause a JsonException.
                var output = JsonSerializer.Deserialize<ConverterOutput>(stdout.Trim(), JsonOptions);
                if (output != null)
                {
                    // A null entry in the metadata array becomes an empty dictionary, so the page
                    // positions still match the indexes.
                    var pageMetadata = output.PageMetadata?.Select(m => (IReadOnlyDictionary<string, string>)(m ?? []))
                                  .ToArray() ?? [];
                    return new PdfConversionResult
                    {
                        Success = output.Success,
                        PageCount = output.Pages,
                        OutputFiles = output.Files ?? [],
                        Error = output.Error,
                        ExitCode = exitCode,
                        StandardOutput = stdout,
                        StandardError = stderr,
                        Duration = duration,
                        PageMetadata = pageMetadata
                    };
                }
            }
        }
        catch (JsonException)
        {
            // Failed to parse JSON, fall through to generic error
        }

        // The error text prefers stderr. When stderr is blank it uses the raw stdout, which may be
        // null or empty, and PageCount stays 0.
        return new PdfConversionResult
        {
            Success = false,
            Error = !string.IsNullOrWhiteSpace(stderr) ? stderr : stdout,
            ExitCode = exitCode,
            StandardOutput = stdout,
            StandardError = stderr,
            Duration = duration
        };
    }
}
