/*
 * Copies every .jpg, .jpeg or .png file lying directly in a folder into a zip, an output folder,
 * or both, along with the optional source file. Each image is placed under the name of the folder
 * it came from. Returns true when at least one such image was found.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace DraraRa.Service.Helpers.UploadFormats
{
    public static class Image
    {
        public static bool GenerateTurntable(string ttFolderPath, string sourceFileToIncludeToOutput = null, string ttOutPath = null, string ttZipPath = null, ILogger logger = null)
        {

            Dictionary<string, List<string>> previewFiles = new Dictionary<string, List<string>>();

            // The extension test is case-insensitive through ToLower, and subfolders are not
            // searched, so every listed file has the same parent folder.
            var all = Directory.GetFiles(ttFolderPath).Where(f => new string[] { ".jpg", ".jpeg", ".png" }.Any(a => f.ToLower().EndsWith(a))).ToList();

            var isFound = false;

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
                        // Because every file comes from ttFolderPath, this is that folder's own
                        // name: /tt/Blue/1.png becomes Blue/1.png.
                        var foldername = new DirectoryInfo(Path.GetDirectoryName(f)).Name;// parent folder name
                        var cwPath = foldername + "/" + Path.GetFileName(f);
                        if (logger != null) logger.LogInformation("Adding {entry} to colorways zip", cwPath);
                        isFound = true;

                        // File names within one folder are distinct, so each image gets its own
                        // zip entry.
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
                        if (!string.IsNullOrEmpty(ttOutPath))
                        {
                            var path = Path.Combine(ttOutPath, foldername, Path.GetFileName(f));
                            Directory.CreateDirectory(Path.GetDirectoryName(path));
                            // File.Copy without overwrite throws if the target exists, so the
                            // output folder must not already hold these images.
                            File.Copy(f, path);
                        }
                    }
                }


            }
            return isFound;
        }
    }
}
