// Cyrivia.WebP is a library of the same code base that is not in the repository; only the members
// the service calls, handing the work to Magick.NET.
using System.Collections.Generic;
using System.IO;
using ImageMagick;

namespace Cyrivia.WebP
{
    public class SimpleEncoder
    {
        /// <summary>Writes the image read from <paramref name="from"/> to <paramref name="to"/> as WebP.</summary>
        public void Encode(Stream from, Stream to, float quality)
        {
            using var image = new MagickImage(from);
            image.Quality = (uint)quality;
            image.Write(to, MagickFormat.WebP);
        }
    }

    public class SimpleMux
    {
        /// <summary>
        /// Writes an animated WebP that shows the frames in the given order, each for
        /// <paramref name="frameDurationMs"/> milliseconds, looping.
        /// </summary>
        public void CreateAnimation(List<string> framePaths, string outputPath, int frameDurationMs)
        {
            using var collection = new MagickImageCollection();
            foreach (var framePath in framePaths)
            {
                var frame = new MagickImage(framePath);
                // Magick.NET counts the delay in hundredths of a second.
                frame.AnimationDelay = (uint)Math.Max(1, frameDurationMs / 10);
                frame.AnimationIterations = 0;
                collection.Add(frame);
            }
            collection.Write(outputPath, MagickFormat.WebP);
        }
    }
}
