// Stands in for Aspose.Pdf (not served): documents are PDF files; page count, page pictures and
// the [Key : Value] tags of page text come from the pdfium-converter through 004's PdfConverter,
// SVG and other pictures become PDF through Magick.NET.
using System.Text.RegularExpressions;
using DraraRa.Pdfium.Process;
using ImageMagick;

namespace Aspose.Pdf
{
    public enum SaveFormat
    {
        Pdf
    }

    public class SvgLoadOptions
    {
        public enum ConversionEngines
        {
            EditorEngine,
            NewEngine
        }

        public ConversionEngines ConversionEngine { get; set; }
        public bool AdjustPageSize { get; set; }
    }

    public class Document : IDisposable
    {
        private readonly string workDir = Path.Combine(Path.GetTempPath(), "aspose-pdf-" + Guid.NewGuid().ToString("N"));
        private PageCollection pages;

        /// <summary>
        /// A PDF (or PDF-compatible AI) is used as it is; any other picture Magick.NET reads is
        /// turned into a one-page PDF first.
        /// </summary>
        public Document(string filename)
        {
            FilePath = IsPdf(filename) ? filename : ToPdf(filename);
        }

        public Document(string filename, SvgLoadOptions options)
        {
            // The options are ignored. Magick.NET converts the file whatever engine or page-size
            // setting is asked for, whereas Aspose applies them when loading.
            FilePath = ToPdf(filename);
        }

        internal string FilePath { get; }
        internal string WorkDir => Directory.CreateDirectory(workDir).FullName;

        public PageCollection Pages => pages ??= new PageCollection(this, Converter.ExtractMetadataAsync(FilePath).GetAwaiter().GetResult());

        internal static PdfConverter Converter { get; } = new PdfConverter();

        public void Save(string outputFileName) => File.Copy(FilePath, outputFileName, true);

        /// <summary>
        /// The format is ignored, and the PDF is copied as it is.
        /// </summary>
        public void Save(string outputFileName, SaveFormat format) => Save(outputFileName);

        public void Dispose()
        {
            if (Directory.Exists(workDir)) Directory.Delete(workDir, true);
        }

        private static bool IsPdf(string filename)
        {
            var head = new byte[5];
            using var stream = File.OpenRead(filename);
            return stream.Read(head, 0, head.Length) == head.Length && System.Text.Encoding.ASCII.GetString(head) == "%PDF-";
        }

        private string ToPdf(string filename)
        {
            var pdf = Path.Combine(WorkDir, Path.GetFileNameWithoutExtension(filename) + ".pdf");
            using var image = new MagickImage(filename);
            image.Write(pdf, MagickFormat.Pdf);
            return pdf;
        }

