/*
 * Detects what kind of package a source archive holds, then turns its contents into a FileSource
 * whose FilesConverted list names every file downstream steps should handle. Data first extracts
 * the archive (or reuses a folder already extracted), then tests the extracted tree against an
 * ordered chain of layouts: an output.json garment export, a tif-based layout, glTF, OBJ/MTL,
 * .xtex, grouped .u3ma, .u3m, material.json, a turntable zip and finally loose JPGs. The first
 * layout that matches decides the result. The .xtex and material.json branches build a u3m folder,
 * zip it with Compress, report the new archive through OnOriginChanged and call Data again on that
 * folder. Convert and CheckForThePreviewFile hand non-JPG images to Processor for conversion, and
 * the three delegate properties let the caller react to files and origins found along the way.
 */
using Cyrivia.Core.FileProcessor.Helper;
using Cyrivia.Core.Domain._3dparty.TechpackV2;
using Cyrivia.Core.Domain.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using File = System.IO.File;

namespace Cyrivia.Core.FileProcessor.Service
{
    /// <summary>
    /// Each instance is bound to one FileSource given at construction. Its paths decide where the
    /// archive is read from, where extraction goes and where converted images are written.
    /// </summary>
    public class Archive
    {
        /// <summary>
        /// Invoked with the path of a newly built .u3ma archive after an .xtex or material.json
        /// package has been converted. Left null, the call is skipped.
        /// </summary>
        public Processor.OriginChanged OnOriginChanged { get; set; }
        /// <summary>
        /// Invoked by the turntable branch with the first top-level extracted file. A non-empty
        /// returned string is stored on every turntable image as "overrideFileSource".
        /// </summary>
        public Processor.DifferentFileSource OnDifferentFileSource { get; set; }
        /// <summary>
        /// Invoked by the glTF branch once per companion file, with the absolute path, the path
        /// relative to the .gltf folder and the glTF entry's FileIndex.
        /// </summary>
        public Processor.AddedFileToTargetDir OnAddedFileToTargetDir { get; set; }
        /// <summary>
        /// The package being processed. Data reads FullFileSourcePath, FileTargetPath,
        /// FileTargetName and Id from it, and every non-converted entry reuses this Id.
        /// </summary>
        private readonly FileSource fileSource;
        public Archive(FileSource fs)
        {
            fileSource = fs;
        }

        /// <summary>
        /// Zips the whole tree under path into zipFullPath using SharpZipLib. Entry names are
        /// relative to path, so the root folder itself does not appear in the archive.
        /// </summary>
        public void Compress(string path, string zipFullPath)
        {
            using (FileStream fsOut = File.Create(zipFullPath))
            {
                using (ZipOutputStream zipStream = new ZipOutputStream(fsOut))
                {
                    // Level 3 on SharpZipLib's 0–9 scale favours speed over archive size.
                    zipStream.SetLevel(3);
                    int folderOffset = path.Length + (path.EndsWith("\\") ? 0 : 1);
                    CompressFolder(path, zipStream, folderOffset);
                }
            }
        }

        /// <summary>
        /// Writes every file in path, then recurses into each subfolder. The same zipStream and
        /// folderOffset are passed down, so nested files keep their subfolder prefix, such as
        /// "textures/a.png".
        /// </summary>
        private void CompressFolder(string path, ZipOutputStream zipStream, int folderOffset)
        {
            string[] files = Directory.GetFiles(path);
            foreach (string filename in files)
            {
                FileInfo fi = new FileInfo(filename);
                // Cuts the root prefix off using the offset computed once in Compress. This is
                // only correct because every recursive call receives paths that start with that
                // same root.
                string entryName = filename.Substring(folderOffset);
                // CleanName normalises the relative name into a zip entry name, for example
                // turning backslashes into forward slashes.
                entryName = ZipEntry.CleanName(entryName);
                ZipEntry newEntry = new ZipEntry(entryName);
                // The timestamp and size are copied from disk, so the archive keeps each file's
                // last-write time.
                newEntry.DateTime = fi.LastWriteTime;
                newEntry.Size = fi.Length;
                zipStream.PutNextEntry(newEntry);
                // A fresh 4 KB copy buffer is made per file. StreamUtils.Copy streams the file
                // into the current entry through it.
                byte[] buffer = new byte[4096];
                using (FileStream streamReader = File.OpenRead(filename))
                {
                    StreamUtils.Copy(streamReader, zipStream, buffer);
                }

                zipStream.CloseEntry();
            }

            // Subfolders are handled after the files of the current folder, so entries appear
            // depth-first, with files before their subfolders.
            string[] folders = Directory.GetDirectories(path);
            foreach (string folder in folders)
            {
                CompressFolder(folder, zipStream, folderOffset);
            }
        }

        /// <summary>
        /// Zips path with the framework's ZipFile at optimal compression, without the base folder
        /// as a root entry. Nothing else in the shown code calls this; Compress is the one Data
        /// uses.
        /// </summary>
        public void Pack(string path, string zipFullPath)
        {
            System.IO.Compression.ZipFile.CreateFromDirectory(path, zipFullPath, CompressionLevel.Optimal, false);
        }

