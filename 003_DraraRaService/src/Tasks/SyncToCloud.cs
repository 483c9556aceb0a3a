/*
 * Turns a sync request into cloud uploads. SyncToDrarara walks the request's directory entries.
 * For each one it builds a techpack archive, turntable images or a filtered file list, converts
 * eligible files into previews through ConvertFile, and records the outcome in a
 * SyncResultMessage. It uploads nothing itself: it fills one queue of original files and one of
 * previews, hands both to ServerUpload.UploadAll, and then chains Hangfire continuations for
 * Callback, a success message, a DELETING status and working-directory cleanup. UploadOrigin and
 * UploadPreview are separate multipart upload jobs, and each first exchanges the stored refresh
 * token for an access token. The catch blocks report through UpdateStatus with "FAILED", after
 * which later UpdateStatus calls leave the record unchanged.
 */
using DraraRa.Service.Helpers;
using DraraRa.Service.Helpers.Extensions;
using DraraRa.Service.Model.Communication.Sync;
using DraraRa.Service.Services;
using DraraRa.Service.Services.Communication;
using Hangfire;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Cyrivia.Core.Domain.Storage;
using Cyrivia.Core.FileProcessor;
using Directory = System.IO.Directory;
using UploadFormats = DraraRa.Service.Helpers.UploadFormats;

namespace DraraRa.Service.Tasks
{
    /// <summary>
    /// Hangfire runs the Callback and UpdateStatus continuations on instances of this class, so it
    /// must stay resolvable with the constructor's dependencies.
    /// </summary>
    public class SyncToCloud
    {
        /// <summary>
        /// Builds the per-file upload jobs and the combined job that SyncToDrarara continues from.
        /// </summary>
        private readonly ServerUpload serverUpload;
        /// <summary>
        /// Resolves the company of a user within the configured CompanyDomain; its Id is parsed as
        /// a Guid and goes into every storage path.
        /// </summary>
        private readonly ProfileLookupService _companyLookup;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Holds the per-sync upload record whose status, percentage and description UpdateStatus
        /// rewrites.
        /// </summary>
        private readonly UploadDbService _uploadDbService;
        private readonly ILogger<Program> _logger;

        public SyncToCloud(UploadDbService uploadDbService, IConfiguration configuration, ProfileLookupService companyLookup, ILogger<Program> logger, ServerUpload serverUpload)
        {
            _uploadDbService = uploadDbService;
            _configuration = configuration;
            _companyLookup = companyLookup;
            _logger = logger;
            this.serverUpload = serverUpload;
        }

        /// <summary>
        /// The method has no awaits, so it runs synchronously despite being async. CompletedOn is
        /// stamped on every status change, including intermediate ones such as UPLOADING at 0%.
        /// </summary>
        public async Task UpdateStatus(Guid uploadId, string status, int percent, string userId, string description)
        {
            var record = _uploadDbService.GetRecord(uploadId);
            if (record is not null)
            {
                // FAILED is terminal. This return also skips RemoveFinished, so a later call
                // cannot overwrite a failure. For example, the DELETING step that runs on any
                // finished state leaves a FAILED record as it is.
                if (record.Status == "FAILED")
                    return;
                record.CompletedOn = DateTime.UtcNow;
                record.Description = description;
                record.Status = status;
                record.PercentDone = percent;
                _uploadDbService.UpdateRecord(record);
            }
            // Runs even when no record exists for uploadId, so finished records of the user are
            // pruned on every non-failed call.
            _uploadDbService.RemoveFinished(userId);
        }

