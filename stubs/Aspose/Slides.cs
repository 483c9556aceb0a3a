// Stands in for Aspose.Slides (not served): the members Microsoft/Powerpoints.cs calls. The
// presentation is turned into PDF by LibreOffice Impress (one page per slide), the slide pages
// are rendered by the pdfium-converter and handed over as System.Drawing bitmaps by Magick.NET
// (see OfficeRenderer).
using System.Drawing;
using ImageMagick;

namespace Aspose.Slides
{
    public class Presentation : IDisposable
    {
        /// <summary>
        /// Loads the presentation; a file LibreOffice cannot open throws here.
        /// </summary>
        public Presentation(string file)
        {
            Renderer = OfficeRenderer.FromDocument(file);
            Slides = new SlideCollection();
            for (var i = 0; i < Renderer.PageCount; i++) Slides.Add(new Slide(this, i));
        }

        internal OfficeRenderer Renderer { get; }

        public SlideCollection Slides { get; }

        public void Save(string fname, Export.SaveFormat format) => File.WriteAllBytes(fname, Renderer.Pdf);

        public void Dispose()
        {
        }
    }

    public class SlideCollection : List<Slide>
    {
    }

    public class Slide
    {
        private readonly Presentation presentation;
        private readonly int index;

        internal Slide(Presentation presentation, int index)
        {
            this.presentation = presentation;
            this.index = index;
        }

        /// <summary>
        /// The slide at scale times its size in points (72 dpi), so a scale of 2 renders at 144 dpi.
        /// </summary>
        public Bitmap GetThumbnail(float scaleX, float scaleY)
        {
            using var image = presentation.Renderer.Image(index, (int)Math.Round(72 * scaleX));
            if (scaleY != scaleX)
                image.Resize(new MagickGeometry(image.Width, (uint)Math.Round(image.Height * scaleY / scaleX)) { IgnoreAspectRatio = true });
            // Bitmap keeps reading from its stream, so the stream stays with it.
            return new Bitmap(new MemoryStream(image.ToByteArray(MagickFormat.Bmp3)));
        }
    }
}

namespace Aspose.Slides.Export
{
    public enum SaveFormat
    {
        Pdf
    }
}
