using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using DraraRa.Service.Model.DraraRa;
using DraraRa.Service.Model.Task;

namespace DraraRa.Service.Helpers.Extensions
{
    public static class PathExtensions
    {
        /// <summary>
        /// Removes any characters from the path that are not supported by DraraRa 3D model loading engine.
        /// </summary>
        /// <param name="self">The string to be cleaned.</param>
        /// <param name="replaceWith">The string to be used instead of the invalid character/characters.</param>
        /// <returns>The cleaned string.</returns>
        public static string ReplaceNonAsciiPathCharacters(this string self, string replaceWith = "-")
        {
            // Null and empty input are returned unchanged rather than throwing.
            if (string.IsNullOrEmpty(self))
                return self;

            // Every character outside letters, digits, underscore, space, hyphen, dot and
            // apostrophe becomes replaceWith, one replacement per character: "Bleu/Ciel" gives
            // "Bleu-Ciel".
            var result = new Regex("[^a-zA-Z0-9_ \\-\\.']").Replace(self, replaceWith);
            // Can only be reached when replaceWith is empty and every character was removed.
            if (string.IsNullOrEmpty(result))
                throw new Exception($"String is empty after special echaracter removal :{self}");

            return result;
        }

        /// <summary>
        /// Creates a relative path from one file or folder to another.
        /// </summary>
        /// <param name="basePath">Contains the directory that defines the start of the relative path.</param>
        /// <param name="fullPath">Contains the path that defines the endpoint of the relative path.</param>
        /// <returns>The relative path from the start directory to the end path.</returns>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="UriFormatException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        public static string MakeRelativePath(this string basePath, string fullPath)
        {
            if (string.IsNullOrEmpty(basePath))
                throw new ArgumentNullException("fromPath");
            if (string.IsNullOrEmpty(fullPath))
                throw new ArgumentNullException("toPath");

            // Both paths must be absolute; a relative path makes the Uri constructor throw
            // UriFormatException.
            Uri fromUri = new Uri(basePath);
            Uri toUri = new Uri(fullPath);

            if (fromUri.Scheme != toUri.Scheme)
                return fullPath; // path can't be made relative.

            // A base without a trailing separator is treated as a file, so its last segment is
            // dropped: base "C:/a/b", target "C:/a/b/c.txt" gives "b/c.txt".
            Uri relativeUri = fromUri.MakeRelativeUri(toUri);
            String relativePath = Uri.UnescapeDataString(relativeUri.ToString());

            // For file URIs the result uses the platform separator, which callers may need to swap
            // back.
            if (toUri.Scheme.Equals("file", StringComparison.InvariantCultureIgnoreCase))
                relativePath = relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

            return relativePath;
        }