        /// <summary>
        /// Unpacks sourcefile into targetPath entry by entry. Only the file-name part is rewritten,
        /// with non-ASCII characters replaced by "-". Entries whose full path exceeds 256
        /// characters, or that resolve outside targetPath, are skipped without error.
        /// </summary>
        public void Extract(string sourcefile, string targetPath)
        {
            using (var stream = new ZipInputStream(File.OpenRead(sourcefile)))
            {
                ZipEntry entry;
                while ((entry = stream.GetNextEntry()) != null)
                {
                    // An entry with no folder part gives an empty directory name, so directoryName
                    // becomes targetPath itself.
                    var directoryName = Path.Combine(targetPath, Path.GetDirectoryName(entry.Name));
                    // directoryName already contains targetPath. When it is rooted, Path.Combine
                    // keeps it as is rather than prefixing targetPath twice.
                    var fileName = Path.Combine(targetPath, directoryName, FilenameHelper.ReplaceNonAsciiPathCharacters(Path.GetFileName(entry.Name), "-"));

                    // Over-long paths are dropped silently rather than raising an error, so the
                    // archive can come out partially extracted.
                    if (fileName.Length > 256) continue;

                    // Both the folder and the final file path must stay under targetPath. An entry
                    // such as "../x/a.png" resolves outside it and is skipped before any directory
                    // or file is created.
                    if (!IsWithinFolder(targetPath, directoryName) || !IsWithinFolder(targetPath, fileName)) continue;

                    // create directory
                    if (directoryName.Length > 0)
                    {
                        // Folder entries and file entries both create their directory, so empty
                        // folders in the archive are reproduced.
                        Directory.CreateDirectory(directoryName);
                    }

                    // Only file entries get content written. A folder entry stops after its
                    // directory has been created.
                    if (entry.IsFile)
                    {
                        // write file
                        using (FileStream streamWriter = File.Create(fileName))
                        {
                            int size = 2048;
                            byte[] data = new byte[2048];
                            // Reads the current entry's data in 2048-byte chunks. ZipInputStream's
                            // Read returns 0 at the end of the entry, which ends the loop.
                            while (true)
                            {
                                // read file
                                size = stream.Read(data, 0, data.Length);
                                if (size > 0)
                                    streamWriter.Write(data, 0, size);
                                else
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports whether candidate resolves to baseFolder or somewhere below it. Both paths are
        /// made absolute, so ".." segments are collapsed first. An empty base stands for the
        /// current directory and an empty candidate counts as the base itself, which yields ".".
        /// </summary>
        private static bool IsWithinFolder(string baseFolder, string candidate)
        {
            // GetFullPath also resolves relative bases against the process working directory.
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            // An empty candidate is replaced by the base, so the relative path below is "." and
            // the check passes.
            var fullPath = Path.GetFullPath(string.IsNullOrEmpty(candidate) ? basePath : candidate);
            // For example, base "/tmp/x" and candidate "/tmp/x/../y/a" give "../y/a", which is
            // rejected. A candidate on another drive gives a rooted path, which is also rejected.
            var relative = Path.GetRelativePath(basePath, fullPath);
            // Both separator forms are checked because GetRelativePath can produce either one
            // depending on the platform.
            return !(relative == ".."
                     || relative.StartsWith(".." + Path.DirectorySeparatorChar)
                     || relative.StartsWith(".." + Path.AltDirectorySeparatorChar)
                     || Path.IsPathRooted(relative));
        }

        /// <summary>
        /// Extract zip archive and sanitize
        /// </summary>
        public FileSource Data(string alreadyExtractedFolder = null)
        {
            // The default result. It is returned as is by the output.json branch, the turntable
            // branch, the tif layout when no tif is found, and when no layout matches at all. In
            // that last case FilesConverted is empty and FileType is unset.
            var result = new FileSource { FilesConverted = new List<FileSourceConverted>() };
            // Extract zip archive
            string extract_to;
            // A null or empty argument means a fresh archive: it is extracted into the parent
            // folder of FileTargetPath. The recursive calls from the .xtex and material.json
            // branches pass their u3m folder, so extraction is skipped.
            if (string.IsNullOrEmpty(alreadyExtractedFolder))
            {
                // Extracting into the parent means the converted outputs and the unpacked files
                // share one folder tree.
                extract_to = Directory.GetParent(fileSource.FileTargetPath).ToString();
                Extract(fileSource.FullFileSourcePath, extract_to);
            }
            else extract_to = alreadyExtractedFolder;

            #region Browzwear reader v2

            // Only the first output.json found anywhere in the tree is used. Its folder is also
            // the base for the dxf and rulers lookups further down.
            var outputjson = Directory.GetFiles(extract_to, "output.json", SearchOption.AllDirectories)
                .FirstOrDefault();

            // A running FileIndex shared by every FromPathToPreview call in this branch. Each
            // image converted there takes the next number.
            int index = 0;

            // The branch order below sets priority. A tree holding both output.json and, say, a
            // .u3m file is treated as an output.json package.
            if (outputjson is not null)
            {
                using var r = new StreamReader(outputjson);

                var json = r.ReadToEnd();
                // Newtonsoft maps the export into the BrowzwareStyleV2 model. All later lookups
                // walk that model with null-conditional access, so missing sections produce nulls
                // instead of exceptions.
                var browzware = JsonConvert.DeserializeObject<BrowzwareStyleV2>(json);
                var bp_metadata = default(JObject);

                (string materialId, string materialColorId) GetMaterialIds(int id, string assetRemoteId, string bwColorId = null)
                {
                    // Resolves a material's identifiers for the "drarara" GarmentInfo entry when
                    // it exists. Its "value" is parsed as JSON, or as "{}" when missing.
                    if (browzware.GarmentInfo.ContainsKey("drarara"))
                    {
                        // bp_metadata is declared null and never assigned in this method, so the
                        // value string is parsed on every call.
                        var metadata = bp_metadata ?? JsonConvert.DeserializeObject<JObject>(
                            browzware.GarmentInfo["drarara"]?["value"]?.ToString() ?? "{}");

                        // Searches styleColors, keeping only the one whose bwColorId matches when
                        // bwColorId is given, and flattens their materials. It returns the first
                        // material whose bwMaterialId equals id. A material with no bwMaterialId
                        // is compared as -1.
                        var material = metadata?.SelectToken("styleColors")
                            .OrEmptyIfNull()
                            .Where(
                                c => bwColorId is null ||
                                     c["bwColorId"].ToString() == bwColorId)
                            .SelectMany(c => c["materials"] as JArray ?? new JArray())
                            .FirstOrDefault(m =>
                                id == int.Parse(m["bwMaterialId"]?.ToString() ?? "-1"));

                        // A matching material supplies both IDs. Otherwise the asset fallback
                        // below is tried.
                        if (material is not null)
                            return (material["materialId"].ToString(), material["materialColorId"].ToString());
                    }

                    // Falls back to the asset remote id's text before its first "_", provided it
                    // parses as a GUID. That GUID becomes the material ID with no colour ID. A
                    // null remote id makes TryParse fail and gives (null, null).
                    if (Guid.TryParse(assetRemoteId?.Split('_')?[0], out Guid assetId))
                        return (assetId.ToString(), null);

                    return (null, null);
                }

                // The anonymous object below is serialised into Metadata. Its properties carry the
                // garment ID and name, front, side and back previews, per-colourway BOM entries,
                // layout shapes, size, sketch, deduplicated fabrics and trims, stamp metadata, and
                // dxf/rulers files.
                result.FileType = "Browzwear";
                // index++ runs only when the chain before FromPathToPreview is non-null, because a
                // null-conditional call skips its argument. The front, side and back lookups run
                // at once, but the Select projections are lazy, so their index++ and
                // GetMaterialIds calls run while SerializeObject walks the properties in order.
                // Fabrics and groups are grouped by name before the first "_" ("Cotton_01" becomes
                // "Cotton"), and only the first of each group is kept. The stamp entries are
                // grouped the same way, by their full name.
                result.Metadata = JsonConvert.SerializeObject(new
                {
                    id = browzware.garmentId,
                    name = browzware.garmentName,
                    front = browzware?.images?.FirstOrDefault()?.items?.FirstOrDefault(
                            x => x.preset.Match("front") || x.file.Match("front"))
                        ?.file?.FromPathToPreview(outputjson, result.FilesConverted, index++),
                    side = browzware?.images?.FirstOrDefault()?.items?.FirstOrDefault(
                            x => x.preset.Match("side") || x.file.Match("side"))
                        ?.file?.FromPathToPreview(outputjson, result.FilesConverted, index++),
                    back = browzware?.images?.FirstOrDefault()?.items?.FirstOrDefault(
                            x => x.preset.Match("back") || x.file.Match("back"))
                        ?.file?.FromPathToPreview(outputjson, result.FilesConverted, index++),
                    bom = browzware?.bom?.Select(x => new
                    {
                        colorwayId = x.Value?.id,
                        colorwayName = FilenameHelper.ReplaceNonAsciiPathCharacters(x.Value?.name, "-"),
                        colorCode = x.Value?.fabrics?.FirstOrDefault()?.front?.colors?.diffuse?.colorRGB?.ToHex(),
                        smallImage = browzware?.images?.Count >= 2
                            ? browzware?.images?[1].items?.FirstOrDefault(i => i.colorway != null && i.colorway == x.Value?.name)
                                ?.file?.FromPathToPreview(outputjson, result.FilesConverted, index++)
                            : null
                    }),
                    shapes = browzware?.shapes?.layout?.ToDictionary(
                            x => FilenameHelper.ReplaceNonAsciiPathCharacters(x.colorwayName, "-"),
                            x => new
                            {
                                image = x?.file?.FromPathToPreview(outputjson, result.FilesConverted, index++),
                                shapes = x?.shapes?.Select(s => new { label = s?.fabricName, id = s?.id, filePath = s?.name })
                            })
                        .OrEmptyIfNull(),
                    size = browzware?.bom?.FirstOrDefault().Value?.fabrics?.FirstOrDefault(f => f.sizeGroups?.FirstOrDefault() is not null)?.sizeGroups?.First(),
                    sketch = browzware?.bom?.FirstOrDefault().Value?.fabrics?.FirstOrDefault(f => f.sizeGroups?.FirstOrDefault() is not null)?.shapes?.FirstOrDefault()?.size,
                    fabrics = browzware?.bom?.SelectMany(b => b.Value?.fabrics)
                        ?.Select(m => new
                        {
                            Name = m.name?.Split('_')?.FirstOrDefault(),
                            Image = m?.front?.maps?.original?.src,
                            Type = m.type,
                            UserMetadata = m?.userMetadata,
                            SizeDimensions = m?.sizeDimensions,
                            HeaderId = GetMaterialIds(m.id, m?.asset_library?.asset_remote_id).materialId,
                            Placement = string.Join(", ", m?.shapes?.Select(s => $"{s.name}[{s.id}]") ?? Array.Empty<string>()),
                            Colors = browzware?.bom?.SelectMany(x => x.Value?.fabrics?.Where(f => f.id == m.id)?.Select(cm => new
                            {
                                Colorway = FilenameHelper.ReplaceNonAsciiPathCharacters(x.Value?.name, "-"),
                                Color = cm?.front?.IsSpecialColor() == true
                                    ? "__NOT_ASSIGNED__"
                                    : cm?.front?.colors?.diffuse?.name,
                                ColorCode = cm?.front?.colors?.diffuse?.colorRGB?.ToHex(),
                                ColorId = GetMaterialIds(cm.id, cm?.asset_library?.asset_remote_id, x.Value?.id.ToString()).materialColorId
                            }))
                        })
                        ?.GroupBy(m => m.Name)
                        ?.Select(m => m?.FirstOrDefault())
                        ?.Select(m => new
                        {
                            Name = m.Name,
                            Image = m.Image?.FromPathToPreview(outputjson, result.FilesConverted, index++),
                            Type = m.Type,
                            HeaderId = m.HeaderId,
                            Placement = m.Placement,
                            Colors = m.Colors,
                            UserMetadata = m.UserMetadata,
                            SizeDimensions = m.SizeDimensions
                        })
                        .Concat(browzware?.bom?.SelectMany(b => b.Value?.groups)
                            ?.Select(m => new
                            {
                                Name = m.name?.Split('_')?.FirstOrDefault(),
                                Image = m?.front,
                                Type = m.type,
                                HeaderId = GetMaterialIds(m.id, m?.asset_library?.asset_remote_id).materialId,
                                Placement = string.Join(", ", m?.fabrics?.FirstOrDefault()?.shapes?.Select(s => $"{s.name}[{s.id}]") ?? Array.Empty<string>()),
                                Colors = browzware?.bom?.SelectMany(x => x.Value?.groups?.Where(f => f.id == m.id)?.Select(cm => new
                                {
                                    Colorway = FilenameHelper.ReplaceNonAsciiPathCharacters(x.Value?.name, "-"),
                                    Color = GarmentColorHexName(cm).Item1,
                                    ColorCode = GarmentColorHexName(cm).Item2,
                                    ColorId = GetMaterialIds(cm.id, cm?.asset_library?.asset_remote_id, x.Value?.id.ToString()).materialColorId
                                }))
                            })
                            ?.GroupBy(m => m.Name)
                            ?.Select(m => m?.FirstOrDefault())
                            ?.Select(m => new
                            {
                                Name = m.Name,
                                Image = m.Image?.FromPathToPreview(outputjson, result.FilesConverted, index++),
                                Type = m.Type,
                                HeaderId = m.HeaderId,
                                Placement = m.Placement,
                                Colors = m.Colors,
                                UserMetadata = (string)null,
                                SizeDimensions = new List<SizeDimension>()
                            })),
                    fabricsMetadata = browzware?.bom
                        ?.SelectMany(b => b.Value?.fabrics
                            ?.Where(f => f.type == "stamp" &&
                                         f?.shapes?.FirstOrDefault()?.layoutImage != null)
                            .OrEmptyIfNull()
                            .Select(m => new
                            {
                                Id = m?.id,
                                Name = m?.name,
                                PartName = m?.shapes?.FirstOrDefault().name,
                                Width = m?.dimensions?.FirstOrDefault(),
                                Height = m?.dimensions?[1],
                                Image = m?.shapes?.FirstOrDefault().layoutImage
                                    ?.FromPathToPreview(outputjson, result.FilesConverted, index++),
                                UserMetadata = m?.userMetadata,
                                SizeDimensions = m?.sizeDimensions,
                                Colorways = browzware?.bom?.Select(bom => bom.Value?.fabrics?.FirstOrDefault(fabric => fabric.id == m.id))
                                    ?.Where(fabric => fabric is not null)
                                    ?.Select(fabric => new
                                    {
                                        id = fabric?.id,
                                        mainColor = fabric?.front?.colors?.diffuse?.name,
                                        colorCode = fabric?.front?.colors?.diffuse?.colorRGB?.ToHex(),
                                        originalImage = fabric?.shapes?.FirstOrDefault().bakedImage
                                            ?.FromPathToPreview(outputjson, result.FilesConverted, index++),
                                        vectorColorsMap = fabric?.front?.vectorColorsMap?.Select(c => new
                                        {
                                            colorCode = c?.colors?.diffuse?.colorRGB?.ToHex(),
                                            name = c?.colors?.diffuse?.name
                                        }),
                                    })
                                    .OrEmptyIfNull()
                            })
                            .OrEmptyIfNull())
                        ?.GroupBy(b => b.Name)
                        ?.Select(b => b.FirstOrDefault())
                        ?.OrEmptyIfNull(),
                    files = new List<string>()
                        .Concat(Directory.Exists(Path.Combine(Path.GetDirectoryName(outputjson), "dxf"))
                            ? Directory.GetFiles(Path.Combine(Path.GetDirectoryName(outputjson), "dxf"))
                                .Select(d => d.FromPathToPreview(outputjson, result.FilesConverted, index++))?.ToList()
                            : new List<string>())
                        .Concat(Directory.Exists(Path.Combine(Path.GetDirectoryName(outputjson), "rulers"))
                            ? Directory.GetFiles(Path.Combine(Path.GetDirectoryName(outputjson), "rulers"))
                                .Select(d => d.FromPathToPreview(outputjson, result.FilesConverted, index++))?.ToList()
                            : new List<string>())
                        .ToList()
                });
            }

            #endregion

            #region Pointcarre file structure

            else if (Directory.GetFiles(extract_to, "*.#??", SearchOption.AllDirectories).FirstOrDefault() is not null)
            {
                // Convert tif to jpeg
                string tif = Directory.GetFiles(extract_to, "*.tif*", SearchOption.AllDirectories).FirstOrDefault();

                // The extension pattern "*.#??" chose this branch. Only the first tif found is
                // converted. With no tif, control falls to the final return and gives the default
                // result.
                if (tif is not null)
                {
                    // Raster gets a fresh Id and writes under this archive's FileTargetPath with
                    // its FileTargetName, so the JPG replaces the tif as the package's output.
                    var raster = new Raster(new FileSource
                    {
                        Id = Guid.NewGuid(),
                        FileSourcePath = Path.GetDirectoryName(tif),
                        FileSourceName = Path.GetFileName(tif),
                        FileTargetPath = fileSource.FileTargetPath,
                        FileTargetName = fileSource.FileTargetName
                    });
                    // ToJpg must run before Data, because Data describes the converted output.
                    raster.ToJpg();
                    var fs = raster.Data();
                    fs.FileType = "Pointcarre";
                    return fs;

                }
            }

            #endregion

            #region Assets management

            else if (new[] { "*.gltf" }.Select(fileType =>
                                Directory.GetFiles(extract_to, fileType, SearchOption.AllDirectories).FirstOrDefault())
                                .Any(b => b != null))
            {
                #region Assets management G3D

                // Convert all picture stored inside the targeted directory
                List<string> localFilesPath = Directory.GetFiles(extract_to, "*.jpg", SearchOption.TopDirectoryOnly).ToList();

                // Converted JPGs from the top level of the extraction folder are merged into one
                // FileSource. The first Raster's result becomes the container and later ones only
                // add their FilesConverted.
                FileSource result_image = null;
                // FileIndex counter starting at 1. Every file converted from the same JPG shares
                // that JPG's number. For example, two JPGs give 1 and 2, and the glTF entry then
                // gets 3.
                int i = 1;
                // Only top-level JPGs are taken. Images in subfolders are not converted here and
                // are instead reported below as glTF companion files.
                foreach (string localFile in localFilesPath)
                {
                    var raster = new Raster(new FileSource
                    {
                        Id = Guid.NewGuid(),
                        FileSourcePath = Path.GetDirectoryName(localFile),
                        FileSourceName = Path.GetFileName(localFile),
                        FileTargetPath = fileSource.FileTargetPath,
                        FileTargetName = Path.GetFileName(localFile) + (Path.GetExtension(localFile).ToLower() == ".jpg" ? "" : ".jpg")
                    });
                    raster.ToJpg();
                    // The first converted JPG supplies the result object itself, including
                    // whatever FileType Raster.Data set. That type is overwritten with "GLTF"
                    // further down.
                    if (result_image is null)
                    {
                        result_image = raster.Data();
                        result_image.FilesConverted?.ForEach(f =>
                        {
                            f.FileIndex = i;
                        });
                        i++;
                    }
                    else
                    {
                        // Later JPGs are indexed the same way and appended. The container list is
                        // created first in case Raster returned none.
                        List<FileSourceConverted> FilesConverted = raster.Data().FilesConverted;
                        FilesConverted?.ForEach(f =>
                        {
                            f.FileIndex = i;
                        });
                        result_image.FilesConverted = result_image.FilesConverted ?? new List<FileSourceConverted>();
                        result_image.FilesConverted.AddRange(FilesConverted);
                        i++;
                    }

                }
                // With no top-level JPGs there is still a container to hold the glTF entry.
                result_image = result_image ?? new FileSource()
                {
                    FilesConverted = new List<FileSourceConverted>()
                };



                // The first .gltf found anywhere. The branch condition guarantees one exists, so
                // First does not throw here.
                string file3d = new[] { "*.gltf" }
                    .Select(fileType =>
                                        Directory.GetFiles(extract_to, fileType, SearchOption.AllDirectories)
                                            .FirstOrDefault()).First(b => b != null);

                // The glTF entry carries the package Id, and its "files" metadata is filled in
                // once the companion files are known.
                var fileConverted = new FileSourceConverted
                {
                    Id = fileSource.Id,
                    FileIndex = i++,
                    FileName = Path.GetFileName(file3d),
                    FilePath = Path.GetDirectoryName(file3d),
                    Metadata = new Dictionary<string, string> { { "files", string.Empty } }
                };
                var files = new List<string>();
                var u3mFolder = Path.GetDirectoryName(file3d);
                // Every other file under the .gltf's folder, at any depth, counts as a dependency,
                // for example buffers and textures.
                foreach (string pr in Directory.GetFiles(u3mFolder, "*.*", SearchOption.AllDirectories).Where(b => b != file3d))
                {
                    // Make it relative
                    string fileRelPath = PathExtensions.MakeRelativePath(u3mFolder, pr);
                    // The caller is told each file together with the path the glTF will refer to
                    // it by and the glTF's index, before the list is stored.
                    OnAddedFileToTargetDir?.Invoke(pr, fileRelPath, fileConverted.FileIndex);
                    files.Add(fileRelPath);
                }
                // The relative paths are stored as a JSON array, for example
                // ["textures/a.png","scene.bin"].
                fileConverted.Metadata["files"] = JsonConvert.SerializeObject(files);
                result_image.FilesConverted.Add(fileConverted);
                // The "*.gltf" pattern always gives a .gltf extension here, so the type is set to
                // "GLTF". The check lower-cases the extension first.
                if (Path.GetExtension(file3d).ToLower() == ".gltf") result_image.FileType = "GLTF";
                return result_image;

                #endregion
            }

            #region Assets management ZIP OBJ MTL
            else if (Path.GetExtension(fileSource.FullFileSourcePath).Equals(".zip", StringComparison.OrdinalIgnoreCase) &&
                        new[] { "*.mtl", "*.stl" }
                        .Select(fileType =>
                                        Directory.GetFiles(extract_to, fileType, SearchOption.AllDirectories).FirstOrDefault())
                                        .Any(b => b != null))
            {
                // Convert all picture stored inside the targeted directory
                List<string> localFilesPath = Directory.GetFiles(extract_to, "*.jpg", SearchOption.TopDirectoryOnly).ToList();
                // Same JPG merge as the glTF branch, applied only when the source file itself is a
                // .zip containing a .mtl or .stl.
                FileSource localResult = null;
                int i = 1;
                // Each top-level JPG is converted and indexed from 1, following the same rules as
                // in the glTF branch.
                foreach (string localFile in localFilesPath)
                {
                    var raster = new Raster(new FileSource
                    {
                        Id = Guid.NewGuid(),
                        FileSourcePath = Path.GetDirectoryName(localFile),
                        FileSourceName = Path.GetFileName(localFile),
                        FileTargetPath = fileSource.FileTargetPath,
                        FileTargetName = Path.GetFileName(localFile) + (Path.GetExtension(localFile).ToLower() == ".jpg" ? "" : ".jpg")
                    });
                    raster.ToJpg();
                    if (localResult is null)
                    {
                        localResult = raster.Data();
                        localResult.FilesConverted?.ForEach(f =>
                        {
                            f.FileIndex = i;
                        });
                        i++;
                    }
                    else
                    {
                        List<FileSourceConverted> FilesConverted = raster.Data().FilesConverted;
                        FilesConverted?.ForEach(f =>
                        {
                            f.FileIndex = i;
                        });
                        localResult.FilesConverted = localResult.FilesConverted ?? new List<FileSourceConverted>();
                        localResult.FilesConverted.AddRange(FilesConverted);
                        i++;
                    }

                }

                // Guarantees a non-null container even when the archive has no top-level JPGs.
                localResult = localResult ?? new FileSource()
                {
                    FilesConverted = new List<FileSourceConverted>()
                };

                // Convert all the file ->
                string[] mtlFolderFiles = Directory.GetFiles(Path.GetDirectoryName(
                                                    new[] { "*.mtl", "*.stl" }
                                                    .Select(fileType =>
                                                                    Directory.GetFiles(extract_to, fileType, SearchOption.AllDirectories).FirstOrDefault())
                                                    .First(b => b != null)));
                // Lists the top-level files of the folder holding the first .mtl, or the first
                // .stl if there is no .mtl. Those files, including the model itself, are
                // registered as-is with consecutive indexes after the JPGs.
                foreach (var f in mtlFolderFiles)
                    localResult.FilesConverted.Add(new FileSourceConverted()
                    {
                        Id = fileSource.Id,
                        FileIndex = i++,
                        FileName = Path.GetFileName(f),
                        FilePath = Path.GetDirectoryName(f)
                    });

                // The type is "MTL" even when the match came from an .stl file.
                localResult.FileType = "MTL";
                return localResult;
            }
            #endregion

            #endregion

            #region Xtex2u3m studio conversion
            else if (Directory.GetFiles(extract_to, "*.xtex", SearchOption.AllDirectories).FirstOrDefault() is not null)
            {
                // Only the first .xtex in the tree is converted, into a u3m folder created under
                // the extraction root.
                var xtex = Directory.GetFiles(extract_to, "*.xtex", SearchOption.AllDirectories).FirstOrDefault();
                // The converter returns the u3m JSON as a string, which is written into the u3m
                // folder under the .xtex's base name.
                var json = Converters.Xtex2u3m.Convert(xtex,
                    Path.Combine(extract_to, "u3m"));

                // The .u3m file must exist before Compress runs so that it ends up inside the
                // archive.
                File.WriteAllText(Path.Combine(extract_to, "u3m", Path.GetFileNameWithoutExtension(xtex) + ".u3m"), json);

                // The new .u3ma sits beside the u3m folder in the extraction root, named after the
                // .xtex. For example, "fabric.xtex" gives "fabric.u3ma".
                var z_path = Path.Combine(extract_to, Path.GetFileNameWithoutExtension(xtex) + ".u3ma");

                // Zips the contents of the u3m folder, so the .u3m sits at the archive root.
                Compress(Path.Combine(extract_to, "u3m"),
                                    z_path);

                // Tells the caller the package's origin is now the generated .u3ma.
                OnOriginChanged?.Invoke(z_path);

                // The recursive call skips extraction and reruns the detection chain on the u3m
                // folder, where the written .u3m file can match. fileSource is unchanged, so
                // branches that test its extension still see the original one.
                return Data(Path.Combine(extract_to, "u3m"));
            }

            #endregion

            #region 3DU u3m
            else if (Path.GetExtension(fileSource.FullFileSourcePath).Equals(".u3ma", StringComparison.OrdinalIgnoreCase)
                     && Directory.GetFiles(extract_to, "group_*.json", SearchOption.TopDirectoryOnly).Count() > 0)
            {
                // Only the first top-level group_*.json is read. Its text is later attached to
                // every output as "u3m" metadata.
                var groupJson = Directory.GetFiles(extract_to, "group_*.json", SearchOption.TopDirectoryOnly).FirstOrDefault();
                using var r = new StreamReader(groupJson);
                var jsonString = r.ReadToEnd();
                // Parsed as dynamic, so a missing property only fails when it is used, and those
                // failures land in the catch blocks below.
                dynamic groupData = JsonConvert.DeserializeObject(jsonString);
                var groupFolder = Path.GetDirectoryName(groupJson);
                // Output indexes start at 0 and are shared by the preview and physics entries.
                int fileIndex = 0;
                var res = new FileSource
                {
                    FilesConverted = new List<FileSourceConverted>(),
                    FileType = "u3m",
                };

                FileSourceConverted preview = null;
                // First tries the preview named in the group JSON's custom section and converts it
                // to "preview.jpg" when it is not a JPG. Any failure, including a missing key,
                // falls back to a "preview.*" file in the same folder.
                try
                {
                    preview = Convert(Path.Combine(groupFolder, groupData.custom.Browzwear.preview.ToString()),
                        fileIndex, "preview.jpg");
                }
                catch
                {
                    // An exception thrown in this fallback still lets the finally block run, and
                    // then propagates.
                    preview = CheckForThePreviewFile(groupFolder, fileIndex);
                }
                finally
                {
                    // A preview takes index 0 and moves the counter. Without one, the physics
                    // entry takes index 0.
                    if (preview is not null)
                    {
                        fileIndex++;
                        res.FilesConverted.Add(preview);
                    }
                }

                // Search for physics file
                try
                {
                    // The physics file named in the group JSON is read whole into "physics"
                    // metadata. Missing keys or unreadable files are ignored, and no entry is
                    // added.
                    var physicsPath = Path.Combine(groupFolder, groupData.custom.Browzwear.material.physics.ToString());
                    using var phr = new StreamReader(physicsPath);
                    string physicsJson = phr.ReadToEnd();
                    res.FilesConverted.Add(new FileSourceConverted
                    {
                        Id = fileSource.Id,
                        FileIndex = fileIndex++,
                        FileName = Path.GetFileName(physicsPath),
                        FilePath = Path.GetDirectoryName(physicsPath),
                        Metadata = new Dictionary<string, string>
                        {
                            {"physics", physicsJson}
                        }
                    });
                }
                catch
                {

                }

                // Set the metadata and main file
                foreach (var f in res.FilesConverted)
                {
                    // Each entry gets its own copy of its metadata before the "u3m" key is added,
                    // so a dictionary shared with another object is not changed.
                    if (f.Metadata == null) f.Metadata = new Dictionary<string, string>();
                    else f.Metadata = new Dictionary<string, string>(f.Metadata);
                    // Existing "u3m" values are kept. Every other entry gets the raw group JSON.
                    if (!f.Metadata.ContainsKey("u3m")) f.Metadata.Add("u3m", jsonString);
                }

                return res;
            }
            #endregion

            #region u3m creation
            else if (Directory.GetFiles(extract_to, "*.u3m", SearchOption.AllDirectories).Where(file => file.EndsWith(".u3m", StringComparison.CurrentCultureIgnoreCase))
                .FirstOrDefault() is not null)
            {
                // The EndsWith filter is needed because a three-character extension pattern also
                // matches longer extensions on Windows: "*.u3m" would also return ".u3ma" files.
                var path = Directory.GetFiles(extract_to, "*.u3m", SearchOption.AllDirectories)
                  .Where(file => file.EndsWith(".u3m", StringComparison.CurrentCultureIgnoreCase))
                    .FirstOrDefault();
                // The whole .u3m is read once. Its folder is the base for every relative path it
                // contains.
                using var r = new StreamReader(path);
                var u3mFolder = Path.GetDirectoryName(path);
                int fileIndex = 0;
                var res = new FileSource
                {
                    FilesConverted = new List<FileSourceConverted>(),
                    FileType = "u3m",
                };
                var jsonString = r.ReadToEnd();
                JObject u3mObject = JsonConvert.DeserializeObject<JObject>(jsonString);
                u3m.U3mMaterial mat = null;

                // Schema "1.0" goes through the typed U3mMaterial model. Any other schema value
                // takes the raw-JObject path after this block. A missing "schema" key makes the
                // ToString call throw.
                if (u3mObject["schema"].ToString() == "1.0")
                {
                    // The typed model exposes Custom and the front basecolor texture used for
                    // preview lookup and dependency resolution.
                    mat = u3m.U3mMaterial.FromJson(jsonString);
                    
                    FileSourceConverted preview = null;
                    try
                    {
                        // The preview named in the custom section is used first. A missing key or
                        // failed cast throws into the fallback.
                        preview = Convert(Path.Combine(u3mFolder, ((Dictionary<string, dynamic>)mat.Custom)["Browzwear"].preview.ToString()),
                            fileIndex, "preview.jpg");
                    }
                    catch
                    {
                        // If no preview.* file exists either, the front basecolor texture is
                        // converted as the preview. The path's slashes are rewritten to the
                        // platform separator first.
                        preview = CheckForThePreviewFile(u3mFolder, fileIndex); // Look for preview file if no preview in mat
                        if(preview is null)
                        {
                            // An exception from this basecolor conversion is not caught here. The
                            // finally block still runs before it propagates.
                            if (!string.IsNullOrEmpty(mat?.Material?.Front?.Basecolor?.Texture?.Image?.Path))
                            {
                                // For example, "textures/base.png" becomes textures\base.png under
                                // u3mFolder on Windows.
                                var previewPath = Path.Combine(u3mFolder, String.Join(Path.DirectorySeparatorChar.ToString(), mat.Material.Front.Basecolor.Texture.Image.Path.Split('/', '\\')));
                                preview = Convert(previewPath, fileIndex, "preview.jpg");
                            }
                        }
                    }
                    finally
                    {
                        if (preview is not null)
                        {
                            fileIndex++;
                            res.FilesConverted.Add(preview);
                        }
                    }

                    // Support files references + freedom files
                    var image_dependency = u3m.Serialize.ToJson(mat, path1 =>
                    {
                        // The callback receives each file path referenced by the material. It
                        // strips leading slashes and normalises separators before resolving the
                        // path against u3mFolder.
                        var fnn = Path.Combine(u3mFolder, String.Join(Path.DirectorySeparatorChar.ToString(), path1.TrimStart('/', '\\').Split('/', '\\')));
                        // Each referenced file is converted and given the next FileIndex only when
                        // conversion produces a file.
                        var filec = Convert(fnn, fileIndex);

                        // The returned FileIndex string is what the serializer receives for that
                        // path. "-1" marks a reference with no converted file.
                        if (filec is not null)
                        {
                            fileIndex++;
                            res.FilesConverted.Add(filec);
                            return filec.FileIndex.ToString();
                        }
                        // A reference with no converted file does not consume an index.
                        return "-1";
                    });

                    // Search for physics file
                    try
                    {
                        // The physics path from the custom section is read into "physics"
                        // metadata. Errors are ignored and no entry is added.
                        var physicsPath = Path.Combine(u3mFolder, ((Dictionary<string, dynamic>)mat.Custom)["Browzwear"].material.physics.ToString());
                        using var phr = new StreamReader(physicsPath);
                        string physicsJson = phr.ReadToEnd();
                        res.FilesConverted.Add(new FileSourceConverted
                        {
                            Id = fileSource.Id,
                            FileIndex = fileIndex++,
                            FileName = Path.GetFileName(physicsPath),
                            FilePath = Path.GetDirectoryName(physicsPath),
                            Metadata = new Dictionary<string, string>
                            {
                                {"physics", physicsJson}
                            }
                        });
                    }
                    catch
                    {

                    }

                    // Set the metadata and main file
                    foreach (var f in res.FilesConverted)
                    {
                        // Each entry's metadata is copied before being changed, so dictionaries
                        // shared with other objects stay as they were.
                        if (f.Metadata == null) f.Metadata = new Dictionary<string, string>();
                        else f.Metadata = new Dictionary<string, string>(f.Metadata);
                        if (!f.Metadata.ContainsKey("u3m")) f.Metadata.Add("u3m", image_dependency);
                    }
                    return res;
                }

                // Any schema other than "1.0" ends up with FileType "u3m_v1+" and is read through
                // JObject paths instead of the typed model.
                res.FileType += "_v1+";
                FileSourceConverted file = null;
                try
                {
                    // Looks up material.front.preview.path. Each step is null-conditional, so a
                    // missing section gives null rather than throwing.
                    var jContainer = u3mObject?["material"]?["front"]?["preview"]?["path"]?.ToString();
                    if (!string.IsNullOrEmpty(jContainer))
                    {
                        var preview = Path.Combine(u3mFolder, String.Join(Path.DirectorySeparatorChar.ToString(), jContainer.TrimStart('/', '\\').Split('/', '\\')));
                        // If the referenced preview exists, it is converted under a name matching
                        // its extension. Otherwise a preview.* file in the folder is used. Convert
                        // applies the name only to non-JPG files.
                        file = File.Exists(preview)
                            ? Convert(preview, fileIndex, Path.GetExtension(preview).Equals(".png", StringComparison.OrdinalIgnoreCase) ? "preview.png" : "preview.jpg")
                            : CheckForThePreviewFile(u3mFolder, fileIndex);
                    }
                    else
                    {
                        // No preview path in the JSON: the folder's preview.* file, if any, is
                        // used.
                        file = CheckForThePreviewFile(u3mFolder, fileIndex);
                    }

                    // With no preview yet, the front basecolor texture becomes the preview.
                    if (file is null)
                    {
                        // The texture path is normalised the same way as the preview path before
                        // the existence check.
                        var jContainerPath = u3mObject?["material"]?["front"]?["basecolor"]?["texture"]?["image"]?["path"]?.ToString();

                        if (!string.IsNullOrEmpty(jContainerPath))
                        {
                            var path1 = Path.Combine(u3mFolder, String.Join(Path.DirectorySeparatorChar.ToString(), jContainerPath.TrimStart('/', '\\').Split('/', '\\')));
                            if (File.Exists(path1))
                            {
                                // A sibling named "<name>_recolor<ext>" takes precedence when
                                // present. For example, "base.png" becomes "base_recolor.png".
                                var newPath = Path.Combine(Path.GetDirectoryName(path1),
                                    $"{Path.GetFileNameWithoutExtension(path1)}_recolor{Path.GetExtension(path1)}");
                                // Falls back to the plain texture when no _recolor variant exists.
                                if (File.Exists(newPath)) path1 = newPath;
                                file = Convert(path1,
                                    fileIndex, Path.GetExtension(path1).Equals(".png", StringComparison.OrdinalIgnoreCase) ? "preview.png" : "preview.jpg");
                            }
                        }
                    }
                }
                catch
                {
                    // Any exception in the lookups above falls back to the folder's preview.*
                    // file.
                    file = CheckForThePreviewFile(u3mFolder, fileIndex);
                }
                finally
                {
                    // A found preview takes index 0, and the textures listed next follow it.
                    if (file is not null)
                    {
                        fileIndex++;
                        res.FilesConverted.Add(file);
                    }
                }

                // Output module files fonts, textures, etc..
                foreach (var pr in Directory.GetFiles(extract_to, "*.*", SearchOption.AllDirectories)
                    .Where(file => new[] { ".png", ".jpeg", ".jpg" }.Any(@extension => !Path.GetFileName(file).Equals("preview" + @extension, StringComparison.OrdinalIgnoreCase) && file.EndsWith(@extension, StringComparison.CurrentCultureIgnoreCase))).ToList())
                {
                    // Every .png, .jpg or .jpeg anywhere under the extraction root is registered
                    // as-is, except files named preview with those extensions. Each carries the
                    // raw .u3m JSON. The search covers extract_to, not just the .u3m's folder.
                    res.FilesConverted.Add(new FileSourceConverted
                    {
                        Id = fileSource.Id,
                        FileIndex = fileIndex++,
                        FileName = Path.GetFileName(pr),
                        FilePath = Path.GetDirectoryName(pr),
                        Metadata = new Dictionary<string, string>
                        {
                            {"u3m", jsonString}
                        }
                    });
                }

                // Search for physics file
                var physicsPath1 = Path.Combine(u3mFolder, "physics.json");
                // Only a file named physics.json beside the .u3m is checked in this branch. Read
                // errors are ignored.
                if (File.Exists(physicsPath1))
                {
                    try
                    {
                        using var phr = new StreamReader(physicsPath1);
                        var physicsJson = phr.ReadToEnd();
                        res.FilesConverted.Add(new FileSourceConverted
                        {
                            Id = fileSource.Id,
                            FileIndex = fileIndex++,
                            FileName = Path.GetFileName(physicsPath1),
                            FilePath = Path.GetDirectoryName(physicsPath1),
                            Metadata = new Dictionary<string, string>
                            {
                                {"physics", physicsJson}
                            }
                        });
                    }
                    catch
                    {

                    }
                }

                // Returns the preview, textures and optional physics entry, indexed in that order.
                return res;
            }
            #endregion

            #region Material.json format => u3m
            else if (Directory.GetFiles(extract_to, "material.json", SearchOption.AllDirectories).FirstOrDefault() is not null)
            {
                // Uses the first material.json found. As in the .xtex branch, it is converted into
                // a .u3m in a u3m folder, zipped to a .u3ma and then reprocessed.
                var mj = Directory.GetFiles(extract_to, "material.json", SearchOption.AllDirectories).FirstOrDefault();
                // The converter writes its assets into the u3m folder and returns the u3m JSON
                // text.
                var json = Converters.BWMaterialJson.BwMaterial2u3m.Convert(mj, Path.Combine(extract_to, "u3m"));
                File.WriteAllText(Path.Combine(extract_to, "u3m", Path.GetFileNameWithoutExtension(mj) + ".u3m"), json);

                // The .u3ma is named after the JSON file, which gives "material.u3ma" here.
                var z_path = Path.Combine(extract_to, Path.GetFileNameWithoutExtension(mj) + ".u3ma");

                Compress(Path.Combine(extract_to, "u3m"),
                    z_path);

                // The caller learns that the package origin is now the generated .u3ma.
                OnOriginChanged?.Invoke(z_path);

                // Recursion on the u3m folder, as in the .xtex branch, without extracting again.
                return Data(Path.Combine(extract_to, "u3m"));
            }
            #endregion

            #region Turntable

            // Detect Turntable structure Turntable/[uuid_v1].jpg
            else if (Path.GetFileName(fileSource.FullFileSourcePath).ToLower() == "__turntable.zip")
            {
                // A folder counts as a turntable root when at least one direct subfolder holds
                // top-level files ending in .jpg, matched in any case, or in .png.
                bool isRootDir(string s)
                {
                    return Directory.GetDirectories(s).Any(b => Directory.GetFiles(b, "*.*", SearchOption.TopDirectoryOnly).Any(file => file.ToLower().EndsWith(".jpg") || file.EndsWith(".png")));
                }

                var extractDir = extract_to;
                // Allows one wrapping folder: if the extraction root is not a turntable root, its
                // first subfolder is tried instead.
                if (!isRootDir(extractDir)) extractDir = Directory.GetDirectories(extractDir).FirstOrDefault() ?? extractDir; // looking for subfolder

                // If neither level qualifies, nothing is added and the empty-result check below
                // throws.
                if (isRootDir(extractDir))
                {
                    string actualCameraFileSource = null;

                    // The alphabetically first top-level file is offered to OnDifferentFileSource.
                    // Its answer becomes a per-image override.
                    var firstFileExtracted = Directory.GetFiles(extractDir, "*.*", SearchOption.TopDirectoryOnly)
                                              .OrderBy(b => b).FirstOrDefault(); ;
                    // With no top-level file, or no handler set, the override stays null and is
                    // not added.
                    if (firstFileExtracted is not null)
                        actualCameraFileSource = OnDifferentFileSource?.Invoke(firstFileExtracted);

                    // The list was created at the start of Data, so this only guards against a
                    // null.
                    result.FilesConverted = result.FilesConverted ?? new List<FileSourceConverted>();
                    {
                        // Each subfolder is a colourway, and its folder name is stored as
                        // "colorway" metadata on each of its images.
                        foreach (var colorFolder in Directory.GetDirectories(extractDir))
                        {
                            // Only top-level images of each colourway folder are taken.
                            var images = Directory.GetFiles(colorFolder, "*.*", SearchOption.TopDirectoryOnly)
                                ?.Where(file => file.ToLower().EndsWith(".jpg") || file.EndsWith(".png"));

                            // If every file name is an integer, images are sorted numerically: 1,
                            // 2, 10 rather than the text order 1, 10, 2. One non-numeric name
                            // switches the whole folder to text order.
                            foreach (var imageFile in images?.Any(b => !int.TryParse(Path.GetFileNameWithoutExtension(b), out _)) == true
                                      ? images.OrderBy(b => b)
                                      : images.OrderBy(b => int.Parse(Path.GetFileNameWithoutExtension(b))))
                            {
                                // The shared index counter runs across all colourways, so image
                                // indexes are unique within the package.
                                var image = new FileSourceConverted
                                {
                                    Id = fileSource.Id,
                                    FileIndex = index++,
                                    FileName = Path.GetFileName(imageFile),
                                    FilePath = Path.GetDirectoryName(imageFile),
                                    Metadata = new Dictionary<string, string>
                                    {
                                        {"colorway", new DirectoryInfo(colorFolder).Name},
                                        {"turntable", "generic"}
                                    }
                                };

                                // The override is added only when the handler returned a non-empty
                                // string.
                                if (!string.IsNullOrEmpty(actualCameraFileSource))
                                    image.Metadata.Add("overrideFileSource", actualCameraFileSource);

                                result.FilesConverted.Add(image);
                            }
                        }
                    }
                }

                result.FileType = "Turntable";

                // FileType is already set to "Turntable", but an archive with no qualifying images
                // is rejected with an exception instead of being returned empty.
                if (result.FilesConverted.Count == 0)
                    throw new Exception("Turntable does not contain any structured images (check your zip content)");
            }

            #endregion

            #region Zip file picture
            else if (Directory.GetFiles(extract_to, "*.jpg", SearchOption.AllDirectories).FirstOrDefault() is not null)
            {
                // Last resort: the first JPG anywhere in the tree becomes the package's image.
                var jpg = Directory.GetFiles(extract_to, "*.jpg", SearchOption.AllDirectories).FirstOrDefault();
                if (jpg is not null)
                {
                    // Unlike the tif branch, this keeps the package Id and writes into the parent
                    // of FileTargetPath.
                    var raster = new Raster(new FileSource
                    {
                        Id = fileSource.Id,
                        FileSourcePath = Path.GetDirectoryName(jpg),
                        FileSourceName = Path.GetFileName(jpg),
                        FileTargetPath = Directory.GetParent(fileSource.FileTargetPath).ToString(),
                        FileTargetName = fileSource.FileTargetName
                    });
                    // Conversion happens before Data so that the returned FileSource describes the
                    // output.
                    raster.ToJpg();
                    var fs = raster.Data();
                    fs.FileType = "ZipImage";
                    return fs;
                }
            }
            #endregion

            // Reached from the output.json, turntable and tif-layout-without-tif cases, or when
            // nothing matched.
            return result;
        }

        /// <summary>
        /// Turns an image path into a FileSourceConverted with the given index. A .jpg file is
        /// referenced in place under the package Id. Any other file goes through Processor.
        /// </summary>
        private FileSourceConverted Convert(string imgPath, int fileIndex, string convertedFileName = null)
        {
            // The comparison is case-sensitive, so ".JPG" also takes the conversion path.
            if (Path.GetExtension(imgPath) != ".jpg")
            {
                // Not a JPG, it needs to be converted
                var localSource = new FileSource
                {
                    Id = Guid.NewGuid(),
                    FileSourcePath = Path.GetDirectoryName(imgPath),
                    FileSourceName = Path.GetFileName(imgPath),
                    FileTargetPath = Directory.GetParent(fileSource.FileTargetPath).ToString(),
                    FileTargetName = convertedFileName ?? Guid.NewGuid().ToString() + ".jpg"
                };

                // The converted JPG goes to the parent of FileTargetPath, named convertedFileName
                // or a random GUID plus ".jpg". Only the first converted file is kept.
                var data = new Processor(localSource)?.Convert();
                var file = data?.FilesConverted?.FirstOrDefault();
                if (file is not null)
                {
                    file.FileIndex = fileIndex;
                    return file;
                }

                // Null tells callers nothing was produced. They then skip the entry without
                // consuming an index.
                return null;
            }
            else
                return new FileSourceConverted
                {
                    Id = fileSource.Id,
                    FileIndex = fileIndex,
                    FileName = Path.GetFileName(imgPath),
                    FilePath = Path.GetDirectoryName(imgPath),
                    Metadata = null
                };
        }

        /// <summary>
        /// Finds the first top-level "preview.*" file in path. It is returned as-is when it is a
        /// .jpg, and converted to "preview.jpg" otherwise. Null means there is no preview file or
        /// conversion produced nothing.
        /// </summary>
        private FileSourceConverted CheckForThePreviewFile(string path, int fileIndex = 0)
        {
            // Only the top level of path is searched, so previews in subfolders are ignored.
            var file = Directory.GetFiles(path, "preview.*", SearchOption.TopDirectoryOnly).FirstOrDefault();
            if (file is null) return null;

            // Unlike Convert, the conversion output goes to FileTargetPath itself, not its parent.
            if (Path.GetExtension(file) != ".jpg") // If this extension is not JPG, we need to convert it
            {
                var localSource = new FileSource
                {
                    Id = Guid.NewGuid(),
                    FileSourcePath = Path.GetDirectoryName(file),
                    FileSourceName = Path.GetFileName(file),
                    FileTargetPath = fileSource.FileTargetPath,
                    FileTargetName = "preview.jpg",
                };

                // File exist and is not jpg
                var data = new Processor(localSource)?.Convert();
                var f = data?.FilesConverted?.FirstOrDefault();
                if (f is not null)
                    f.FileIndex = fileIndex;
                return f;
            }

            // A JPG preview is referenced where it is, under the package Id.
            return new FileSourceConverted
            {
                Id = fileSource.Id,
                FileIndex = fileIndex,
                FileName = Path.GetFileName(file),
                FilePath = Path.GetDirectoryName(file),
                Metadata = null
            };
        }

        /// <summary>
        /// Returns a trim group's colour name and hex code. For "button" groups, this comes from
        /// the fabric named "Button"; for "zipper" groups, from "Puller". In both cases the item
        /// with id 0 is used.
        /// </summary>
        private static (string, string) GarmentColorHexName(Group group)
        {
            // Any other complexType, or no matching fabric or item, gives ("__NOT_ASSIGNED__",
            // null). That is the same marker the fabric colours use for special colours.
            switch (group.complexType)
            {
                case "button":
                    foreach (var fabric in group.fabrics)
                    {
                        if (fabric.name == "Button")
                        {
                            // Only item id 0 is considered. Other items of the part are ignored.
                            var item = fabric.items.FirstOrDefault(i => i.id == 0);
                            if (item is not null)
                            {
                                return (item?.colors?.diffuse?.name, item?.colors?.diffuse?.colorRGB?.ToHex());
                            }
                        }
                    }

                    break;
                case "zipper":
                    foreach (var fabric in group.fabrics)
                    {
                        if (fabric.name == "Puller")
                        {
                            var item = fabric.items.FirstOrDefault(i => i.id == 0);
                            if (item is not null)
                            {
                                return (item?.colors?.diffuse?.name, item?.colors?.diffuse?.colorRGB?.ToHex());
                            }
                        }
                    }

                    break;
            }

            // A null colour code goes with the marker, so callers get no hex value.
            return ("__NOT_ASSIGNED__", null);
        }

        /// <summary>
        /// Returns true when at least one direct subfolder of s holds a top-level file ending in
        /// .jpg (any case) or .png.
        /// </summary>
        private static bool isRootDir(string s)
        {
            return Directory.GetDirectories(s).Any(
                b => Directory.GetFiles(b, "*.*", SearchOption.TopDirectoryOnly).Any(
                    file => file.ToLower().EndsWith(".jpg") || file.EndsWith(".png")));
        }
    }
}
