/*
 * Provides a string extension that replaces every character outside a small ASCII set, so a name
 * can be used as a path part.
 */
using System;
using System.Text.RegularExpressions;

namespace Cyrivia.Core.FileProcessor.Helper
{
    public static class FilenameHelper
    {
        public static string ReplaceNonAsciiPathCharacters(this string self, string replaceWith = "-")
        {
            // Null and empty input are returned unchanged, with no exception.
            if (string.IsNullOrEmpty(self))
            {
                return self;
            }

            // Each character other than letters, digits, underscore, space, hyphen, dot and
            // apostrophe is replaced one by one, e.g. "Façade#1.png" becomes "Fa-ade-1.png".
            // Slashes are replaced too, so a full path loses its folder separators.
            var sanitizedFilename = new Regex("[^a-zA-Z0-9_ \\-\\.']").Replace(self, replaceWith);

            // With a non-empty replacement the length is kept, so this throws only when
            // replaceWith is empty and every character was removed.
            if (string.IsNullOrEmpty(sanitizedFilename))
            {
                throw new Exception("String is empty after special echaracter removal :" + self);
            }

            return sanitizedFilename;
        }
    }
}
