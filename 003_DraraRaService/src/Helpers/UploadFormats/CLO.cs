/*
 * Builds a turntable export from CLO preview images lying directly in a folder. Each file whose
 * name ends in _colorway.png or _colorway_N.jpg is grouped by its colorway part and copied as
 * colorway/N.ext into a zip, an output folder, or both, next to the optional source file. Returns
 * true when at least one file name matched.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace DraraRa.Service.Helpers.UploadFormats
{
    public static class CLO
    {
        public static bool GenerateTurntable(string ttFolderPath, string sourceFileToIncludeToOutput = null, string ttOutPath = null, string ttZipPath = null, ILogger logger = null)
        {

            // Matching starts at the first underscore that allows a full match: Shirt_Red_2.png
            // gives colorway Red, index 2 and extension .png, while Shirt_Red.jpg gives Red with
            // no index.
            var pattern = @"_([^_]+)(_(\d{0,3}))?(.png|.jpg)$";
            Dictionary<string, List<string>> previewFiles = new Dictionary<string, List<string>>();

            // Only files directly in ttFolderPath are listed; the Where filter is deferred, so
            // Count() and the foreach each run it again over the same list.
            var all = Directory.GetFiles(ttFolderPath).Where(f => Regex.IsMatch(Path.GetFileName(f), pattern));

            bool colorwaysFound = false;

            if (all != null && all.Count() > 0)
            {
                // creating zip
                using (var ttZipFile = string.IsNullOrEmpty(ttZipPath) ? null : new ZipArchive(File.Open(ttZipPath, FileMode.Create, FileAccess.ReadWrite), ZipArchiveMode.Create, false))
                {
                    logger?.LogInformation("CLO turntable is found in {path}", ttFolderPath);

                    // copying the image

                    if (!string.IsNullOrEmpty(sourceFileToIncludeToOutput))
                    {
                        if (!string.IsNullOrEmpty(ttZipPath))
                        {
                            using (FileStream fileToBundle = new FileStream(sourceFileToIncludeToOutput, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                var entry = ttZipFile.CreateEntry(Path.GetFileName(sourceFileToIncludeToOutput));
                                Stream stream = entry.Open();
                                fileToBundle.CopyTo(stream);
                                stream.Close();
                            }
                        }

                        if (!string.IsNullOrEmpty(ttOutPath))
                        {
                            Directory.CreateDirectory(ttOutPath);
                            File.Copy(sourceFileToIncludeToOutput, Path.Combine(ttOutPath, Path.GetFileName(sourceFileToIncludeToOutput)));
                        }
                    }

                    List<string> processedColorwayFile = new List<string>();
                    foreach (var f in all)
                    {

                        var match = Regex.Match(Path.GetFileName(f), pattern, RegexOptions.IgnoreCase);
                        var cwfname = match.Groups[1].Value;
                        // A missing index becomes 0, and so does an empty one after a trailing
                        // underscore, as in Shirt_Red_.png; three digits at most keeps int.Parse
                        // in range.
                        var index = string.IsNullOrEmpty(match.Groups[3].Value) ? 0 : int.Parse(match.Groups[3].Value);
                        var extension = match.Groups[4].Value;
                        // Parsing drops leading zeros, so Red_01.png and Red_1.png both map to
                        // Red/1.png and only the first of them is copied.
                        var cwPath = $"{cwfname}/{index}{extension}";
                        if (logger != null) logger.LogInformation("Adding {entry} to colorways zip", cwPath);
                        colorwaysFound = true;

                        // Only the first file mapping to a cwPath is taken, in the zip and in ttOutPath.
                        if (ttZipFile != null && !string.IsNullOrEmpty(ttZipPath) && !processedColorwayFile.Contains(cwPath))
                        {
                            using (FileStream fileToBundle = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                var entry = ttZipFile.CreateEntry(cwPath);
                                Stream cwstream = entry.Open();
                                fileToBundle.CopyTo(cwstream);
                                cwstream.Close();
                            }
                        }
                        if (!string.IsNullOrEmpty(ttOutPath) && !processedColorwayFile.Contains(cwPath))
                        {
                            var path = Path.Combine(ttOutPath, cwfname, index.ToString() + extension);
                            Directory.CreateDirectory(Path.GetDirectoryName(path));
                            // File.Copy without overwrite throws if the target exists, so
                            // ttOutPath must start without these files.
                            File.Copy(f, path);
                        }
                        // Recorded even when neither output is written, so the duplicate check
                        // stays the same whichever outputs are requested.
                        processedColorwayFile.Add(cwPath);
                    }
                }


            }
            return colorwaysFound;
        }
    }
}
