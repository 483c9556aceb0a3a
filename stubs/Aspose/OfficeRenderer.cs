// Shared by the Aspose.Words, Aspose.Cells and Aspose.Slides stand-ins (Aspose's own Office
// rendering is not available here): LibreOffice in headless mode turns a document into PDF (or
// another format), the pdfium-converter through 004's PdfConverter renders the PDF pages and
// Magick.NET encodes them.
using System.Diagnostics;
using DraraRa.Pdfium.Process;
using ImageMagick;

namespace Aspose
{
    /// <summary>
    /// A work folder of its own for one document; deleted on Dispose or when collected.
    /// </summary>
    internal sealed class OfficeRenderer : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);
        private static readonly PdfConverter Converter = new PdfConverter();

        private readonly string folder = Path.Combine(Path.GetTempPath(), "aspose-office-" + Guid.NewGuid().ToString("N"));
        private readonly Dictionary<(string, int), IReadOnlyList<string>> renders = new();

        internal OfficeRenderer()
        {
            Directory.CreateDirectory(folder);
        }

        ~OfficeRenderer() => Dispose();

        internal string Folder => folder;

        /// <summary>
        /// Converts the sources with one soffice run (a profile folder of its own, killed after the
        /// timeout) and returns the outputs in the order of the sources. A source LibreOffice
        /// cannot load throws.
        /// </summary>
        internal IReadOnlyList<string> Convert(string format, params string[] sources)
        {
            var run = Guid.NewGuid().ToString("N");
            var outDir = Directory.CreateDirectory(Path.Combine(folder, "out-" + run)).FullName;
            var profile = Path.Combine(folder, "profile-" + run);
            var startInfo = new ProcessStartInfo("soffice")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };
            foreach (var arg in new[] { "-env:UserInstallation=" + new Uri(profile).AbsoluteUri, "--headless", "--norestore",
                         "--convert-to", format, "--outdir", outDir })
                startInfo.ArgumentList.Add(arg);
            foreach (var source in sources) startInfo.ArgumentList.Add(Path.GetFullPath(source));

            string error;
            using (var process = Process.Start(startInfo))
            {
                process.StandardInput.Close();
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(Timeout))
                {
                    process.Kill(true);
                    process.WaitForExit();
                    throw new TimeoutException($"LibreOffice did not convert {string.Join(", ", sources.Select(Path.GetFileName))} within {Timeout}.");
                }
                error = (stderr.Result + stdout.Result).Trim();
            }
            if (Directory.Exists(profile)) Directory.Delete(profile, true);

            var extension = "." + format.Split(':')[0];
            var outputs = sources.Select(s => Path.Combine(outDir, Path.GetFileNameWithoutExtension(s) + extension)).ToList();
            var missing = outputs.FindIndex(o => !File.Exists(o));
            if (missing >= 0)
                throw new InvalidDataException($"LibreOffice cannot load {Path.GetFileName(sources[missing])}: {error}");
            return outputs;
        }

        internal static int PageCount(string pdf)
        {
            var result = Converter.ExtractMetadataAsync(pdf).GetAwaiter().GetResult();
            if (!result.Success)
                throw new InvalidDataException($"Cannot open {pdf}: {result.Error}");
            return result.PageCount;
        }

        /// <summary>
        /// PNG of the zero-based page at the given resolution, full size; all pages are rendered
        /// once per resolution.
        /// </summary>
        internal string Render(string pdf, int page, int dpi)
        {
            if (!renders.TryGetValue((pdf, dpi), out var files))
            {
                var target = Directory.CreateDirectory(Path.Combine(folder, $"render-{Guid.NewGuid():N}")).FullName;
                var result = Converter.ConvertAsync(pdf, Path.Combine(target, "page_{n}.png"),
                    new PdfConversionOptions { Dpi = dpi, MaxWidth = 0 }).GetAwaiter().GetResult();
                if (!result.Success)
                    throw new InvalidDataException($"Cannot render {pdf}: {result.Error}");
                renders[(pdf, dpi)] = files = result.OutputFiles;
            }
            return page >= 0 && page < files.Count
                ? files[page]
                : throw new ArgumentOutOfRangeException(nameof(page), $"Page {page} does not exist (0..{files.Count - 1}).");
        }

        /// <summary>
        /// The rendered page on white, at the given resolution.
        /// </summary>
        internal MagickImage Image(string pdf, int page, int dpi)
        {
            var image = new MagickImage(Render(pdf, page, dpi));
            image.BackgroundColor = MagickColors.White;
            image.Alpha(AlphaOption.Remove);
            image.Density = new Density(dpi, dpi);
            return image;
        }

        public void Dispose()
        {
            try
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
            GC.SuppressFinalize(this);
        }
    }
}
