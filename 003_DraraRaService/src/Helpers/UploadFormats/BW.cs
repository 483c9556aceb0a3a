/*
 * Builds a turntable export from a Browzwear folder. It finds the first data.js anywhere beneath
 * the folder and parses the JSON passed to its load(...) call. For each listed colorway it copies
 * the numbered preview images into a zip, an output folder, or both, under the colorway's cleaned
 * name. The optional source file is placed at the root of each output. Returns false when no
 * data.js exists in the tree.
 */
using DraraRa.Service.Helpers.Extensions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Text;
using System.Linq;

namespace DraraRa.Service.Helpers.UploadFormats
{
    public static class BW
    {
        public static bool GenerateTurntable(string ttFolderPath, string sourceFileToIncludeToOutput = null, string ttOutPath = null, string ttZipPath = null, ILogger logger = null)
        {
            Dictionary<string, List<string>> turntableColorways = null;
            // Only the first data.js found is used; its folder is the root under which each
            // colorway's preview subfolder is looked up.
            var ttDataJs = Directory.GetFiles(ttFolderPath, "data.js", SearchOption.AllDirectories).FirstOrDefault();
            if (!string.IsNullOrEmpty(ttDataJs))
            {
                logger?.LogInformation("Browzwear turntable found. Checking colorways in {ttFolderPath}", ttFolderPath);
                var dataJs = File.ReadAllText(ttDataJs, Encoding.UTF8);
                // Captures the text between load( and the last ) on that line, which is then
                // parsed as a JSON object.
                var groups = Regex.Match(dataJs, @"load\((.*)\)").Groups;
                if (groups.Count == 2)
                {
                    var ttFolder = Path.GetDirectoryName(ttDataJs);
                    turntableColorways = new Dictionary<string, List<string>>();
                    var data = JsonConvert.DeserializeObject<JObject>(groups[1].Value);
                    // Each colorway is a JSON array: element 0 names the subfolder holding its
                    // previews, element 1 is the display name used in the outputs.
                    var colorways = data["colorways"] as JArray;
                    if (colorways?.Count > 0)
                    {
                        // The zip is created only when ttZipPath is given; FileMode.Create
                        // overwrites an existing file, and disposing the archive also closes its
                        // file stream because leaveOpen is false.
                        using (var ttZipFile = string.IsNullOrEmpty(ttZipPath) ? null : new ZipArchive(File.Open(ttZipPath, FileMode.Create, FileAccess.ReadWrite), ZipArchiveMode.Create, false))
                        {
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
                                    // The source file goes into ttOutPath, the parent of the
                                    // colorway folders.
                                    Directory.CreateDirectory(ttOutPath);
                                    File.Copy(sourceFileToIncludeToOutput, Path.Combine(ttOutPath, Path.GetFileName(sourceFileToIncludeToOutput)));
                                }
                            }

                            foreach (JArray colorway in colorways)
                            {
                                // Names are reduced to path-safe characters, so two colorways
                                // whose names clean to the same text share one folder in the zip
                                // and in ttOutPath.
                                var name = colorway[1].ToString().ReplaceNonAsciiPathCharacters();
                                turntableColorways[name] = new List<string>();
                                int previews = 1;
                                // The extension is chosen once per colorway: jpg if 1.jpg exists,
                                // otherwise png. A folder holding 1.jpg, 2.jpg and 3.png therefore
                                // yields only the two jpg files.
                                string extension = "png";
                                if (File.Exists(Path.Combine(ttFolder, colorway[0].ToString(), $"{previews}.jpg")))
                                {
                                    extension = "jpg";
                                }
                                // Copies 1, 2, 3 and so on until the first missing number, so a
                                // gap ends the sequence: with 1.png, 2.png and 4.png only the
                                // first two are taken.
                                while (File.Exists(Path.Combine(ttFolder, colorway[0].ToString(), $"{previews}.{extension}")))
                                {
                                    if (ttZipFile != null)
                                        using (FileStream fileToBundle = new FileStream(Path.Combine(ttFolder, colorway[0].ToString(), $"{previews}.{extension}"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                        {
                                            var entry = ttZipFile.CreateEntry($"{name}/{previews}.{extension}");
                                            Stream stream = entry.Open();
                                            fileToBundle.CopyTo(stream);
                                            stream.Close();
                                        }
                                    if (!string.IsNullOrEmpty(ttOutPath))
                                    {
                                        // The inner Combine already starts with ttOutPath; for an
                                        // absolute ttOutPath the outer Combine returns it
                                        // unchanged, giving ttOutPath/name/n.ext.
                                        var outpath = Path.Combine(ttOutPath, Path.Combine(ttOutPath, name, $"{previews}.{extension}"));
                                        Directory.CreateDirectory(Path.GetDirectoryName(outpath));
                                        // File.Copy without overwrite throws if the target exists,
                                        // so ttOutPath must not already hold these previews.
                                        File.Copy(Path.Combine(ttFolder, colorway[0].ToString(), $"{previews}.{extension}"), outpath);
                                    }
                                    previews++;
                                }
                                logger?.Log(LogLevel.Information, "Found colorway {cwname} with {previewscount} previews. For {ctx}", name, previews.ToString(), ttFolderPath);
                            }
                        }

                    }
                    return true;
                }
                else
                {
                    logger?.Log(LogLevel.Information, "No turntable colorways found. For {ctx}", ttFolderPath);
                    return false;
                }
            }
            return false;
        }
    }
}
