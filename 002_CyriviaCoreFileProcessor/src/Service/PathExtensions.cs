/*
 * Computes a relative path from a directory to a target through Uri.MakeRelativeUri.
 */
namespace Cyrivia.Core.FileProcessor.Service
{
    public static class PathExtensions
    {
        public static string MakeRelativePath(string? fromPath, string? toPath)
        {
            if (string.IsNullOrEmpty(fromPath)) throw new ArgumentNullException(nameof(fromPath));
            if (string.IsNullOrEmpty(toPath))   throw new ArgumentNullException(nameof(toPath));

            // The trailing separator makes the Uri treat fromPath as a folder. Without it the last
            // segment would be dropped: "C:\a" to "C:\a\b\c.txt" gives "b\c.txt" with it, but
            // "a/b/c.txt" without it.
            var fromUri  = new Uri($"{fromPath.TrimEnd(Path.DirectorySeparatorChar)}{Path.DirectorySeparatorChar}");
            // toPath must be absolute, or the Uri constructor throws UriFormatException.
            var toUri    = new Uri(toPath);

            if (fromUri.Scheme != toUri.Scheme) { return toPath; } // path can't be made relative.

            var relativeUri = fromUri.MakeRelativeUri(toUri);
            // Unescaping turns sequences such as %20 back into spaces; for file URIs, forward
            // slashes then become the platform separator.
            var relativePath = Uri.UnescapeDataString(relativeUri.ToString());

            if (toUri.Scheme.Equals("file", StringComparison.InvariantCultureIgnoreCase))
            {
                relativePath = relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            }

            return relativePath;
        }
    }
}