        /// <summary>
        /// With zero attempts, Hangfire does not retry. The rethrown exception moves the job
        /// straight to Failed, and continuations that wait for success do not start.
        /// </summary>
        [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
        public async Task UploadOrigin(string jobName, string absolutFilePath, Guid dbrecordId, string userId, string storageFileName, Guid imageId, int fileVersion = 1)
        {
            // The same context string is reused in every log line and in the error path, so one
            // upload can be traced from start to failure.
            var logCtx = $"user id: {userId} , file: {absolutFilePath} , image id: {imageId} ";
            _logger.LogInformation("Starting ORIGIN upload : {ctx}", logCtx);
            try
            {
                // Settings gets the user id before the refresh token is read through it.
                var settings = new Settings(_configuration)
                {
                    user = new Model.User { Id = userId }
                };
                var refreshToken = settings.Get("refresh_token");

                // With no stored token, the job ends as succeeded with nothing uploaded and the
                // upload record untouched.
                if (string.IsNullOrEmpty(refreshToken))
                    return;

                var oauth = _configuration.GetSection("IdentityServer");

                // Exchanges the refresh token at the configured authority, using the client id and
                // secret from the IdentityServer section. A null result means the exchange failed.
                var accessToken = Auth.RefreshAccessToken(
                    oauth.GetValue<string>("Authority"),
                    oauth.GetValue<string>("ClientId"),
                    oauth.GetValue<string>("ClientSecret"),
                    refreshToken);

                if (accessToken == null)
                {
                    // After the token is cleared, later jobs for this user take the empty-token
                    // return above. This branch also ends without an exception, so Hangfire
                    // records success.
                    settings.Set("refresh_token", ""); //slight misuse but we have no "unset" method
                }
                else
                {
                    // The using declaration keeps the stream open until the method returns, which
                    // is after PostAsync has read the whole body through StreamContent.
                    using var fileStream = new FileStream(absolutFilePath, FileMode.Open, FileAccess.Read);
                    var http = new HttpClient();
                    // HttpClient's default timeout of 100 seconds would abort long uploads of
                    // large files, so it is raised to one hour.
                    http.Timeout = TimeSpan.FromHours(1);
                    http.DefaultRequestHeaders.Add("Authorization", $"Bearer {accessToken}");
                    var content = new MultipartFormDataContent();
                    // The form part is named "file", and its file name goes through
                    // ToStorageFilename. For example, "My Coat (v2).zip" becomes "my coat
                    // -v2-.zip": the parentheses turn into hyphens, the space stays and everything
                    // is lowercased.
                    content.Add(new StreamContent(fileStream), "file", ToStorageFilename(Path.GetFileName(storageFileName)));
                    _logger.LogInformation("Starting ORIGIN upload of the file with the size of {size} bytes: {ctx}", fileStream.Length, logCtx);
                    // PAPIUrl is concatenated directly with "api/", so it has to end with a slash.
                    // The query carries the image id and version that the server files the upload
                    // under.
                    var response = await http.PostAsync($"{settings.PAPIUrl}api/{_configuration.GetValue<string>("CompanyDomain")}/Sync/UploadOrigin" + $"?imageId={imageId.ToString()}" + $"&version={fileVersion}", content);
                    // Only 200 counts as success. Any other status, including other 2xx codes,
                    // raises the exception below.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        var status = response.StatusCode;
                        var errStr = await response.Content.ReadAsStringAsync();
                        // The response body goes into the message, and from there into the FAILED
                        // description written in the catch block.
                        throw new Exception($"Server responded with status {status} and message {errStr}");
                    }
                    _logger.LogInformation("ORIGIN upload completed: {ctx}", logCtx);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error happened while uploading ORIGIN : {ctx}", logCtx);
                // The user is told over the named pipe before the record is marked, so the message
                // goes out even if the status update throws.
                NamedPipes.SendMessage("ERROR! Error while syncing " + jobName + " to DraraRa. Collect your logs and contact support.");
                await UpdateStatus(dbrecordId, "FAILED", 100, userId, $"Error happened during original file upload {e}");
                // Rethrowing lets Hangfire mark this job Failed. Without it the job would succeed
                // and dependent continuations would run.
                throw e;
            }
        }

        /// <summary>
        /// Follows the same token and upload flow as UploadOrigin. It adds previewIndex to the
        /// query and takes the form file name from filename rather than the path being read.
        /// </summary>
        [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
        public async Task UploadPreview(string jobName, Guid dbrecordId, string userId, string fullFilePath, string filename, Guid fileId, int version, int index)
        {
            var logCtx = $"user id: {userId} , file: {filename} , image id: {fileId}, index: {index} ";
            _logger.LogInformation("Starting PREVIEW upload: {ctx}", logCtx);
            try
            {
                var settings = new Settings(_configuration)
                {
                    user = new Model.User { Id = userId }
                };
                var refreshToken = settings.Get("refresh_token");

                if (string.IsNullOrEmpty(refreshToken))
                    return;

                var oauth = _configuration.GetSection("IdentityServer");

                var accessToken = Auth.RefreshAccessToken(
                    oauth.GetValue<string>("Authority"),
                    oauth.GetValue<string>("ClientId"),
                    oauth.GetValue<string>("ClientSecret"),
                    refreshToken);

                if (accessToken == null)
                {
                    settings.Set("refresh_token", ""); //slight misuse but we dont have any "unset" method
                }
                else
                {
                    using var fileStream = new FileStream(fullFilePath, FileMode.Open, FileAccess.Read);
                    var http = new HttpClient();
                    http.Timeout = TimeSpan.FromHours(1);
                    http.DefaultRequestHeaders.Add("Authorization", $"Bearer {accessToken}");
                    var content = new MultipartFormDataContent();
                    // Only the directory part is stripped here. Unlike UploadOrigin, the name does
                    // not go through ToStorageFilename.
                    content.Add(new StreamContent(fileStream), "file", System.IO.Path.GetFileName(filename));
                    _logger.LogInformation("Starting PREVIEW upload of the file with the size of {size} bytes: {ctx}", fileStream.Length, logCtx);
                    var response = await http.PostAsync($"{settings.PAPIUrl}api/{_configuration.GetValue<string>("CompanyDomain")}/Sync/UploadPreview" + $"?imageId={fileId}" + $"&version={version}" + $"&previewIndex=+{index}", content);
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        var status = response.StatusCode;
                        var errStr = await response.Content.ReadAsStringAsync();
                        throw new Exception($"Server responded with status {status} and message {errStr}");
                    }
                    _logger.LogInformation("PREVIEW upload completed: {ctx}", logCtx);
                }
            }
            catch (Exception e)
            {
                // Failure handling matches UploadOrigin: log, pipe message, FAILED status, then
                // rethrow so the job fails without retry.
                _logger.LogError(e, "Error happened while uploading PREVIEW : {ctx}", logCtx);
                NamedPipes.SendMessage("ERROR! Error while syncing " + jobName + " to DraraRa. Collect your logs and contact support.");
                await UpdateStatus(dbrecordId, "FAILED", 100, userId, $"Error happened during preview file upload {e}");
                throw e;
            }
        }

        /// <summary>
        /// Runs the local converter with the "preview" process. It tells the converter to target
        /// storage/{companyId}/{fileId}/{fileVersion}/{sanitized lowercase name}. For example,
        /// "Jacket.ZIP" at version 1 maps to storage/{companyId}/{fileId}/1/jacket.zip.
        /// </summary>
        public (List<FilePreview>, string, string) ConvertFile(Guid fileId, Guid companyId, string file, string outputDir, int fileVersion)
        {
            var processor = new Save(null, companyId);

            var res = processor.ConvertFileLocal(file, outputDir, fileId, fileVersion, out var metadata, out var metadataType, overrideProcess: "preview", uploadOvverideUrl: $"storage/{companyId}/{fileId}/{fileVersion}/{ToStorageFilename(Path.GetFileName(file).ToLower())}");
            // The null-conditional keeps a null converter result as a null list, so callers that
            // read the list must allow for null.
            var response = res?.ToList();
            // The tuple holds the previews (Item1), the metadata string (Item2) and its type
            // (Item3). Callers deconstruct it or read Item1 and Item2.
            return (response, metadata, metadataType);
        }

        /// <summary>
        /// Only plans and schedules the work. The method returns once the Hangfire chain is
        /// enqueued, so its success does not mean any file has been uploaded yet.
        /// </summary>
        [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
        public async Task SyncToDrarara(string filePath, string basePath, StartSyncMessage startSyncMessage, Guid dbrecordId)
        {
            // Without a message there is no user id or directory list. The method returns without
            // changing the upload record.
            if (startSyncMessage == null)
            {
                _logger.LogError("Couldn't start custom file file sync because options file is missing or empty. File path: {path}", filePath);
                NamedPipes.SendMessage($"Failed {startSyncMessage?.Name} sync to DraraRa. Collect your logs and contact support!");
                return;
            }

            var userId = startSyncMessage.UserId;
            var logCtx = $"user:{userId}, file: {filePath}";
            // The user is notified and the record set to UPLOADING at 0% before any file work. A
            // record already FAILED stays FAILED.
            NamedPipes.SendMessage($"Starting {startSyncMessage.Name} sync to DraraRa. You will be notified when it's completed!");
            await UpdateStatus(dbrecordId, "UPLOADING", 0, startSyncMessage.UserId, "Processing");

            try
            {
                // convert the file to images
                _logger.LogInformation("Initiating {name} sync for {ctx} and next request: {req}", startSyncMessage.Name, logCtx, JsonConvert.SerializeObject(startSyncMessage));

                var tpFileName = Path.GetFileName(filePath);
                var companyDomain = _configuration.GetValue<string>("CompanyDomain");
                // Guid.Parse throws when the company Id is not a GUID. The catch below then turns
                // that into a FAILED sync.
                var companyId = Guid.Parse(_companyLookup.GetCompany(userId, companyDomain).Id);
                var settings = new Settings(_configuration)
                {
                    user = new Model.User { Id = userId }
                };
                var currentUser = new DraraRaApiService(_configuration, _logger).UserInfo(userId, null);
                // Each run gets its own folder under TempDir/.convert/{userId}/{new guid}. Zips,
                // converter output and turntable images are written there, and JanitorTask removes
                // it at the end of the chain.
                var workingPath = Path.Combine(settings.TempDir, ".convert", userId, Guid.NewGuid().ToString()); // working dir for generated stuff
                long totalSize = 0;
                // Each entry is an original file to upload: its local path, the storage id it is
                // filed under, the version and the size on disk.
                Queue<(string absoluteFilePath, Guid uploadId, int fileVersion, long size)> queue = new();
                // Path is the local preview file, captured before a preview's FileSource is
                // rewritten to a storage path.
                Queue<(FilePreview preview, string path, long size)> allPreviews = new();
                var result = new SyncResultMessage()
                {
                    Request = startSyncMessage,
                    Result = new()
                };

                // The last path segment is a new GUID, so the folder is new in practice. The
                // delete only clears leftovers.
                if (Directory.Exists(workingPath))
                {
                    Directory.Delete(workingPath, true);
                }

                // Every directory entry adds exactly one ProcessedDirectory below, even when
                // nothing is found. The result therefore keeps the order and count of the
                // request's Directories.
                foreach (var directory in startSyncMessage.Directories)
                {
                    ProcessedDirectory result_item = new()
                    {
                        FolderType = directory.DirectoryType,
                        FilesResult = new(),
                        RelativePath = directory.RelativePath
                    };
                    // RelativePath uses '/' separators. It is trimmed, split and recombined for
                    // the local platform: "/Renders/Front/" becomes basePath joined with Renders
                    // and Front, and an empty path resolves to basePath itself.
                    var dirPath = Path.Combine(basePath, Path.Combine(directory.RelativePath.Trim('/').Split('/')));
                    switch (directory.DirectoryType)
                    {
                        // Two inputs are accepted: a folder with output.json at its top level,
                        // which is zipped whole, or otherwise the first zip file in the folder.
                        case DirectoryType.Techpack:
                            string techpackPath = null;
                            var tpFileId = Guid.NewGuid();
                            Directory.CreateDirectory(Path.Combine(workingPath, tpFileId.ToString()));
                            // GetFiles throws when dirPath does not exist, so a missing techpack
                            // folder fails the whole sync through the outer catch.
                            var outputJsonPath = Directory.GetFiles(dirPath, "output.json", SearchOption.TopDirectoryOnly).FirstOrDefault();
                            if (outputJsonPath is not null) //Processing bw files folder
                            {
                                var tpFolder = Path.GetDirectoryName(outputJsonPath);
                                techpackPath = Path.Combine(workingPath, tpFileId.ToString(), "Techpack.zip");
                                // With includeBaseDirectory false, the folder's contents sit at
                                // the root of Techpack.zip. The archive is written inside the
                                // working directory, not the source folder.
                                ZipFile.CreateFromDirectory(tpFolder, techpackPath, CompressionLevel.Fastest, false);

                            }
                            else
                            {
                                // File-system enumeration order is not guaranteed, so with several
                                // zips the one picked depends on the platform.
                                techpackPath = Directory.GetFiles(dirPath, "*.zip").FirstOrDefault(); //Processing tp zip file
                            }

                            if (!string.IsNullOrEmpty(techpackPath))
                            {
                                _logger.LogInformation("Browzwear TP is found. Extracting Info. For {ctx}", logCtx);
                                // Techpacks are always converted and stored as version 1 under the
                                // fresh tpFileId.
                                var res = ConvertFile(tpFileId, companyId, techpackPath, Path.Combine(workingPath, tpFileId.ToString()), 1);
                                var previews = res.Item1;
                                var metadata = res.Item2;
                                // The archive is queued and BWTechpackResult filled only when
                                // conversion yields previews. Otherwise this entry contributes
                                // nothing to the uploads.
                                if (previews.Count > 0)
                                {
                                    previews.ForEach(preview =>
                                    {
                                        // Origin ties each preview to the archive's storage path.
                                        // For a generated archive this ends in /1/techpack.zip.
                                        preview.Origin = $"storage/{companyId}/{tpFileId}/1/{Path.GetFileName(techpackPath).ToLower()}";
                                        allPreviews.Enqueue((preview, preview.FileSource, new FileInfo(techpackPath).Length));
                                    });
                                    // The archive is queued once, whatever the number of previews.
                                    queue.Enqueue((techpackPath, tpFileId, 1, new FileInfo(techpackPath).Length));
                                    result_item.BWTechpackResult = new()
                                    {
                                        Metadata = metadata,
                                        Previews = previews,
                                    };
                                    _logger.LogInformation("Browzwear TP processing completed. For {ctx}", logCtx);
                                }
                                else
                                {
                                    _logger.LogInformation("Could not extract any info from Browzwear TP. For {ctx}", logCtx);
                                }
                            }
                            break;
                        // ZipOrigin decides the generator's output. When true, the images go into
                        // one zip at ttTempZipPath, and the synced file is added to it when
                        // AddSyncedFileToZip is set. When false, loose images are written under
                        // ttTempPath.
                        case DirectoryType.Turntable:
                            {
                                var ttFileId = Guid.NewGuid();
                                var format = directory.TurntableOptions.TurtableFormat;
                                var ttTempPath = Path.Combine(workingPath, ttFileId.ToString());
                                var ttTempZipPath = Path.Combine(ttTempPath, "__turntable.zip");
                                Directory.CreateDirectory(ttTempPath);
                                // For ALL, the generators are tried in order with short-circuit
                                // ||, so the first one that reports success wins and the rest do
                                // not run. Unlisted formats fall back to the Image generator.
                                var generated =
                                    format switch
                                    {
                                        Model.Communication.Sync.TurntableOptions.TurntableFormat.BW => UploadFormats.BW.GenerateTurntable(dirPath, directory.TurntableOptions.ZipOrigin && directory.TurntableOptions.AddSyncedFileToZip ? filePath : null, directory.TurntableOptions.ZipOrigin ? null : ttTempPath, directory.TurntableOptions.ZipOrigin ? ttTempZipPath : null, _logger),
                                        Model.Communication.Sync.TurntableOptions.TurntableFormat.ALL => UploadFormats.BW.GenerateTurntable(dirPath, directory.TurntableOptions.ZipOrigin && directory.TurntableOptions.AddSyncedFileToZip ? filePath : null, directory.TurntableOptions.ZipOrigin ? null : ttTempPath, directory.TurntableOptions.ZipOrigin ? ttTempZipPath : null, _logger) || UploadFormats.CLO.GenerateTurntable(dirPath, directory.TurntableOptions.ZipOrigin && directory.TurntableOptions.AddSyncedFileToZip ? filePath : null, directory.TurntableOptions.ZipOrigin ? null : ttTempPath, directory.TurntableOptions.ZipOrigin ? ttTempZipPath : null, _logger) || UploadFormats.Image.GenerateTurntable(dirPath, directory.TurntableOptions.ZipOrigin && directory.TurntableOptions.AddSyncedFileToZip ? filePath : null, directory.TurntableOptions.ZipOrigin ? null : ttTempPath, directory.TurntableOptions.ZipOrigin ? ttTempZipPath : null, _logger),
                                        Model.Communication.Sync.TurntableOptions.TurntableFormat.CLO => UploadFormats.CLO.GenerateTurntable(dirPath, directory.TurntableOptions.ZipOrigin && directory.TurntableOptions.AddSyncedFileToZip ? filePath : null, directory.TurntableOptions.ZipOrigin ? null : ttTempPath, directory.TurntableOptions.ZipOrigin ? ttTempZipPath : null, _logger),
                                        _ => UploadFormats.Image.GenerateTurntable(dirPath, directory.TurntableOptions.ZipOrigin && directory.TurntableOptions.AddSyncedFileToZip ? filePath : null, directory.TurntableOptions.ZipOrigin ? null : ttTempPath, directory.TurntableOptions.ZipOrigin ? ttTempZipPath : null, _logger),
                                    };

                                if (generated)
                                {
                                    // The generated zip is converted, and its previews are grouped
                                    // by their colorway metadata.
                                    if (directory.TurntableOptions.ZipOrigin)
                                    {
                                        var uploads = new Dictionary<string, List<FilePreview>>();
                                        var previews = ConvertFile(ttFileId, companyId, ttTempZipPath, Path.Combine(ttTempPath, "turntable"), 1);
                                        var files = previews.Item1;
                                        foreach (var file in files)
                                        {
                                            // Every preview from this zip points its Origin at the
                                            // storage path of "__turntable.zip".
                                            file.Origin = $"storage/{companyId}/{ttFileId}/1/{Path.GetFileName(ttTempZipPath)}"; //should only be the turntable zip
                                            // Only previews carrying overrideFileSource are queued
                                            // for preview upload. Their FileSource becomes the
                                            // storage path of the override file's name.
                                            if (file.Metadata?.ContainsKey("overrideFileSource") ?? false)
                                            {
                                                allPreviews.Enqueue((file, file.FileSource, new FileInfo(file.FileSource).Length));
                                                file.FileSource = $"storage/{companyId}/{ttFileId}/1/{Path.GetFileName(file.Metadata["overrideFileSource"])}";
                                                // The check allows one origin upload per ttFileId.
                                                // When several previews name override files, only
                                                // the first of those files is queued.
                                                if (!queue.Any(o => o.Item2 == ttFileId))
                                                {
                                                    queue.Enqueue((file.Metadata["overrideFileSource"], ttFileId, 1, new FileInfo(file.Metadata["overrideFileSource"]).Length));
                                                }
                                            }
                                            // ?? binds tighter than the conditional operator, so
                                            // this reads the colorway only when the key exists.
                                            // Otherwise it yields "", and such previews are left
                                            // out of the result.
                                            var color = file.Metadata?.ContainsKey("colorway") ?? false ? file.Metadata["colorway"] : "";
                                            if (!string.IsNullOrEmpty(color))
                                            {
                                                if (!uploads.ContainsKey(color))
                                                {
                                                    uploads[color] = new();
                                                }
                                                uploads[color].Add(file);
                                            }
                                        }
                                        result_item.TurntableResult = new()
                                        {
                                            Files = uploads
                                        };
                                    }
                                    else
                                    {
                                        // Collects jpg, jpeg and png images at any depth, with the
                                        // extension check made case-insensitive through ToLower.
                                        var possibleTurntableFiles = Directory.GetFiles(ttTempPath, "*.*", SearchOption.AllDirectories)
                                            .Where(file =>
                                            {
                                                return new string[] { ".jpg", ".jpeg", ".png" }.Any((ext) => file.ToLower().EndsWith(ext));
                                            });
                                        // With no images, TurntableResult stays null for this
                                        // entry.
                                        if (possibleTurntableFiles is not null && possibleTurntableFiles.Any())
                                        {
                                            //process direct images as turntable
                                            var uploads = new Dictionary<string, List<FilePreview>>();
                                            // Numeric order is used only when every name without
                                            // extension parses as an int, so 2.png precedes
                                            // 10.png. One non-numeric name switches to string
                                            // order on the full path, where 10.png sorts before
                                            // 2.png.
                                            var ttFiles = possibleTurntableFiles.Any(file => !int.TryParse(Path.GetFileNameWithoutExtension(file), out var _)) ? possibleTurntableFiles.OrderBy(file => file) : possibleTurntableFiles.OrderBy(file => int.Parse(Path.GetFileNameWithoutExtension(file)));
                                            foreach (var file in ttFiles)
                                            {
                                                //create new GUID for each generic images
                                                ttFileId = Guid.NewGuid();
                                                // The colorway is the image's immediate parent
                                                // folder, so .../Red/01.png goes under "Red". Images
                                                // directly in ttTempPath get that folder's name,
                                                // which is the first ttFileId.
                                                var color = new DirectoryInfo(Path.GetDirectoryName(file)).Name;
                                                if (!uploads.ContainsKey(color))
                                                {
                                                    uploads[color] = new();
                                                }
                                                // Each image becomes its own stored file with index
                                                // 0 and version 1. FileSource and Origin are the
                                                // same path, built from the lowercased name without
                                                // ToStorageFilename.
                                                var meta = new FilePreview()
                                                {
                                                    Id = ttFileId,
                                                    ClientId = companyId,
                                                    FileIndex = 0,
                                                    FileVersion = 1,
                                                    FileName = Path.GetFileName(file),
                                                    FileSource = $"storage/{companyId}/{ttFileId}/{1}/{Path.GetFileName(file).ToLower()}",
                                                    Container = "preview",
                                                    Origin = $"storage/{companyId}/{ttFileId}/{1}/{Path.GetFileName(file).ToLower()}",
                                                    Metadata = new()
                                                    {
                                                        { "colorway", color },
                                                        { "turntable", "generic" }
                                                    }
                                                };
                                                uploads[color].Add(meta);
                                                // The same local image is queued both as an origin
                                                // and as a preview, with sizes read from disk.
                                                queue.Enqueue((file, ttFileId, 1, new FileInfo(file).Length));
                                                allPreviews.Enqueue((meta, file, new FileInfo(file).Length));
                                            }
                                            result_item.TurntableResult = new()
                                            {
                                                Files = uploads
                                            };
                                        }
                                    }
                                }
                                else
                                {
                                    _logger.LogInformation("Turntable is not found.For {ctx}", logCtx);
                                }
                                break;
                            }
                        // Any other directory type is a plain file sync. Without SyncBack, or when
                        // the folder is missing, the entry stays in the result with an empty file
                        // list.
                        default:
                            if (directory.FilesOptions.SyncBack && Directory.Exists(dirPath))
                            {
                                // The extension filter is '|'-separated and matched
                                // case-insensitively against the path's end. ".*" accepts
                                // everything and "NONE" accepts nothing, so ".png|.tif" keeps
                                // "a.PNG". Names starting with "." and Thumbs.db are then
                                // excluded.
                                foreach (var absoluteFilePath in Directory
                                    .GetFiles(dirPath, "*.*", directory.FilesOptions.SyncBackWithSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                                    .Where(f => directory.FilesOptions.SyncBackExtensionFilter.Split('|').Any(ext => ext == ".*" || (f.EndsWith(ext, StringComparison.OrdinalIgnoreCase) && ext != "NONE")))
                                    .Where(filepath => !Path.GetFileName(filepath).Map<string, bool>(name => name.StartsWith(".") || name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)))
                                    )
                                {
                                    var processedFileInfo = new FileInfo(absoluteFilePath);
                                    totalSize += processedFileInfo.Length;
                                    var fileId = Guid.NewGuid();
                                    // The sanitized name is used for FileName and the storage
                                    // path, while the upload still reads the original local path.
                                    var uploadName = ToStorageFilename(Path.GetFileName(absoluteFilePath));
                                    // The original is queued before any conversion, so origin
                                    // uploads follow the order in which files are enumerated.
                                    queue.Enqueue((absoluteFilePath, fileId, 1, processedFileInfo.Length));
                                    var processedFile = new FileStorage
                                    {
                                        FileName = uploadName,
                                        ClientId = companyId,
                                        Container = "storage",
                                        FileVersion = 1,
                                        CreatedDate = DateTime.UtcNow,
                                        CreatedBy = Guid.Parse(userId),
                                        FileLength = (int)new FileInfo(absoluteFilePath).Length,
                                        FileSource = $"storage/{companyId}/{fileId}/1/{uploadName}",
                                        Id = fileId,
                                        StorageType = Cyrivia.Core.Domain.Storage.StorageType.Cdn
                                    };
                                    // Conversion is a second opt-in with its own filter, using the
                                    // same syntax as the sync filter above.
                                    if (directory.FilesOptions.SyncBackShouldConvert && directory.FilesOptions.SyncBackConvertExtensionFilter.Split('|').Any(ext => ext == ".*" || (absoluteFilePath.EndsWith(ext, StringComparison.OrdinalIgnoreCase) && ext != "NONE")))
                                    {
                                        // A subfolder per file id keeps the outputs of different
                                        // conversions apart.
                                        var tempDirPath = Path.Combine(workingPath, fileId.ToString());
                                        var (previews, metadata, metaType) = ConvertFile(fileId, companyId, absoluteFilePath, tempDirPath, 1);
                                        // When the converter returns null, the file is still
                                        // synced, just without previews.
                                        if (previews != null)
                                        {
                                            processedFile.Preview = previews;
                                            previews.ForEach(preview =>
                                            {
                                                // The local preview path is read for its size and
                                                // queued before FileSource is overwritten at the end
                                                // of this lambda.
                                                var previewInfo = new FileInfo(preview.FileSource);
                                                totalSize += previewInfo.Length;
                                                allPreviews.Enqueue((preview, preview.FileSource, previewInfo.Length));
                                                // After queuing, each preview's FileSource is set to
                                                // the processed file's own storage path.
                                                preview.FileSource = $"storage/{companyId}/{fileId}/1/{processedFile.FileName}";
                                            });
                                        }
                                    }
                                    //THE ORDER IS IMPORTANT
                                    result_item.FilesResult.Files.Add(processedFile);
                                }
                            }
                            break;
                    }
                    // Appended even when the entry found nothing, which keeps the index alignment
                    // with the request's Directories.
                    result.Result.Add(result_item);
                }
                // upload in the background
                var jobId = serverUpload.UploadAll(queue.Select(o => serverUpload.UploadOrigin(dbrecordId, userId, o.absoluteFilePath, o.uploadId, o.fileVersion, startSyncMessage.Name)).Concat(allPreviews.Select(p => serverUpload.UploadPreview(dbrecordId, userId, p.preview, p.path, startSyncMessage.Name))));
                // Hangfire serializes job arguments when the job is enqueued, so result must be
                // fully built at this point. Later changes to the object are not seen by Callback.
                jobId = jobId.EnqueueOrContinue<SyncToCloud>(_ => _.Callback(dbrecordId, userId, startSyncMessage.Callback, startSyncMessage, result));
                // Only the DELETING step below uses OnAnyFinishedState. This message, like
                // Callback, waits for its parent job to succeed.
                jobId = BackgroundJob.ContinueJobWith(jobId, () => NamedPipes.SendMessage($"SUCCESS! Successfully synced {startSyncMessage.Name} with DraraRa."));
                // This step runs however the message job finished. The FAILED check in
                // UpdateStatus keeps it from overwriting a failure recorded earlier.
                jobId = BackgroundJob.ContinueJobWith<SyncToCloud>(jobId, _ => _.UpdateStatus(dbrecordId, "DELETING", 100, userId, "Cleaning up temporary files"), JobContinuationOptions.OnAnyFinishedState);
                // Removes the per-run working directory with its generated zips, converter output
                // and turntable images.
                jobId = BackgroundJob.ContinueJobWith<JanitorTask>(jobId, _ => _.TryToDeleteOrQueueForLaterIfFailed(workingPath, userId));
            }
            catch (Exception e)
            {
                // Reached only for errors raised before the chain is enqueued. In that case no
                // upload job exists yet for this sync.
                _logger.LogError(e, "Sync {name} failed with exception user:{user}, file: {path}", startSyncMessage.Name, userId, filePath);
                NamedPipes.SendMessage("ERROR! Error while syncing " + startSyncMessage.Name + " to DraraRa. Collect your logs and contact support.");
                // The full exception text becomes the record description, and the rethrow marks
                // this job Failed without retry.
                await UpdateStatus(dbrecordId, "FAILED", 100, userId, $"{e}");
                throw e;
            }
        }

        /// <summary>
        /// Posts the serialized result to the callback endpoint once the uploads have finished. It
        /// returns true only on a 200 response. Token problems return false, and any other failure
        /// marks the record FAILED and rethrows.
        /// </summary>
        [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
        public async Task<bool> Callback(Guid dbrecordId, string userId, string callbackEndpoint, StartSyncMessage requestMsg, SyncResultMessage result)
        {
            _logger.LogInformation("Starting Callback of dynamic sync to {endpoint} endpoint ...", callbackEndpoint, requestMsg, result);

            try
            {
                var settings = new Settings(_configuration)
                {
                    user = new Model.User { Id = userId }
                };
                var refreshToken = settings.Get("refresh_token");

                // Returning false is not an exception, so Hangfire records the job as succeeded
                // and its continuations still run.
                if (string.IsNullOrEmpty(refreshToken))
                {
                    _logger.LogError("Error during call to url: {url}. Failed to get refresh token. Logging out.", callbackEndpoint);
                    return false;
                }
                var oauth = _configuration.GetSection("IdentityServer");

                var accessToken = Auth.RefreshAccessToken(
                oauth.GetValue<string>("Authority"),
                oauth.GetValue<string>("ClientId"),
                oauth.GetValue<string>("ClientSecret"),
                refreshToken);

                // After a failed token refresh, the token is cleared and execution falls through
                // to the final return false.
                if (accessToken == null)
                {
                    settings.Set("refresh_token", ""); //slight misuse but we have no "unset" method
                    _logger.LogError("Error during call to url: {url}. Failed to get access token. Logging out.", callbackEndpoint);
                }
                else
                {
                    // Endpoints starting with "http" (which also covers https) are used as given.
                    // Others are placed under the API base, so "Sync/Done" becomes
                    // {PAPIUrl}api/{CompanyDomain}/Sync/Done.
                    var url = callbackEndpoint.StartsWith("http") ? callbackEndpoint : settings.PAPIUrl + "api/" + _configuration.GetValue<string>("CompanyDomain") + "/" + callbackEndpoint;
                    var client = new Helpers.DraraRaRestClient(url, _logger);
                    // The bearer token is attached only when scheme, host and port match the API
                    // base. A callback to another host is called without an Authorization header.
                    if (IsSameOrigin(url, settings.PAPIUrl))
                    {
                        client.AddDefaultHeader("Authorization", $"Bearer {accessToken}");
                    }
                    // The empty resource sends the request to the client's base url, which is the
                    // full callback url built above.
                    var request = new RestRequest(string.Empty, Method.Post);
                    request.AddJsonBody(result);
                    _logger.LogInformation("Performing a call to url: {url} with payload {payload}", url, JsonConvert.SerializeObject(result));

                    RestResponse response = client.ExecuteSync(request);

                    // Any status other than 200 is raised as an exception carrying the error
                    // message and body, which the catch turns into FAILED.
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new Exception(response.ErrorMessage + response.Content);

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        _logger.LogInformation("Call to url: {url} successfully completed", url);
                    }
                    else
                    {
                        _logger.LogError("Error during call  to url: {url}. Response status code  ({code}) doesnt indicate success {e}", callbackEndpoint, response.StatusCode, response.Content);
                    }
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Exception during call to url: {url}", callbackEndpoint);
                NamedPipes.SendMessage("ERROR! Error while syncing " + requestMsg.Name + " to DraraRa. Collect your logs and contact support.");
                // The whole exception text is stored as the record description, after the fixed
                // prefix.
                await UpdateStatus(dbrecordId, "FAILED", 100, userId, $"Error while calling DraraRa turntable update. {e}");
                throw e;
            }
            // Reached only when the access-token refresh failed.
            return false;
        }

        /// <summary>
        /// Both strings must parse as absolute URIs, so a relative or malformed url yields false.
        /// Scheme, host and port are compared case-insensitively, so differing letter case still
        /// matches but a different port does not.
        /// </summary>
        private static bool IsSameOrigin(string url, string baseUrl)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var target)
                && Uri.TryCreate(baseUrl, UriKind.Absolute, out var origin)
                && Uri.Compare(target, origin, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Replaces each character outside ASCII letters, digits, underscore, space, hyphen and dot
        /// with "-", then lowercases the result. For example, "Été (1).PNG" becomes "-t- -1-.png".
        /// Path separators are replaced too, but spaces and dots are kept.
        /// </summary>
        public string ToStorageFilename(string filename)
        {
            return new Regex(@"[^a-zA-Z0-9_ \-\.]").Replace(filename, "-").ToLower();
        }
    }
}
