// Cyrivia.WebP is a library of the same code base that is not in the repository; only the members
// the service calls, handing the work to Magick.NET.
using System.Collections.Generic;
using ImageMagick;

namespace Cyrivia.WebP
{
    /// <summary>WebP encoder; the service only constructs it.</summary>
    public class SimpleEncoder
    {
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
