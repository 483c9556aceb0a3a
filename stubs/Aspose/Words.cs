// Stands in for Aspose.Words (not to be used here): the members Microsoft/Words.cs calls. The
// document is turned into PDF by LibreOffice Writer, its pages are rendered by the
// pdfium-converter and written as JPEG by Magick.NET (see OfficeRenderer).
using ImageMagick;

namespace Aspose.Words
{
    public enum SaveFormat
    {
        Pdf,
        Jpeg
    }

    public class Document
    {
        private readonly OfficeRenderer renderer;

        /// <summary>
        /// Loads the document; a file LibreOffice cannot open throws here.
        /// </summary>
        public Document(string fileName)
        {
            renderer = OfficeRenderer.FromDocument(fileName);
            PageCount = renderer.PageCount;
        }

        public int PageCount { get; }

        public void Save(string fileName, SaveFormat saveFormat)
        {
            if (saveFormat != SaveFormat.Pdf)
                throw new NotSupportedException($"Saving as {saveFormat} needs ImageSaveOptions here.");
            File.WriteAllBytes(fileName, renderer.Pdf);
        }

        /// <summary>
        /// Writes the page PageSet names (zero-based) as JPEG at Resolution dpi.
        /// </summary>
        public void Save(string fileName, Saving.ImageSaveOptions saveOptions)
        {
            if (saveOptions.SaveFormat != SaveFormat.Jpeg)
                throw new NotSupportedException($"Saving as {saveOptions.SaveFormat} is not offered here.");
            using var image = renderer.Image(saveOptions.PageSet?.Page ?? 0, (int)Math.Round(saveOptions.Resolution));
            image.Quality = (uint)saveOptions.JpegQuality;
            image.Write(fileName, MagickFormat.Jpeg);
        }
    }
}

namespace Aspose.Words.Saving
{
    public class ImageSaveOptions
    {
        public ImageSaveOptions(SaveFormat saveFormat)
        {
            SaveFormat = saveFormat;
        }

        public SaveFormat SaveFormat { get; }
        public int JpegQuality { get; set; }
        public float Resolution { get; set; }
        public PageSet PageSet { get; set; }
    }

    public class PageSet
    {
        public PageSet(int page)
        {
            Page = page;
        }

        public int Page { get; }
    }
}
