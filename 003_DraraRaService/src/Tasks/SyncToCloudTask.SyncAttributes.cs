/*
 * Syncs one source file to the cloud, either as an update to an existing header in the master
 * folder or as a plain user upload. When a header is known or found, previews come from the
 * caller's pre-converted list or from converting the file in a working folder unique to this run.
 * The origin and previews are then queued for upload, and Hangfire continuations run the callback,
 * the success message, the cleanup status, working-folder deletion and, if requested, delayed
 * deletion of the source. Without a header match the file goes through the legacy chunked or the
 * newer upload path. Any failure marks the record FAILED, sends an error through the named pipe
 * and is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Cyrivia.Core.Domain.Storage;
using DraraRa.Service.Model;
using DraraRa.Service.Model.DraraRa;
using DraraRa.Service.Services;
using DraraRa.Service.Services.Communication;
using Hangfire;

namespace DraraRa.Service.Tasks
{
    public partial class SyncToCloudTask
    {
        public async Task SyncAttributes(
            Guid dbrecordId,
            string userId,
            string masterFolder,
            bool notifyFrontend,
            bool deleteSourceFileDir,
            string filePath,
            TimeSpan? deleteIn,
            string headerId,
            List<Dictionary<string, object>> alreadyConvertedFilePreviews)
        {
            try
            {
                var ctx = $"user:{userId}, file: {filePath}, master folder: {masterFolder}, header id: {headerId}";
                _logger.LogInformation("Starting Attributes sync for {ctx}", ctx);

                var originalFileName = Path.GetFileName(filePath);
                var headerName = Path.GetFileNameWithoutExtension(originalFileName).Trim();

                (bool, string, string) exists;
                // The tuple holds found, header id and folder; a supplied headerId skips the
                // lookup and is taken as existing in masterFolder.
                if (!string.IsNullOrEmpty(headerId))
                    exists = (true, headerId, masterFolder);
                else
                    exists = await CheckIfMaterialOrStyleExists(headerName, userId, masterFolder);

                var companyDomain = _configuration.GetValue<string>("CompanyDomain");
                // Guid.Parse throws if the company Id is not a GUID, which lands in the catch
                // below and fails the record.
                var companyId = Guid.Parse(_companyLookup.GetCompany(userId, companyDomain).Id);

                if (exists.Item1)
                {
                    // Header definition saved next to the source file, if any
                    var headerPath = Path.Combine(Path.GetDirectoryName(filePath), ".config", exists.Item2 + ".header");
                    // The header file is optional; when it is missing, header stays null and names
                    // fall back to the original file name, e.g. C:\in\Shirt.pdf with header id h1
                    // looks for C:\in\.config\h1.header.
                    var header = File.Exists(headerPath)
                        ? JsonConvert.DeserializeObject<DraraRaHeader>(File.ReadAllText(headerPath))
                        : null;

                    var jobName = "Syncing " + (header?.HeaderName ?? originalFileName) +
                                  " with an existing DraraRa " + masterFolder.ToLower();
                    NamedPipes.SendMessage(jobName + ". You will be notified when it's completed!");

                    var settings = new Settings(_configuration) { user = new User { Id = userId } };
                    var user = new DraraRaApiService(_configuration, _logger).UserInfo(userId, null);
                    var fileId = Guid.NewGuid();

                    // The working folder is keyed by user, header id and this run's record, so a
                    // run of the same header still pending keeps its own previews.
                    var workingPath = Path.Combine(settings.TempDir, ".convert", userId, exists.Item2 + "_" + dbrecordId);
                    // Leftovers from an earlier attempt with the same record are removed so they
                    // cannot be mixed into this run's previews.
                    if (Directory.Exists(workingPath))
                        Directory.Delete(workingPath, true);
                    Directory.CreateDirectory(Path.Combine(workingPath, "previews"));

                    await UpdateStatus(dbrecordId, "UPLOADING", 0, userId, "Processing files locally");

                    (List<FilePreview>, string) previews;
                    // Any non-null list, even an empty one, replaces conversion; an empty list
                    // then trips the no-preview check below.
                    if (alreadyConvertedFilePreviews != null)
                    {
                        previews = (new List<FilePreview>(), null);
                        var fileIndex = 0;
                        foreach (var convertedPreview in alreadyConvertedFilePreviews)
                        {
                            var tags = new Dictionary<string, string>();
                            // The tags value is read as a JSON array of objects with name and
                            // value; a repeated name keeps its last value, and an entry lacking
                            // either key throws.
                            var tagArray = System.Text.Json.JsonSerializer.Deserialize<JsonElement>(
                                convertedPreview["tags"].ToString());
                            foreach (var tag in tagArray.EnumerateArray())
                            {
                                var tagProperties = tag.EnumerateObject()
                                    .ToDictionary(kv => kv.Name, kv => kv.Value.ToString());
                                tags[tagProperties["name"]] = tagProperties["value"];
                            }

                            // Every preview shares fileId and the origin path of the source file;
                            // FileIndex follows list order, so three entries get indices 0, 1 and
                            // 2, each with Total 3.
                            var preview = new FilePreview
                            {
                                Id = fileId,
                                StorageType = StorageType.AzureBlob,
                                Container = "preview",
                                Origin = $"storage/{companyId}/{fileId}/1/{ToStorageFilename(Path.GetFileName(filePath))}",
                                ClientId = companyId,
                                FileSource = Path.Combine(Path.GetDirectoryName(filePath),
                                    convertedPreview["file"].ToString().Replace('/', Path.DirectorySeparatorChar)),
                                Metadata = tags,
                                FileIndex = fileIndex++,
                                FileVersion = 1,
                                FileName = ToStorageFilename(Path.GetFileName(convertedPreview["file"].ToString()).ToLower()),
                                PageName = tags.FirstOrDefault(kv => "Page".Equals(kv.Key, StringComparison.OrdinalIgnoreCase)).Value ?? "",
                                Total = alreadyConvertedFilePreviews.Count
                            };
                            // FileSource is the entry's relative path, with forward slashes turned
                            // into the platform separator, joined to the source folder; the file
                            // must exist there or reading its length throws.
                            preview.FileLength = (int)new FileInfo(preview.FileSource).Length;
                            previews.Item1.Add(preview);
                        }
                    }
                    else
                    {
                        previews = ConvertFile(userId, fileId, companyId, filePath, Path.Combine(workingPath, "previews"), 1);
                    }

                    // Both branches reach this check, so a conversion yielding nothing fails the
                    // sync before any upload is queued.
                    if (previews.Item1.Count == 0)
                        throw new Exception("Couldn't extract any preview from file");

                    await UpdateStatus(dbrecordId, "UPLOADING", 0, userId, "Uploading files");

                    // The origin is queued first, then the previews in index order.
                    var fileQueue = new Queue<FileUploadParams>();
                    fileQueue.Enqueue(uploadService.UploadOrigin(dbrecordId, userId, filePath, fileId, 1, jobName, null));
                    previews.Item1.ForEach(preview => fileQueue.Enqueue(uploadService.UploadPreview(dbrecordId, userId, preview)));

                    var jobId = uploadService.UploadAll(fileQueue, null);
                    // jobId is replaced by the callback job, so every continuation below waits for
                    // the callback, which runs only after the uploads succeed.
                    jobId = BackgroundJob.ContinueJobWith<SyncToCloudTask>(jobId,
                        _ => _.Callback(dbrecordId, masterFolder, companyId.ToString(), previews.Item1, previews.Item2,
                            exists.Item2, user, notifyFrontend, null, "MetadataImageUploadCallback"),
                        JobContinuationOptions.OnlyOnSucceededState);

                    var name = header?.HeaderName ?? originalFileName;
                    BackgroundJob.ContinueJobWith(jobId,
                        () => NamedPipes.SendMessage(string.Format("SUCCESS! Successfully synced  {0} with an existing DraraRa {1}.",
                            name, masterFolder.ToLower())));

                    BackgroundJob.ContinueJobWith<SyncToCloudTask>(jobId,
                        _ => UpdateStatus(dbrecordId, "CLEANUP", 100, userId, "Cleaning up temporary files"),
                        JobContinuationOptions.OnlyOnSucceededState);

                    // The working folder is handed to the janitor, which removes it now or queues
                    // the removal for a later attempt.
                    BackgroundJob.ContinueJobWith<JanitorTask>(jobId,
                        _ => _.TryToDeleteOrQueueForLaterIfFailed(workingPath, userId));

                    if (deleteIn.HasValue)
                    {
                        // deleteSourceFileDir picks the whole source folder over the single file
                        // as the deletion target after the given delay.
                        BackgroundJob.ContinueJobWith<SyncToCloudTask>(jobId,
                            _ => _.DeleteIn(deleteSourceFileDir ? Path.GetDirectoryName(filePath) : filePath,
                                deleteIn.Value, userId));
                    }
                }
                else
                {
                    // With no matching header the file is uploaded as a new item; only whether
                    // deleteIn is set is passed on, not its delay.
                    NamedPipes.SendMessage("Uploading your file into DraraRa Sync cloud container. You will be notified when it's done!");
                    if (uploadService.UseLegacyUpload)
                        await UploadFileChunks(dbrecordId, userId, filePath, deleteIn.HasValue);
                    else
                        UploadUserFile(dbrecordId, companyId, userId, filePath, deleteIn.HasValue);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Attributes sync failed with exception user:{user}, file: {path}, master folder: {mf}, header id: {headerid}",
                    userId, filePath, masterFolder, headerId);

                // The full exception text goes into the status so the record shows the cause; the
                // rethrow keeps the failure visible to the caller or job runner.
                await UpdateStatus(dbrecordId, "FAILED", 100, userId, ex.ToString());
                NamedPipes.SendMessage(
                    "ERROR! Error while sending " + masterFolder.ToLower() + " to DraraRa. Collect your logs and contact support.");
                throw;
            }
        }
    }
}
