// Stands in for Aspose.Imaging (not to be used here): Image.Load and Image.Save with JPEG or PDF
// options, handed on to Magick.NET (EPS and PS through Ghostscript).
using ImageMagick;

namespace Aspose.Imaging
{
    public class Image : IDisposable
    {
        private readonly MagickImageCollection frames;

        private Image(MagickImageCollection frames)
        {
            this.frames = frames;
        }

        public static Image Load(string filePath) => new Image(new MagickImageCollection(filePath));

        /// <summary>
        /// JPEG gets the first frame; PDF gets one page per frame.
        /// </summary>
        public void Save(string filePath, ImageOptions.ImageOptionsBase options)
        {
            if (options is ImageOptions.PdfOptions)
            {
                frames.Write(filePath, MagickFormat.Pdf);
                return;
            }
            var first = frames[0];
            first.BackgroundColor = MagickColors.White;
            first.Alpha(AlphaOption.Remove);
            first.Write(filePath, MagickFormat.Jpeg);
        }

        public void Dispose() => frames.Dispose();
    }
}

namespace Aspose.Imaging.ImageOptions
{
    public abstract class ImageOptionsBase
    {
    }

    public class JpegOptions : ImageOptionsBase
    {
    }

    public class PdfOptions : ImageOptionsBase
    {
    }
}
