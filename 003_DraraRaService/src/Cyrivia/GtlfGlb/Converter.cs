// Cyrivia.Core.GtlfGlb is a library of the same code base that is not in the repository; only the
// members the service calls, handing the work to SharpGLTF (GLB read/write) and Magick.NET (WebP).
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ImageMagick;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;

namespace Cyrivia.Core.GtlfGlb
{
    public class CompressionOptions
    {
        public int MaxDegreeOfParallelism { get; set; } = 1;
        /// <summary>WebP quality, 0 to 100.</summary>
        public int Quality { get; set; } = 80;
    }

    public static class Converter
    {
        /// <summary>
        /// Writes <paramref name="output"/>: the GLB <paramref name="input"/> with every PNG texture
        /// re-encoded as WebP (EXT_texture_webp).
        /// </summary>
        public static void CompressGlbTexturesPngToWebp(string input, string output, bool overwrite, CompressionOptions options)
        {
            options ??= new CompressionOptions();
            if (!overwrite && File.Exists(output))
            {
                throw new IOException($"{output} already exists.");
            }

            var model = ModelRoot.Load(input);
            var pngImages = model.LogicalImages.Where(i => i.Content.IsPng).ToList();
            var webp = new ConcurrentDictionary<int, byte[]>();

            Parallel.ForEach(pngImages, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, options.MaxDegreeOfParallelism) }, image =>
            {
                using var magick = new MagickImage(image.Content.Content.ToArray());
                magick.Quality = (uint)options.Quality;
                magick.Format = MagickFormat.WebP;
                webp[image.LogicalIndex] = magick.ToByteArray();
            });

            foreach (var image in pngImages)
            {
                image.Content = new MemoryImage(webp[image.LogicalIndex]);
            }

            // A texture whose image is now WebP must name it through EXT_texture_webp.
            foreach (var texture in model.LogicalTextures.Where(t => t.PrimaryImage != null && t.PrimaryImage.Content.IsWebp).ToList())
            {
                texture.SetImage(texture.PrimaryImage);
            }

            model.SaveGLB(output);
        }
    }
}
