/*
 * Small helpers shared by the converters: they resolve preview paths into FileSourceConverted
 * entries, enumerate null sequences safely, turn RGB values into hex and match case-insensitive
 * regular expressions.
 */
using System.Drawing;
using System.Text.RegularExpressions;
using Cyrivia.Core.Domain.Storage;

namespace Cyrivia.Core.FileProcessor.Service
{
    public static class Extensions
    {
        /// <summary>
        /// Resolves self against the folder that holds jsonpath, records it in previewlist under
        /// index and returns the index as text. For example, "img\a.png", "/d/doc.json" and 3 add
        /// {3, "/d/img", "a.png"} (if the helper keeps that name) and return "3". A null self makes
        /// Path.Combine throw.
        /// </summary>
        public static string FromPathToPreview(this string self, string jsonpath, List<FileSourceConverted> previewlist, int index)
        {
            self = self?.Replace('\\', Path.DirectorySeparatorChar);
            var fullpath = Path.Combine(Directory.GetParent(jsonpath).ToString(), self);
            fullpath = Path.Combine(Path.GetDirectoryName(fullpath), Helper.FilenameHelper.ReplaceNonAsciiPathCharacters(Path.GetFileName(fullpath), "-"));
            AddConvertedFilesToList(previewlist, index, fullpath);
            return index.ToString();
        }

        public static void AddConvertedFilesToList(this List<FileSourceConverted> self, int index, string fullpath)
        {
            self.Add(new FileSourceConverted
            {
                FileIndex = index,
                FilePath = Path.GetDirectoryName(fullpath),
                FileName = Path.GetFileName(fullpath)
            });
        }

        public static IEnumerable<T> OrEmptyIfNull<T>(this IEnumerable<T> source)
        {
            return source ?? Enumerable.Empty<T>();
        }

        /// <summary>
        /// Uses the first three values as red, green and blue, each 0 to 255 or Color.FromArgb
        /// throws. For example, {255, 128, 0} gives "FF8000"; fewer than three values give "".
        /// </summary>
        public static string ToHex(this IList<int> source)
        {
            if (source.Count < 3)
            {
                return "";
            }
            return ColorTranslator.ToHtml(Color.FromArgb(source[0], source[1], source[2]))
                .Replace("#", "")
                .Trim();
        }

        public static bool Match(this string value, string pattern)
        {
            // A new Regex is built on every call, so an invalid pattern throws here.
            var r = new Regex(pattern, RegexOptions.IgnoreCase);
            return r.IsMatch(value);
        }
    }
}
