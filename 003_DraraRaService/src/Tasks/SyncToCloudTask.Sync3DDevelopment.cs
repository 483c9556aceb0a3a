/*
 * Syncs a 3D development source file, together with the Turntable and Techpack folders beside it,
 * to DraraRa. Start resolves the style or material record and the company, then clears a working
 * folder and builds a turntable zip in it. That zip comes from data.js frame exports, an archive
 * generated from a .zprj file, or a zip found in the folder. Start also builds or locates a
 * techpack zip, and converts the source, techpack and turntable into previews. Uploads are queued,
 * and Hangfire continuations chained onto the last job id link metadata, send the result message,
 * update status, remove the working folder and optionally delete the source.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using DraraRa.Service.Helpers;
using DraraRa.Service.Helpers.Extensions;
using DraraRa.Service.Services;
using DraraRa.Service.Services.Communication;
using Dapper;
using Dapper.FluentMap;
using Hangfire;
using IdentityServer4.AccessTokenValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using TusDotNetClient;
using Cyrivia.Core.Domain.Profile;
using Cyrivia.Core.Domain.Storage;
using Path = System.IO.Path;
using UploadFormats = DraraRa.Service.Helpers.UploadFormats;

namespace DraraRa.Service.Tasks
{
    public partial class SyncToCloudTask
    {
        /// <summary>
        /// The sibling folders Turntable, Techpack and .config are all read from the folder that
        /// holds filePath. Any exception sets the record to FAILED with the exception text, sends
        /// an error message and is rethrown.
        /// </summary>
        public async Task Start(string filePath, Guid dbrecordId, string masterFolder, bool notifyFrontend,
            string userId, bool deleteSourceFileDir, TimeSpan? deleteIn, string headerId,
            Dictionary<string, string> additionalMetadata)
        {
            var ctx = $"user:{userId}, file: {filePath}, master folder: {masterFolder}, header id: {headerId}";

            _logger.LogInformation("Starting 3d Development sync for {ctx}", ctx);
            // This message goes out before any lookup or check, so even a run that fails at once
            // announces its start first.
            NamedPipes.SendMessage(
                "Starting 3D development sync to DraraRa. You will be notified when it's completed!");

            try 
            {
                var fileName = Path.GetFileName(filePath);
                // The trimmed file name without extension is the style or material id; for example
                // "ST-100 .zprj" gives "ST-100".
                var materialOrStyleId = Path.GetFileNameWithoutExtension(fileName).Trim();

                // A non-empty headerId skips the lookup and is taken as existing. Item2 is the
                // record id used for the working folder and every callback, and Item3 is the
                // master folder.
                var exists = !string.IsNullOrEmpty(headerId)
                    ? (true, headerId, masterFolder)
                    : await CheckIfMaterialOrStyleExists(materialOrStyleId, userId, masterFolder);

                var companyDomain = _configuration.GetValue<string>("CompanyDomain");
                var companyResult = _companyLookup.GetCompany(userId, companyDomain);
                // Guid.Parse throws on an id that is not a Guid, which lands in the catch block.
                var companyId = Guid.Parse(companyResult.Id);

                // This runs only after the company lookup, so a failing lookup is reported before
                // a missing style or material.
                if (!exists.Item1) throw new Exception("Style or Material no loger exists");

                var settings = new Settings(_configuration) { user = new DraraRa.Service.Model.User() { Id = userId } };

                var user = new DraraRaApiService(_configuration, _logger).UserInfo(userId);

                var newFileId = Guid.NewGuid();
                // The working folder is keyed by user, style or material id and this run's record,
                // so files of another run of the same item never end up in the zips or previews.
                var workingPath = Path.Combine(settings.TempDir, ".convert", userId, exists.Item2 + "_" + dbrecordId);

                // Leftovers must go because later branches test File.Exists(ttZipPath) to decide
                // whether a turntable was produced; a stale __turntable.zip would be taken as this
                // run's.
                if (Directory.Exists(workingPath))
                    Directory.Delete(workingPath, true);

                Directory.CreateDirectory(Path.Combine(workingPath, "previews"));

                await UpdateStatus(dbrecordId, "UPLOADING", 1, userId, "Processing files locally");

                // A .config/.dontupdatehdr marker beside the source turns off header updates. The
                // source is then not converted or queued as original, the techpack header callback
                // is skipped, and without a turntable the queue stays empty.
                var updateHeader = !System.IO.File.Exists(Path.Combine(Path.GetDirectoryName(filePath),
                    ".config", ".dontupdatehdr"));

                var fileAdditionalMetadataFilePath = Path.Combine(Path.GetDirectoryName(filePath), ".config",
                    "additional.meta");
                // Values from .config/additional.meta win over the passed additionalMetadata,
                // whose keys are copied only when missing. For example, a file holding {season:
                // SS} and a passed {season: FW, brand: X} give {season: SS, brand: X}.
                var fileMetadata =
                    System.IO.File.Exists(fileAdditionalMetadataFilePath)
                        ? JsonConvert.DeserializeObject<Dictionary<string, string>>(
                            System.IO.File.ReadAllText(fileAdditionalMetadataFilePath))
                        : new Dictionary<string, string>();
                if (additionalMetadata != null)
                    foreach (var key in additionalMetadata.Keys)
                    {
                        if (fileMetadata.Keys.Contains(key))
                            continue;

                        fileMetadata[key] = additionalMetadata[key];
                    }

                _logger.LogInformation("Looking if turntable exists first .For {ctx}", ctx);

                Dictionary<string, List<string>> turntablePreviewColors = null;
                
                // Every later turntable decision is made by checking whether a file exists at this
                // fixed path.
                var ttZipPath = Path.Combine(workingPath, "__turntable.zip");

                var shouldAppendTT = false;
                
                // generating turntable colorways previews
                if (Directory.Exists(Path.Combine(Path.GetDirectoryName(filePath), "Turntable")))
                {
                    turntablePreviewColors = new Dictionary<string, List<string>>();
                    // Only the first data.js found at any depth under Turntable is used.
                    var ttDataPath = Directory
                        .GetFiles(Path.Combine(Path.GetDirectoryName(filePath), "Turntable"),
                            "data.js", SearchOption.AllDirectories).FirstOrDefault();
                    if (!string.IsNullOrEmpty(ttDataPath))
                    {
                        _logger.LogInformation(
                            "Browzwear turntable found. Checking colorways. For {ctx}",
                            ctx);
                        var data = System.IO.File.ReadAllText(ttDataPath, System.Text.Encoding.UTF8);

                        // The greedy capture takes everything from the first "load(" to the last
                        // ")" on a line, and that text is parsed as a JSON object.
                        var match = Regex.Match(data, @"load\((.*)\)");

                        if (match.Groups.Count == 2)
                        {
                            var dataDirPath = Path.GetDirectoryName(ttDataPath);

                            var ttData = JsonConvert.DeserializeObject<JObject>(match.Groups[1].Value);

                            // Each colorway is an array: item 0 is the frame folder under the
                            // data.js folder, and item 1 is the display name, made path-safe for
                            // use as the zip folder name.
                            var colorways = ttData["colorways"] as JArray;

                            if (colorways?.Count > 0)
                            {
                                // The zip is created only when at least one colorway exists, so a
                                // data.js without colorways leaves no turntable.
                                using var ttZip = new ZipArchive(
                                    System.IO.File.Open(
                                        ttZipPath,
                                        FileMode.Create,
                                        FileAccess.ReadWrite), ZipArchiveMode.Create);
                                {
                                    
                                    shouldAppendTT = updateHeader;
                                    
                                    // The source goes in at the zip root. FileShare.ReadWrite lets
                                    // it be read while another process still holds it open for
                                    // writing.
                                    using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                    {
                                        var oldEntryStream = ttZip
                                            .CreateEntry(Path.GetFileName(filePath)).Open();
                                        fileStream.CopyTo(oldEntryStream);
                                        oldEntryStream.Close();
                                    }

                                    foreach (var colorway in colorways)
                                    {
                                        var colorwayArr = (JArray) colorway;

                                        var cwName = colorwayArr[1].ToString().ReplaceNonAsciiPathCharacters("-");

                                        turntablePreviewColors[cwName] = new List<string>();

                                        // Frames are numbered from 1, and frame 1 fixes the
                                        // extension for the colorway: jpg if 1.jpg exists,
                                        // otherwise png. Copying stops at the first missing
                                        // number, so frames 1, 2, 3 and 5 store only 1 to 3.
                                        var i = 1;
                                        var ext = "png";

                                        if (System.IO.File.Exists(Path.Combine(dataDirPath, colorwayArr[0].ToString(),
                                                $"{i}.jpg")))
                                            ext = "jpg";

                                        while (System.IO.File.Exists(Path.Combine(dataDirPath, colorwayArr[0].ToString(),
                                                   $"{i}.{ext}")))
                                        {
                                            // Each frame becomes entry <colorway>/<n>.<ext>,
                                            // giving one folder per colorway beside the source at
                                            // the root.
                                            using var ttFileStream = new FileStream(
                                                Path.Combine(dataDirPath, colorwayArr[0].ToString(), $"{i}.{ext}"),
                                                FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                            var tEntryStream = ttZip
                                                .CreateEntry($"{cwName}/{i}.{ext}").Open();
                                            ttFileStream.CopyTo(tEntryStream);
                                            tEntryStream.Close();
                                            i++;
                                        }

                                        _logger.LogInformation(
                                            "Found colorway {cwname} with {previewscount} previews. For {ctx}",
                                            cwName, i.ToString(), ctx);
                                    }
                                }
                            }
                        }
                        else
                        {
                            _logger.LogInformation(
                                "No turntable colorways found. For {ctx}",
                                ctx);
                        }
                    } // Browzwear end
                    else if (Path.GetExtension(filePath).ToLower() == ".zprj" &&
                             UploadFormats.CLO.GenerateTurntable(Path.Combine(Path.GetDirectoryName(filePath), "Turntable"),
                                 filePath, ttOutPath: null, ttZipPath, this._logger))
                    {
                        // turntable archive generated from the CLO file
                    } else // in case if neither Browzwear nor CLO SW
                    {
                        // This branch is reached when there is no data.js and the file is not a
                        // .zprj, or the turntable generation returned false. The first zip
                        // anywhere under Turntable is then copied in as the turntable.
                        var ttZipFile = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(filePath), "Turntable"),
                            "*.zip", SearchOption.AllDirectories).FirstOrDefault();

                        if (ttZipFile != null)
                        {
                            _logger.LogInformation(
                                "Found ZIP archinve {file} in turntable folder. Trying to use it as a turntable. For {ctx}",
                                ttZipFile, ctx);
                            // File.Copy throws if the target exists; the working folder was
                            // emptied at the start, so it does not.
                            System.IO.File.Copy(ttZipFile, ttZipPath);
                            shouldAppendTT = updateHeader;
                            
                            using var ttZip = new ZipArchive(
                                System.IO.File.Open(
                                    ttZipPath,
                                    FileMode.Open,
                                    FileAccess.ReadWrite), ZipArchiveMode.Update);
                            {
                                var zipEntry = ttZip.Entries.FirstOrDefault(e =>
                                    e.FullName.Contains(Path.AltDirectorySeparatorChar) && new[] {".jpg", ".png"}
                                        .Contains(Path.GetExtension(e.FullName).ToLower()));

                                _logger.LogInformation("Inserting original file into zip turntable. For {ctx}", ctx);

                                if (zipEntry != null)
                                {
                                    var dir = "";
                                    var split = zipEntry.FullName.Split(Path.AltDirectorySeparatorChar);
                                    if (split.Count() == 3)
                                    {
                                        dir = split[0] + Path.AltDirectorySeparatorChar;
                                    }

                                    using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                    {
                                        var oldEntryStream = ttZip
                                            .CreateEntry(dir + Path.GetFileName(filePath)).Open();
                                        fileStream.CopyTo(oldEntryStream);
                                        oldEntryStream.Close();
                                    }
                                }
                            }
                            
                        }
                        else _logger.LogInformation("Turntable is not found.For {ctx}",
                            ctx);
                    }
                }
                else _logger.LogInformation("Turntable is not found.For {ctx}",
                    ctx);

                // The source itself is converted only when headers are updated and no turntable
                // zip was built; otherwise previews and header stay null unless a techpack
                // supplies them.
                if (updateHeader &&
                    !System.IO.File.Exists(ttZipPath)
                   )
                    _logger.LogInformation(
                        "Trying to convert the original file. For {ctx}",
                        ctx);

                (List<FilePreview> previews, string header) previews = updateHeader &&
                                         !System.IO.File.Exists(ttZipPath)
                    ? ConvertFile(userId, newFileId, companyId, filePath,
                        Path.Combine(workingPath, "previews"), 1)
                    : (null, null);

                string techpackZipPath = null;
                _logger.LogInformation("Looking if techpack exists first .For {ctx}", ctx);
                // generating TP
                if (Directory.Exists(Path.Combine(Path.GetDirectoryName(filePath), "Techpack")))
                {
                    // There are two ways to get a techpack zip. The folder of the first
                    // output.json found at any depth is zipped fresh into the working folder;
                    // failing that, the first zip directly in Techpack (subfolders not searched)
                    // is used where it lies.
                    var techpackJsonPath = Directory
                        .GetFiles(Path.Combine(Path.GetDirectoryName(filePath), "Techpack"),
                            "output.json", SearchOption.AllDirectories).FirstOrDefault();

                    if (techpackJsonPath != null)
                    {
                        var dirPath = Path.GetDirectoryName(techpackJsonPath);
                        techpackZipPath = Path.Combine(workingPath, "Techpack.zip");
                        ZipFile.CreateFromDirectory(dirPath, techpackZipPath, CompressionLevel.Fastest, false);
                    }
                    else
                        techpackZipPath = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(filePath), "Techpack"),
                            "*.zip").FirstOrDefault();
                }

                // getting techpack objects indepdendently
                if (!String.IsNullOrEmpty(techpackZipPath))
                {
                    _logger.LogInformation("Browzwear TP is found. Extracting Info. For {ctx}",
                        ctx);

                    // Techpack previews replace the source previews and header only when
                    // conversion yields at least one preview; their Origin is cleared first.
                    var (techpackPreviews, techpackHeader) = ConvertFile(userId, newFileId, companyId,
                        techpackZipPath,
                        Path.Combine(workingPath, "previews", "techpack"), 1);

                    if (techpackPreviews.Count > 0)
                    {
                        techpackPreviews.ForEach(a => a.Origin = null);
                        previews.previews = techpackPreviews;
                        previews.header = techpackHeader;
                        _logger.LogInformation(
                            "Browzwear TP processing completed. For {ctx}",
                            ctx);
                    }
                    else
                    {
                        _logger.LogInformation(
                            "Could not extract any info from Browzwear TP. For {ctx}",
                            ctx);
                    }
                }

                // id holds the latest Hangfire job id, and each later step is chained after it so
                // the steps run in order.
                string id = null;
                var queue = new Queue<FileUploadParams>();

                if (updateHeader)
                {
                    // queue original and preview images for upload
                    if (!System.IO.File.Exists(ttZipPath) || !string.IsNullOrEmpty(techpackZipPath))
                    {
                        queue.Enqueue(uploadService.UploadOrigin(dbrecordId, userId, filePath, newFileId, 1));

                        var metadataPath = Path.Combine(Path.GetDirectoryName(filePath), ".config",
                            Path.GetFileName(filePath) + ".json");
                        if (System.IO.File.Exists(metadataPath))
                        {
                            queue.Enqueue(uploadService.UploadOrigin(dbrecordId, userId, metadataPath, newFileId, 1));
                        }

                        foreach (var file in previews.previews ?? new List<FilePreview>())
                        {
                            queue.Enqueue(uploadService.UploadPreview(dbrecordId, userId, file));
                        }
                    }
                }

                // With neither a turntable zip nor a techpack, nothing in the queue is uploaded.
                // Only an error message job is created, and the cleanup below chains to it.
                if (!System.IO.File.Exists(ttZipPath) && string.IsNullOrEmpty(techpackZipPath))
                {
                    if (!string.IsNullOrEmpty(id))
                        id = BackgroundJob.ContinueJobWith(id, () =>
                            NamedPipes.SendMessage("ERROR! Turntable or Techpack files are not found in the folder."));
                    else
                        id = BackgroundJob.Enqueue(() =>
                            NamedPipes.SendMessage("ERROR! Turntable or Techpack files are not found in the folder."));
                }
                else
                {
                    if (System.IO.File.Exists(ttZipPath))
                    {
                        // The turntable gets its own file id, so its archive, its override source
                        // and its previews are stored apart from the source file.
                        var ttFileId = Guid.NewGuid();

                        var ttPreviewsResult = ConvertFile(userId, ttFileId, companyId, ttZipPath,
                            Path.Combine(workingPath, "previews", "turntable"), 1);

                        var ttPreviews =
                            new Dictionary<string, List<FilePreview>>();

                        string overrideFileSource = null;

                        foreach (var preview in ttPreviewsResult.Item1)
                        {
                            // Each turntable preview points back at the uploaded archive, for
                            // example storage/<company>/<ttFileId>/1/__turntable.zip.
                            preview.Origin = $"storage/{companyId}/{ttFileId}/1/{Path.GetFileName(ttZipPath)}";

                            // Previews without colorway metadata are left out of ttPreviews, so
                            // they are neither queued nor passed to the turntable callback.
                            var colorwayName = preview.Metadata?.ContainsKey("colorway") ?? false
                                ? preview.Metadata["colorway"]
                                : "";

                            if (!string.IsNullOrEmpty(colorwayName))
                            {
                                if (!ttPreviews.ContainsKey(colorwayName))
                                    ttPreviews[colorwayName] = new List<FilePreview>();

                                ttPreviews[colorwayName].Add(preview);
                            }
                            
                            // When several previews name an overrideFileSource, the last one wins
                            // and only that file is queued.
                            if (preview.Metadata?.ContainsKey("overrideFileSource") ?? false)
                            {
                                overrideFileSource = preview.Metadata["overrideFileSource"];
                            }
                        }

                        queue.Enqueue(uploadService.UploadOrigin(dbrecordId, userId, ttZipPath, ttFileId, 1));

                        if (!string.IsNullOrEmpty(overrideFileSource))
                        {
                            queue.Enqueue(uploadService.UploadOrigin(dbrecordId, userId, overrideFileSource, ttFileId, 1));
                        }

                        foreach (var colorway in ttPreviews.Keys)
                        {
                            foreach (var file in ttPreviews[colorway])
                            {
                                queue.Enqueue(uploadService.UploadPreview(dbrecordId, userId, file));
                            }
                        }
                        
                        // This pass runs after the previews are queued. It rewrites the same
                        // preview objects that ttPreviews holds, so CallbackTurntable, created
                        // afterwards, receives the new FileSource and side labels.
                        foreach (var ttPreview in ttPreviewsResult.Item1)
                        {
                            if (ttPreview.Metadata?.ContainsKey("overrideFileSource") ?? false)
                            {
                                // FileSource becomes the stored path of the override file under
                                // the turntable file id, matching the override upload queued
                                // above; the key is then dropped from the metadata.
                                ttPreview.FileSource =
                                    $"storage/{companyId}/{ttFileId}/1/{Path.GetFileName(ttPreview.Metadata["overrideFileSource"])}";
                                ttPreview.Metadata.Remove("overrideFileSource");
                            }

                            // The previews sharing this preview's colorway, in converter order,
                            // form the set that the side labels are picked from.
                            var cwPreviewsSet = ttPreviewsResult.Item1.Where(a => a.Metadata["colorway"] == ttPreview.Metadata["colorway"]).ToArray();
                            
                            // The lowest FileIndex in a colorway is labelled Front.
                            if (ttPreview.FileIndex == cwPreviewsSet.Min(a => a.FileIndex))
                                ttPreview.Metadata["side"] = "Front";

                            if (cwPreviewsSet.Count() >= 4)
                            {
                                // These are positions in the colorway set. The integer division
                                // runs before Math.Ceiling, so 10 previews give side index 2 and
                                // back index 5, and 4 previews give 1 and 2.
                                var sideIndex = (int) Math.Ceiling((double)(cwPreviewsSet.Count() / 4));
                                var backIndex = (int) Math.Ceiling((double)(cwPreviewsSet.Count() / 2));

                                if (ttPreview.FileIndex == cwPreviewsSet[sideIndex].FileIndex)
                                    ttPreview.Metadata["side"] = "Side";

                                if (ttPreview.FileIndex == cwPreviewsSet[backIndex].FileIndex)
                                    ttPreview.Metadata["side"] = "Back";
                            }
                        }
                        
                        // UploadAll sends the whole queue and returns the job id that the
                        // callbacks chain after.
                        id = uploadService.UploadAll(queue);

                        //  this means that we have both turntable and techpack, we should add original file to header
                        if (updateHeader && !string.IsNullOrEmpty(techpackZipPath))
                        {
                            // With both a turntable and a techpack, the header callback for the
                            // techpack previews runs first with frontend notification off. After
                            // it, the turntable callback runs with notification on.
                            id = BackgroundJob.ContinueJobWith<SyncToCloudTask>(id, _ => _.Callback(dbrecordId,
                                masterFolder, companyId.ToString(), previews.previews, previews.header, exists.Item2, user, false,
                                fileMetadata, "MetadataImageUploadCallback"));
                        }

                        // connecting turntable previews to server metadata
                        id = BackgroundJob.ContinueJobWith<SyncToCloudTask>(id, _ => _.CallbackTurntable(dbrecordId,
                            masterFolder, companyId.ToString(), ttPreviews, exists.Item2, user, true, fileMetadata));
                    }
                    else if (queue.Count > 0 && !string.IsNullOrEmpty(techpackZipPath))
                    {
                        // Without a turntable, the queued source or techpack previews are uploaded
                        // and linked through Callback using the caller's notifyFrontend flag.
                        id = uploadService.UploadAll(queue);
                        id = BackgroundJob.ContinueJobWith<SyncToCloudTask>(id, _ => _.Callback(dbrecordId,
                            masterFolder, companyId.ToString(), previews.previews, previews.header, exists.Item2, user, notifyFrontend,
                            fileMetadata, "MetadataImageUploadCallback"));
                    }

                    // The success message is chained to the last callback, not to the uploads, so
                    // it appears only after metadata is linked. With nothing queued it is sent at
                    // once, and the cleanup below chains to it.
                    if (string.IsNullOrEmpty(id))
                        id = BackgroundJob.Enqueue(() =>
                            NamedPipes.SendMessage(
                                "SUCCESS! Successfully synced 3D Development with DraraRa."));
                    else
                        BackgroundJob.ContinueJobWith(id, () =>
                            NamedPipes.SendMessage(
                                "SUCCESS! Successfully synced 3D Development with DraraRa."));
                }

                // The status update, working-folder removal and optional deletion all chain to the
                // same id. If uploads were queued, the success message also chains to that id, so
                // these steps have no fixed order among themselves.
                BackgroundJob.ContinueJobWith<SyncToCloudTask>(id, _ => this.UpdateStatus(dbrecordId, "DELETING", 100, userId,
                    "Cleaning up temporary files"));

                BackgroundJob.ContinueJobWith<JanitorTask>(id,
                    (_) => _.TryToDeleteOrQueueForLaterIfFailed(workingPath, userId));

                // After the deleteIn delay, deleteSourceFileDir chooses between removing the
                // source's whole folder and removing just the file.
                if (deleteIn is not null)
                    BackgroundJob.ContinueJobWith<SyncToCloudTask>(id, (_) =>
                        _.DeleteIn((deleteSourceFileDir ? Path.GetDirectoryName(filePath) : filePath),
                            deleteIn.Value, userId));
            }
            catch (Exception e)
            {
                // A failure is reported three ways: in the log, over the pipe, and on the record
                // with the full exception text. It is then rethrown so the caller sees it.
                _logger.LogError(e, "Sync 3d Development failed with exception user:{user}, file: {path}, master folder: {mf}, header id: {headerid}", userId, filePath, masterFolder, headerId);
                NamedPipes.SendMessage("ERROR! Error while syncing 3D development to DraraRa. Collect your logs and contact support.");
                await UpdateStatus(dbrecordId, "FAILED", 100, userId, e.ToString());
                throw e;
            }
        }
    }
}