        /// <summary>
        /// Renders every page to PNG at the given resolution, full size; returns the files in page order.
        /// </summary>
        internal IReadOnlyList<string> Render(int dpi)
        {
            var folder = Directory.CreateDirectory(Path.Combine(WorkDir, $"dpi{dpi}")).FullName;
            var existing = Directory.GetFiles(folder, "page_*.png");
            if (existing.Length > 0)
                return existing.OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f).Substring(5))).ToList();
            var result = Converter.ConvertAsync(FilePath, Path.Combine(folder, "page_{n}.png"),
                new PdfConversionOptions { Dpi = dpi, MaxWidth = 0 }).GetAwaiter().GetResult();
            if (!result.Success)
                throw new InvalidDataException($"Cannot render {FilePath}: {result.Error}");
            return result.OutputFiles;
        }
    }

    public class PageCollection
    {
        private readonly Document document;
        private readonly PdfConversionResult info;

        internal PageCollection(Document document, PdfConversionResult info)
        {
            if (!info.Success)
                throw new InvalidDataException($"Cannot open {document.FilePath}: {info.Error}");
            this.document = document;
            this.info = info;
        }

        public int Count => info.PageCount;

        /// <summary>
        /// Pages are numbered from 1.
        /// </summary>
        public Page this[int index] => index >= 1 && index <= Count
            ? new Page(document, index)
            : throw new IndexOutOfRangeException($"Page {index} does not exist (1..{Count}).");
    }

    public class Page
    {
        internal Page(Document document, int number)
        {
            Document = document;
            Number = number;
            Resources = new Resources(this);
        }

        internal Document Document { get; }
        internal int Number { get; }

        public PageInfo PageInfo { get; } = new PageInfo();
        public Resources Resources { get; }

        /// <summary>
        /// The page's [Key : Value] tags, read by the converter, are offered to the absorber as text.
        /// </summary>
        public void Accept(Text.TextFragmentAbsorber absorber)
        {
            var result = Document.Converter.ExtractMetadataAsync(Document.FilePath, Number - 1).GetAwaiter().GetResult();
            if (!result.Success)
                throw new InvalidDataException($"Cannot read page {Number} of {Document.FilePath}: {result.Error}");
            var tags = result.PageMetadata.Count >= Number ? result.PageMetadata[Number - 1] : new Dictionary<string, string>();
            absorber.Visit(tags.Select(t => $"[{t.Key} : {t.Value}]"));
        }

        internal string Render(int dpi) => Document.Render(dpi)[Number - 1];
    }

    public class PageInfo
    {
        public MarginInfo Margin { get; set; } = new MarginInfo();
    }

    public class MarginInfo
    {
        public double Top { get; set; }
        public double Left { get; set; }
        public double Bottom { get; set; }
        public double Right { get; set; }
    }

    public class Resources
    {
        internal Resources(Page page)
        {
            Images = new XImageCollection(page);
        }

        public XImageCollection Images { get; }
    }

    /// <summary>
    /// The picture of a page: the page rendered by the converter (there is no extraction of
    /// embedded image objects), so index 1 is the only image.
    /// </summary>
    public class XImageCollection
    {
        private readonly Page page;

        internal XImageCollection(Page page)
        {
            this.page = page;
        }

        public int Count => 1;

        public XImage this[int index] => index == 1
            ? new XImage(page)
            : throw new IndexOutOfRangeException($"Image {index} does not exist (1..1).");
    }

    public class XImage
    {
        private readonly Page page;

        internal XImage(Page page)
        {
            this.page = page;
        }

        public void Save(Stream stream, System.Drawing.Imaging.ImageFormat format)
        {
            using var image = new MagickImage(page.Render(150));
            image.BackgroundColor = MagickColors.White;
            image.Alpha(AlphaOption.Remove);
            // Any format other than PNG is written as JPEG. The page is rendered at a fixed 150
            // dpi with transparency flattened onto white, unlike Aspose, which saves the embedded
            // image in the asked format.
            image.Write(stream, format.Guid == System.Drawing.Imaging.ImageFormat.Png.Guid ? MagickFormat.Png : MagickFormat.Jpeg);
        }
    }
}

namespace Aspose.Pdf.Devices
{
    public class Resolution
    {
        public Resolution(int value)
        {
            X = Y = value;
        }

        public int X { get; }
        public int Y { get; }
    }

    public class JpegDevice
    {
        private readonly Resolution resolution;
        private readonly int quality;

        public JpegDevice(Resolution resolution, int quality)
        {
            this.resolution = resolution;
            this.quality = quality;
        }

        public void Process(Page page, Stream output)
        {
            using var image = new MagickImage(page.Render(resolution.X));
            image.BackgroundColor = MagickColors.White;
            image.Alpha(AlphaOption.Remove);
            image.Quality = (uint)quality;
            image.Write(output, MagickFormat.Jpeg);
        }
    }
}

namespace Aspose.Pdf.Text
{
    public class TextSearchOptions
    {
        public TextSearchOptions(bool isRegularExpressionUsed)
        {
            IsRegularExpressionUsed = isRegularExpressionUsed;
        }

        public bool IsRegularExpressionUsed { get; set; }
    }

    public class TextFragment
    {
        internal TextFragment(string text)
        {
            Text = text;
        }

        public string Text { get; set; }
    }

    public class TextFragmentCollection : List<TextFragment>
    {
    }

    /// <summary>
    /// Finds the phrase (a regular expression when TextSearchOptions says so) in the text a page offers.
    /// </summary>
    public class TextFragmentAbsorber
    {
        private readonly string phrase;

        public TextFragmentAbsorber(string phrase)
        {
            this.phrase = phrase;
        }

        public TextSearchOptions TextSearchOptions { get; set; } = new TextSearchOptions(false);
        public TextFragmentCollection TextFragments { get; } = new TextFragmentCollection();

        internal void Visit(IEnumerable<string> text)
        {
            var pattern = TextSearchOptions.IsRegularExpressionUsed ? phrase : Regex.Escape(phrase);
            foreach (var line in text)
                foreach (Match match in Regex.Matches(line, pattern))
                    TextFragments.Add(new TextFragment(match.Value));
        }
    }
}