        /// <summary>
        /// Determines the task type for a file upload from the path.
        /// </summary>
        /// <param name="pathString">The absolute path of the file that has been uploaded.</param>
        /// <param name="currentWorkingDirectory">The working directory of the current instance of the application.</param>
        /// <param name="parameters">Parameters to be passed to the task.</param>
        /// <returns>Returns the TaskType for the upload</returns>
        public static TaskType GetUploadTaskTypeFromPath(this string pathString, string currentWorkingDirectory, out Dictionary<string, object> parameters)
        {
            // swap Path.DirectorySeparatorChar with Path.AltDirectorySeparatorChar since SE is unable to handle "\\".
            var fileInfoPathWithCorrectSlash = pathString.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Both paths use forward slashes so the prefix test and regexes below compare like
            // with like.
            var currentWorkingDirectoryWithCorrectSlash = currentWorkingDirectory.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var currentWorkingDirectoryWithoutTrailingSlash = currentWorkingDirectoryWithCorrectSlash.TrimEnd(Path.AltDirectorySeparatorChar);
            var lastSlashIndex = currentWorkingDirectoryWithoutTrailingSlash.LastIndexOf(Path.AltDirectorySeparatorChar);
            // The last folder of the working directory, e.g. "Syncs" for "C:/x/Syncs/", may
            // optionally lead the relative path, so the patterns match with or without it.
            var workDirFolderName = lastSlashIndex >= 0 ? currentWorkingDirectoryWithoutTrailingSlash.Substring(lastSlashIndex + 1) : currentWorkingDirectoryWithoutTrailingSlash;
            // optional syncsPath construct
            var syncsPathSymLinkRelRegex = $"^({Regex.Escape(workDirFolderName)})?\\/?";



            // Paths outside the working directory are always Unknown with null parameters.
            if (fileInfoPathWithCorrectSlash.StartsWith(currentWorkingDirectoryWithCorrectSlash, StringComparison.OrdinalIgnoreCase))
            {
                var fileInfoRelativePathWithCorrectSlash = currentWorkingDirectoryWithCorrectSlash.MakeRelativePath(fileInfoPathWithCorrectSlash).Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Group 1 is the optional leading folder, so the 36-character header id is group 2
                // in every pattern.
                var match = Regex.Match(fileInfoRelativePathWithCorrectSlash, $"{syncsPathSymLinkRelRegex}Edit\\/[a-zA-Z0-9_ \\-\\.']+\\/3D\\/([0-9A-Fa-f\\-]{{36}})_?.*\\/.+\\..+$", RegexOptions.IgnoreCase);
                // Edit type 3D update
                if (match.Success)
                {
                    parameters = new Dictionary<string, object>
                    {
                        { "headerId", match.Groups[2].Value }
                    };
                    // check for clovise
                    if (File.Exists(Path.Combine(Path.GetDirectoryName(pathString), Constants.CLOVISEFILENAME)))
                        return TaskType.CloVise;
                    else
                        return TaskType.App3DDevelopmemt;
                }
                // Edit type Block3D update
                match = Regex.Match(fileInfoRelativePathWithCorrectSlash, $"{syncsPathSymLinkRelRegex}Edit\\/[a-zA-Z0-9_ \\-\\.']+\\/Block3D\\/([0-9A-Fa-f\\-]{{36}})_?.*\\/.+\\..+$", RegexOptions.IgnoreCase);
                // Checked in order: 3D, then Block3D, then Attributes, then the general Syncs
                // rule; the first match wins.
                if (match.Success)
                {
                    parameters = new Dictionary<string, object>
                    {
                        { "headerId", match.Groups[2].Value }
                    };
                    return TaskType.Block3D;
                }
                // Edit type Attributes update
                match = Regex.Match(fileInfoRelativePathWithCorrectSlash, $"{syncsPathSymLinkRelRegex}Edit\\/[a-zA-Z0-9_ \\-\\.']+\\/Attributes\\/([0-9A-Fa-f\\-]{{36}})_?.*\\/.+\\..+$", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    parameters = new Dictionary<string, object>
                    {
                        { "headerId", match.Groups[2].Value }
                    };
                    return TaskType.HeaderEdit;
                }
                // any other direcory under syncs
                match = Regex.Match(fileInfoRelativePathWithCorrectSlash, $"{syncsPathSymLinkRelRegex}Syncs\\/([^\\/]+_\\d+)\\/?.*$", RegexOptions.IgnoreCase);
                // Matches any path below a Syncs folder named like "Name_123".
                if (match.Success)
                {
                    // get the sync path (searched below the working directory, which may hold the same text)
                    var i = pathString.IndexOf(match.Groups[2].Value, currentWorkingDirectory.Length);
                    parameters = new Dictionary<string, object>
                    {
                        { "basePath", pathString.Substring(0,i + match.Groups[2].Value.Length) } // pass the path for root path to sync
                    };
                    return TaskType.Universal;
                }
            }

            // parameters is null for Unknown, so callers must check the type before reading it.
            parameters = null;
            return TaskType.Unknown;
        }

        public static string CheckIfFileExistsAndReturnAbsolutePath(this string fileNameString)
        {
            if (string.IsNullOrEmpty(fileNameString))
                return null;

            string absolutePath;
            if (fileNameString.StartsWith("file://"))
            {
                var url = new Uri(fileNameString);
                if (url.IsFile && File.Exists(url.LocalPath))
                    absolutePath = url.LocalPath;
                else if (url.IsFile && Directory.Exists(url.LocalPath))
                    absolutePath = url.LocalPath;
                else
                    return null;

            }
            else
            {
                if (!File.Exists(fileNameString))
                    return null;

                absolutePath = fileNameString;

            }
            return absolutePath;
        }

    }
}
