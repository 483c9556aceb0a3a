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
    /// A PDF made from an Office document, kept in memory with the pages rendered so far; work
    /// files live in temporary folders only while a step runs.
    /// </summary>
    internal sealed class OfficeRenderer
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);
        private static readonly PdfConverter Converter = new PdfConverter();

        private readonly Dictionary<int, IReadOnlyList<byte[]>> renders = new();

        internal OfficeRenderer(byte[] pdf)
        {
            Pdf = pdf;
            using var folder = new TempFolder();
            var result = Converter.ExtractMetadataAsync(folder.Write("document.pdf", pdf)).GetAwaiter().GetResult();
            if (!result.Success)
                throw new InvalidDataException($"Cannot open the PDF LibreOffice made: {result.Error}");
            PageCount = result.PageCount;
        }

        /// <summary>
        /// Loads the document; a file LibreOffice cannot open throws.
        /// </summary>
        internal static OfficeRenderer FromDocument(string source) => new OfficeRenderer(Convert("pdf", source)[0]);

        internal byte[] Pdf { get; }
        internal int PageCount { get; }

        /// <summary>
        /// Converts the sources with one soffice run (a profile folder of its own, killed after the
        /// timeout) and returns the outputs in the order of the sources. A source LibreOffice
        /// cannot load throws.
        /// </summary>
        internal static IReadOnlyList<byte[]> Convert(string format, params string[] sources)
        {
            using var folder = new TempFolder();
            var outDir = Directory.CreateDirectory(Path.Combine(folder.Path, "out")).FullName;
            var startInfo = new ProcessStartInfo("soffice")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };
            foreach (var arg in new[] { "-env:UserInstallation=" + new Uri(Path.Combine(folder.Path, "profile")).AbsoluteUri,
                         "--headless", "--norestore", "--convert-to", format, "--outdir", outDir })
                startInfo.ArgumentList.Add(arg);
            foreach (var source in sources) startInfo.ArgumentList.Add(Path.GetFullPath(source));

            string messages;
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
                messages = (stderr.Result + stdout.Result).Trim();
            }

            var extension = "." + format.Split(':')[0];
            return sources.Select(source =>
            {
                var output = Path.Combine(outDir, Path.GetFileNameWithoutExtension(source) + extension);
                return File.Exists(output)
                    ? File.ReadAllBytes(output)
                    : throw new InvalidDataException($"LibreOffice cannot load {Path.GetFileName(source)}: {messages}");
            }).ToList();
        }

        /// <summary>
        /// The zero-based page on white at the given resolution, full size; all pages are rendered
        /// once per resolution.
        /// </summary>
        internal MagickImage Image(int page, int dpi)
        {
            if (!renders.TryGetValue(dpi, out var pages))
            {
                using var folder = new TempFolder();
                var result = Converter.ConvertAsync(folder.Write("document.pdf", Pdf), Path.Combine(folder.Path, "page_{n}.png"),
                    new PdfConversionOptions { Dpi = dpi, MaxWidth = 0 }).GetAwaiter().GetResult();
                if (!result.Success)
                    throw new InvalidDataException($"Cannot render the PDF LibreOffice made: {result.Error}");
                renders[dpi] = pages = result.OutputFiles.Select(File.ReadAllBytes).ToList();
            }
            if (page < 0 || page >= pages.Count)
                throw new ArgumentOutOfRangeException(nameof(page), $"Page {page} does not exist (0..{pages.Count - 1}).");

            var image = new MagickImage(pages[page]);
            image.BackgroundColor = MagickColors.White;
            image.Alpha(AlphaOption.Remove);
            image.Density = new Density(dpi, dpi);
            return image;
        }

        internal sealed class TempFolder : IDisposable
        {
            internal string Path { get; } =
                Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "aspose-office-" + Guid.NewGuid().ToString("N"))).FullName;

            internal string Write(string name, byte[] content)
            {
                var file = System.IO.Path.Combine(Path, name);
                File.WriteAllBytes(file, content);
                return file;
            }

            public void Dispose() => Directory.Delete(Path, true);
        }
    }
}
