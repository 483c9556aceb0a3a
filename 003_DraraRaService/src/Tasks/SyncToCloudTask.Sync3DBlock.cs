/*
 * Brings a 3D block file into DraraRa by building turntable images from the Previews folder beside
 * the file and uploading them through a chain of Hangfire jobs. Sync3DBlock announces the start
 * over NamedPipes, then runs a local routine that prepares a per-run working folder, reports
 * progress through UpdateStatus, generates the turntable images and queues the uploads. Each
 * upload job continues from the previous job id held in cJob, so uploads run one after another and
 * each waits for the earlier one to succeed. The callback, success message and cleanup jobs hang
 * off the end of that chain. Any exception while preparing or queuing marks the record FAILED and
 * is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using DraraRa.Service.Helpers;
using DraraRa.Service.Services.Communication;
using DraraRa.Service.Helpers.UploadFormats;
using DraraRa.Service.Model;
using DraraRa.Service.Services;
using Hangfire;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Cyrivia.Core.Domain.Profile;
using Cyrivia.Core.Domain.Storage;
using Cyrivia.Core.FileProcessor;
using Cyrivia.WebP;
using File = System.IO.File;
using Path = System.IO.Path;

namespace DraraRa.Service.Tasks
{
    /// <summary>
    ///     SyncToCloud 3D Block task to bring it in converted with it's turntable images
    /// </summary>
    public partial class SyncToCloudTask
    {
        /// <summary>
        /// Queues the sync of one 3D block file for a user. dbrecordId keys both the status updates
        /// and the working folder. deleteIn, when set, schedules removal of the source after that
        /// delay. deleteSourceFileDir chooses whether the file's whole directory or only the file
        /// is removed.
        /// </summary>
        private async Task Sync3DBlock(
            string userId,
            string filePath,
            string masterFolder,
            bool notifyFrontend,
            string headerId,
            TimeSpan? deleteIn,
            bool deleteSourceFileDir,
            Guid dbrecordId)
        {
            // Built once so every log line of this run carries the same identifying context.
            var ctx = $"user:{userId}, file: {filePath}, master folder: {masterFolder}, header id: {headerId}";

            _logger.LogInformation("Starting 3d Block sync for {ctx}", ctx);

            NamedPipes.SendMessage(
                "Starting 3D Block sync to DraraRa. You will be notified when it's completed!");

            // A local function so it can capture all the parameters. It only awaits the status
            // updates; the uploads themselves are handed to Hangfire and run later.
            async Task ExtractTurntableImageOnly()
            {
                var fileName = Path.GetFileName(filePath);
                var metricName = Path.GetFileNameWithoutExtension(fileName).Trim();

                var companyDomainName = _configuration.GetValue<string>("CompanyDomain");
                // Guid.Parse throws when the company Id is not a GUID, and that exception ends up
                // in the catch below.
                var companyId = Guid.Parse(_companyLookup.GetCompany(userId, companyDomainName).Id);

                // Here the settings only supply TempDir for the working folder.
                var settings = new Settings(_configuration)
                {
                    user = new Model.User
                    {
                        Id = userId
                    }
                };
                
                var api = new DraraRaApiService(_configuration, _logger);
                // The user info fetched here is passed unchanged into whichever callback job is
                // queued.
                var user = api.UserInfo(userId, null);
                // Identifies the converted original and its previews when the conversion branch
                // runs.
                var newFileId = Guid.NewGuid();

                var workingPath = Path.Combine(
                    settings.TempDir,
                    ".convert",
                    userId,
                    headerId + "_" + dbrecordId);

                // The working folder is keyed by user, header id and this run's record, so another
                // run of the same header keeps its own images.
                if (Directory.Exists(workingPath))
                {
                    // Clears leftovers from an earlier attempt with the same record, so stale
                    // images in ttpreviews are not picked up and uploaded again.
                    Directory.Delete(workingPath, true);
                }

                Directory.CreateDirectory(Path.Combine(workingPath, "previews"));

                var ttDir = Path.Combine(workingPath, "ttpreviews");

                Directory.CreateDirectory(ttDir);

                await UpdateStatus(dbrecordId, "UPLOADING", 20, userId, "Processing files locally");

                // Creating a file-metadata map
                var additionalMetadataFile =
                    Path.Combine(Path.GetDirectoryName(filePath), ".config", "additional.meta");

                // additional.meta is read as a flat string-to-string JSON map. When it is missing,
                // an empty dictionary is used instead. Either way the map is passed to the
                // callback as it is.
                var fileMetadata = File.Exists(additionalMetadataFile)
                    ? JsonConvert.DeserializeObject<Dictionary<string, string>>(
                        File.ReadAllText(additionalMetadataFile))
                    : new();

                bool turnTableExist = false;

                _logger.LogInformation("Looking if turntable exists first .For {ctx}", ctx);

                var pathForImage = Path.Combine(Path.GetDirectoryName(filePath), "Previews");

                if (Directory.Exists(pathForImage))
                {
                    // Generators are tried in order and all write into ttDir. BW comes first. When
                    // it returns false, CLO is tried, but only for .zprj files. If CLO is skipped
                    // or also fails, the plain Image generator is used.
                    if (!Helpers.UploadFormats.BW.GenerateTurntable(
                            pathForImage,
                            null,
                            ttDir,
                            null,
                            _logger))
                    {
                        // The extension check comes first, so CLO's generator is never called for
                        // other file types.
                        if (Path.GetExtension(filePath).ToLower() != ".zprj" ||
                            !Helpers.UploadFormats.CLO.GenerateTurntable(pathForImage, null, ttDir, null,
                                _logger))
                        {
                            Helpers.UploadFormats.Image.GenerateTurntable(
                                pathForImage,
                                null,
                                ttDir,
                                null,
                                _logger);
                        }
                    }
                }
                else
                {
                    _logger.LogInformation(" is not found.For {ctx}", ctx);
                }

                if (turnTableExist)
                {
                    _logger.LogInformation("Trying to convert the original file. For {ctx}", ctx);
                }

                // Item1 holds the converted previews to upload and Item2 goes to the metadata
                // callback. Without conversion the pair is (null, null).
                var previews = turnTableExist
                    ? ConvertFile(
                        userId,
                        newFileId,
                        companyId,
                        filePath,
                        Path.Combine(workingPath, "previews"),
                        1)
                    : (null, null);

                await UpdateStatus(dbrecordId, "UPLOADING", 80, userId, "Uploading files");

                string cJob = null;

                if (turnTableExist)
                {
                    // With conversion, the original upload starts the chain and each converted
                    // preview upload is continued from it in turn.
                    cJob = BackgroundJob.Enqueue<SyncToCloudTask>(_ => _.UploadOrigin(
                        dbrecordId,
                        userId,
                        filePath,
                        newFileId,
                        1));

                    foreach (var preview in previews.Item1)
                    {
                        cJob = BackgroundJob.ContinueJobWith<SyncToCloudTask>(
                            cJob,
                            _ => _.UploadPreview(dbrecordId, userId, preview),
                            JobContinuationOptions.OnlyOnSucceededState);
                    }
                }

                // Matches jpg, jpeg and png without regard to case, searching subfolders of ttDir
                // too.
                var ttPreviews = Directory.GetFiles(ttDir, "*.*", SearchOption.AllDirectories)
                    .Where(f => new[] { ".jpg", ".jpeg", ".png" }.Any(a => f.ToLower().EndsWith(a)));

                if (ttPreviews != null && ttPreviews.Any())
                {
                    var payload = new List<FilePreview>();
                    string lastJob = null;
                    // Numeric names are sorted by value, so 1.png, 2.png, 10.png keep that order;
                    // a plain string sort would give 1, 10, 2. If any name is not an integer, all
                    // names fall back to a string sort.
                    foreach (var ttPreview in ttPreviews.Any(a => !Int32.TryParse(Path.GetFileNameWithoutExtension(a), out _))
                                 ? ttPreviews.OrderBy(a => a)
                                 : ttPreviews.OrderBy(a => Int32.Parse(Path.GetFileNameWithoutExtension(a)))
                    )
                    {
                        // A fresh id per turntable image, shared by its upload job and its payload
                        // entry so the callback can match them.
                        var ttFileId = Guid.NewGuid();
                        if (!String.IsNullOrEmpty(lastJob))
                        {
                            cJob = cJob == null
                                ? BackgroundJob.Enqueue<SyncToCloudTask>(_ =>
                                    _.UploadOrigin(dbrecordId, userId, ttPreview, ttFileId, 1))
                                : BackgroundJob.ContinueJobWith<SyncToCloudTask>(
                                    cJob,
                                    _ => _.UploadOrigin(dbrecordId, userId, ttPreview, ttFileId, 1),
                                    JobContinuationOptions.OnlyOnSucceededState);
                        }

                        // When no original upload was queued, the first image starts a new chain.
                        // Every later image continues from the one before, each as version 1,
                        // index 0.
                        cJob = cJob == null
                            ? BackgroundJob.Enqueue<SyncToCloudTask>(_ =>
                                _.UploadPreview(dbrecordId, userId, ttPreview, ttFileId, 1, 0))
                            : BackgroundJob.ContinueJobWith<SyncToCloudTask>(
                                cJob,
                                _ => _.UploadPreview(dbrecordId, userId, ttPreview, ttFileId, 1, 0),
                                JobContinuationOptions.OnlyOnSucceededState);

                        // Origin is the storage path of the image. With company C, id T and file
                        // Front.PNG it becomes storage/C/T/1/front.png, while FileName keeps the
                        // original case.
                        payload.Add(new FilePreview()
                        {
                            Id = ttFileId,
                            ClientId = companyId,
                            FileIndex = 0,
                            FileVersion = 1,
                            FileName = Path.GetFileName(ttPreview),
                            FileSource = ttPreview,
                            Container = "preview",
                            Origin = $"storage/{companyId}/{ttFileId}/{1}/{Path.GetFileName(ttPreview).ToLower()}"
                        });
                    }

                    // The loop ran at least once, so cJob is set here. The callback therefore runs
                    // only after the last image upload succeeds.
                    cJob = BackgroundJob.ContinueJobWith<SyncToCloudTask>(
                        cJob,
                        _ => _.Callback(
                            dbrecordId,
                            masterFolder,
                            companyId.ToString(),
                            payload,
                            null,
                            headerId,
                            user,
                            notifyFrontend,
                            fileMetadata,
                            "3DBlockUploadCallback"),
                        JobContinuationOptions.OnlyOnSucceededState);
                }
                else if (cJob != null)
                {
                    // Reached only when no turntable images were found but original uploads were
                    // queued. Those previews are then reported through the metadata callback
                    // instead.
                    cJob = BackgroundJob.ContinueJobWith<SyncToCloudTask>(
                        cJob,
                        _ => _.Callback(
                            dbrecordId,
                            masterFolder,
                            companyId.ToString(),
                            previews.Item1,
                            previews.Item2,
                            headerId,
                            user,
                            notifyFrontend,
                            fileMetadata,
                            "MetadataImageUploadCallback"),
                        JobContinuationOptions.OnlyOnSucceededState);
                }

                // With nothing queued the message is sent at once, and the cleanup below chains to it.
                if (string.IsNullOrEmpty(cJob))
                    cJob = BackgroundJob.Enqueue(() => NamedPipes.SendMessage("SUCCESS! Successfully synced 3D Block " + " with DraraRa."));
                else
                    BackgroundJob.ContinueJobWith(cJob, () => NamedPipes.SendMessage("SUCCESS! Successfully synced 3D Block " + " with DraraRa."));

                // The cleanup jobs continue from cJob, which is the callback job or the directly
                // enqueued message. They do not wait for the message continuation above, so they
                // may run alongside it.
                BackgroundJob.ContinueJobWith<SyncToCloudTask>(cJob, _ => UpdateStatus(dbrecordId, "DELETING", 100, userId, "Cleaning up temporary files"),
                    JobContinuationOptions.OnlyOnSucceededState);

                // Deletes the working folder. No continuation option is given here, unlike the
                // status update before it.
                BackgroundJob.ContinueJobWith<JanitorTask>(cJob, _ => _.TryToDeleteOrQueueForLaterIfFailed(workingPath, userId));

                // A null deleteIn leaves the source file in place.
                if (deleteIn != null)
                    BackgroundJob.ContinueJobWith<SyncToCloudTask>(cJob,
                        _ => _.DeleteIn(
                            deleteSourceFileDir ? Path.GetDirectoryName(filePath) : filePath,
                            deleteIn.Value,
                            userId));
            }

            try
            {
                // Awaited so that failures while preparing or queuing reach the catch. Failures
                // inside the queued jobs happen later in Hangfire and do not come here.
                await ExtractTurntableImageOnly();
            }
            catch (Exception e)
            {
                _logger.LogError(e,
                    "Sync 3d Block failed with exception user:{user}, file: {path}, master folder: {mf}, header id: {headerid}",
                    userId,
                    filePath,
                    masterFolder,
                    headerId);

                NamedPipes.SendMessage(
                    "ERROR! Error while syncing 3D Block to DraraRa. Collect your logs and contact support.");

                // The full exception text is stored as the status message of the failed record.
                await UpdateStatus(dbrecordId, "FAILED", 100, userId, e.ToString());

                // Rethrown so the caller also sees the failure after it has been logged and
                // reported.
                throw;
            }
        }
    }
}
