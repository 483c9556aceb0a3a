/*
 * Mirrors materials from a remote API into a per-user work directory and records them, with their
 * tags, in a download database, running each step as a Hangfire background job. Sync is the entry
 * point: it requeues failed jobs of this class and of DownloadFile, returns while its stored chain
 * is still active, and otherwise chains SyncOne jobs (every item on a first run, or a change list
 * since the stored time) ending with UpdateSyncTime. SyncOne refreshes the material record and its
 * tags. When files are needed, it queues DownloadFile, then one DownloadCompleted per tag, then
 * DeleteFile for the temporary download, each continuing only after the previous job succeeded.
 * DownloadCompleted unpacks zip or u3ma archives into a shared header folder, or copies the file
 * into a tag folder, and marks the record completed. DeleteHeaderId and DeleteTagFiles drop
 * records and tags, and drop the shared folder only once no other record uses its header.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Text.RegularExpressions;
using Hangfire;
using Newtonsoft.Json;
using DraraRa.Service.Model;
using DraraRa.Service.Model.DraraRa;
using DraraRa.Service.Model.FileDownload;
using DraraRa.Service.Services;
using DraraRa.Service.Services.Communication;
using Microsoft.Extensions.Configuration;

namespace DraraRa.Service.Tasks
{
    public class Sync3DMaterials
    {
        private readonly IConfiguration configuration;
        private readonly DownloadDbService downloadDbService;
        /// <summary>
        /// Remote material API used for GetOne, GetItemsToSyncAsync and GetChangeList.
        /// </summary>
        private readonly DraraRaApiService service;

        public Sync3DMaterials(
            IConfiguration configuration,
            DownloadDbService downloadDbService,
            DraraRaApiService draraRaApiService
        )
        {
            this.configuration = configuration;
            this.downloadDbService = downloadDbService;
            this.service = draraRaApiService;
        }

        /// <summary>
        /// Joins baseDir with parts and returns that joined path unchanged, but throws when its
        /// full form does not start with baseDir's full form plus a separator. For example, base
        /// "/w" with part "../x" resolves to "/x" and fails the "/w/" check. An absolute part makes
        /// Path.Combine drop the base, so it fails too. A result equal to baseDir itself also
        /// fails, because it lacks the trailing separator.
        /// </summary>
        private static string CombineWithin(string baseDir, params string[] parts)
        {
            var segments = new string[parts.Length + 1];
            segments[0] = baseDir;
            parts.CopyTo(segments, 1);
            var combined = Path.Combine(segments);

            var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // Without the separator, a sibling such as "/work2" would pass the prefix test for
            // "/work".
            if (!Path.EndsInDirectorySeparator(root))
                root += Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(string.IsNullOrEmpty(combined) ? "." : combined);
            // The comparison is ordinal, so a difference in letter case between the two full paths
            // also counts as outside.
            if (!full.StartsWith(root, StringComparison.Ordinal))
                throw new InvalidOperationException("Path is outside the working directory.");

            return combined;
        }

        /// <summary>
        /// Copies the header fields from the API material and resets Status to DOWNLOADING. SyncOne
        /// overwrites that status with COMPLETED when it queues no download.
        /// </summary>
        private void FillRecord(MaterialRecord file, DraraRaMaterial materialItem)
        {
            file.HeaderId = materialItem.HeaderId;
            file.HeaderName = materialItem.HeaderName;
            file.HeaderNumber = materialItem.HeaderNumber;
            file.ModifiedDate = materialItem.UpdatedAt;
            file.FolderId = materialItem.FolderId;
            file.FolderName = materialItem.FolderName;
            file.Status = "DOWNLOADING";
        }

        /// <summary>
        /// With no automatic retries a failure stays Failed until the next Sync run requeues it.
        /// The method runs once per tag on the same temporary file, so it must tolerate repeating
        /// its work.
        /// </summary>
        [AutomaticRetry(Attempts = 0)]
        public async Task DownloadCompleted(
            string userId,
            string tempFileName,
            string newFilename,
            Guid fileId,
            string headerId,
            string? preview = null
        )
        {
            var settings = new Settings(configuration) { user = new User { Id = userId } };

            var company = configuration.GetValue<string>("CompanyDomain");

            // Header folders live at WorkDir/company/headerId, the same path the delete methods
            // rebuild from the record's Company and HeaderId.
            var filePath = Path.Combine(settings.WorkDir, company);

            bool browzwearCompatible = false;
            bool isU3m = false;

            // The extension test is case-sensitive, so ".ZIP" falls through to the plain copy at
            // the end.
            if (Path.GetExtension(newFilename) == ".zip")
            {
                // The staging folder is cleared and recreated so leftovers from an earlier run
                // can't mix with this extraction, which would also throw if an entry already
                // existed.
                string currentDir = CombineWithin(Path.Combine(filePath, "Sync"), headerId);
                if (Directory.Exists(currentDir))
                    Directory.Delete(currentDir, true);
                Directory.CreateDirectory(currentDir);

                ZipFile.ExtractToDirectory(tempFileName, currentDir);

                // The first material.json at any depth marks a folder-style material, and the
                // folder holding it becomes the root that gets copied.
                if (Directory.GetFiles(currentDir, "material.json", SearchOption.AllDirectories).FirstOrDefault() != null)
                {
                    var materialjson = Directory
                        .GetFiles(currentDir, "material.json", SearchOption.AllDirectories)
                        .FirstOrDefault();
                    browzwearCompatible = true;

                    string origDir = Path.GetDirectoryName(materialjson);

                    // One folder per header is shared by all tags; each per-tag run deletes and
                    // rebuilds it from the archive.
                    string dir = CombineWithin(filePath, headerId);

                    if (Directory.Exists(dir))
                        Directory.Delete(dir, true);

                    Directory.CreateDirectory(dir);

                    // The folder tree is mirrored by swapping the origDir prefix for dir in every
                    // path, so empty subfolders are kept too.
                    foreach (string dirPath in Directory.GetDirectories(origDir, "*", SearchOption.AllDirectories))
                        Directory.CreateDirectory(dirPath.Replace(origDir, dir));

                    foreach (string srcFile in Directory.GetFiles(origDir, "*.*", SearchOption.AllDirectories))
                        File.Copy(srcFile, srcFile.Replace(origDir, dir), true);

                    // An archive's own preview.jpg wins. Otherwise the preview URL is downloaded
                    // synchronously, and only without a URL is diffuse_front.jpg copied as the
                    // preview.
                    if (!File.Exists(Path.Combine(dir, "preview.jpg")) && !string.IsNullOrEmpty(preview))
                    {
                        var webclient = new WebClient();
                        webclient.DownloadFile(preview, Path.Combine(dir, "preview.jpg"));
                    }
                    else if (
                        !File.Exists(Path.Combine(dir, "preview.jpg"))
                        && File.Exists(Path.Combine(dir, "diffuse_front.jpg"))
                    )
                    {
                        File.Copy(Path.Combine(dir, "diffuse_front.jpg"), Path.Combine(dir, "preview.jpg"));
                    }
                }
                else
                {
                    // Archives that aren't materials are copied whole to newFilename, replacing only
                    // that file; other materials of the tag folder stay.
                    if (File.Exists(newFilename))
                        File.Delete(newFilename);
                    Directory.CreateDirectory(Path.GetDirectoryName(newFilename));

                    File.Copy(tempFileName, newFilename, true);
                }

                // The staging folder goes in both branches. The temporary download stays for the
                // DeleteFile job that follows the last tag.
                Directory.Delete(currentDir, true);
            }
            else if (Path.GetExtension(newFilename) == ".u3ma")
            {
                // The .u3m check only decides the branch: the archive itself is copied whole into
                // the header folder under newFilename's file name.
                string currentDir = CombineWithin(Path.Combine(filePath, "Sync"), headerId);
                if (Directory.Exists(currentDir))
                    Directory.Delete(currentDir, true);
                Directory.CreateDirectory(currentDir);

                ZipFile.ExtractToDirectory(tempFileName, currentDir);

                if (Directory.GetFiles(currentDir, "*.u3m", SearchOption.AllDirectories).FirstOrDefault() != null)
                {
                    var u3mFile = Directory
                        .GetFiles(currentDir, "*.u3m", SearchOption.AllDirectories)
                        .FirstOrDefault();
                    isU3m = true;

                    string origDir = Path.GetDirectoryName(u3mFile);

                    string dir = CombineWithin(filePath, headerId);

                    if (Directory.Exists(dir))
                        Directory.Delete(dir, true);

                    Directory.CreateDirectory(dir);

                    File.Copy(tempFileName, Path.Combine(dir, Path.GetFileName(newFilename)), true);
                    // resource.json holds a one-element array naming that copied archive.
                    File.WriteAllText(
                        Path.Combine(dir, "resource.json"),
                        JsonConvert.SerializeObject(
                            new ResourceFile<string>[] { new ResourceFile<string>(Path.GetFileName(newFilename)) }
                        )
                    );

                    // Unlike the zip branch, there is no diffuse_front.jpg fallback here.
                    if (!File.Exists(Path.Combine(dir, "preview.jpg")) && !string.IsNullOrEmpty(preview))
                    {
                        var webclient = new WebClient();
                        webclient.DownloadFile(preview, Path.Combine(dir, "preview.jpg"));
                    }
                }
                else
                {
                    if (File.Exists(newFilename))
                        File.Delete(newFilename);
                    Directory.CreateDirectory(Path.GetDirectoryName(newFilename));

                    File.Copy(tempFileName, newFilename, true);
                }

                Directory.Delete(currentDir, true);
            }
            else
            {
                // Any other extension is copied as-is into the tag folder path chosen by SyncOne.
                if (File.Exists(newFilename))
                    File.Delete(newFilename);
                Directory.CreateDirectory(Path.GetDirectoryName(newFilename));

                File.Copy(tempFileName, newFilename, true);
            }

            // The record is found by its id. If it no longer exists, the files are still written
            // but nothing is marked completed.
            var file = downloadDbService.GetMaterialRecordById(fileId);
            if (file != null)
            {
                file.Status = "COMPLETED";
                file.BrowzwearCompatible = browzwearCompatible;
                file.IsU3m = isU3m;
                downloadDbService.ReplaceDownload(file, userId);
            }
        }

        /// <summary>
        /// Runs after every DownloadCompleted of the chain succeeded, removing the shared temporary
        /// download. File.Delete does not throw for a missing file.
        /// </summary>
        public async Task DeleteFile(string filename)
        {
            File.Delete(filename);
        }

        /// <summary>
        /// Removes this user's record for the header, with its tags, and the shared header folder
        /// when no other record uses it; an unknown header does nothing.
        /// </summary>
        public async Task DeleteHeaderId(string userId, string headerId)
        {
            var settings = new Settings(configuration) { user = new User { Id = userId } };

            var file = downloadDbService.GetMaterialRecordByHeaderId(headerId, userId);
            if (file == null)
                return;

            // The count spans all users, so with two users holding the same header it is 2 and the
            // folder is kept for the other one.
            if (downloadDbService.GetMaterialRecordsByHeaderId(headerId).Count() == 1)
            {
                // Only folder-style materials (material.json or u3m) own a header folder to
                // delete.
                if (file.BrowzwearCompatible || file.IsU3m)
                {
                    var dir = CombineWithin(settings.WorkDir, file.Company, file.HeaderId);
                    if (Directory.Exists(dir))
                        Directory.Delete(dir, true);
                }
            }

            if (file != null)
            {
                // The tags are read by material id before the record is removed, then each is
                // removed by its own id.
                var tags = downloadDbService.GetTagsByMaterialId(file.Id, userId);
                downloadDbService.RemoveDownload(userId, file.Id);

                foreach (var tag in tags)
                {
                    downloadDbService.RemoveTag(userId, tag.Id);
                }
            }
        }

        /// <summary>
        /// Removes one tag for every material that carries it. A material is dropped only when this
        /// tag is its last one, and its folder with it only when no other record shares the header.
        /// </summary>
        public async Task DeleteTagFiles(string userId, string tagName)
        {
            var settings = new Settings(configuration) { user = new User { Id = userId } };

            var company = configuration.GetValue<string>("CompanyDomain");

            // ToList takes a snapshot of the material ids before the loop starts removing tags.
            var materialIds = downloadDbService
                .GetTagsByName(tagName, company, userId)
                .Select(t => t.MaterialId)
                .ToList();
            foreach (var materialId in materialIds)
            {
                // A count of 1 means this tag is the material's last one. A material tagged A and
                // B keeps its record when A is deleted.
                if (downloadDbService.GetTagsByMaterialId(materialId, userId).Count() == 1)
                {
                    var file = downloadDbService.GetMaterialRecordById(materialId);
                    string dir = null;
                    // As in DeleteHeaderId, the shared folder goes only with the last record of the header.
                    if ((file?.BrowzwearCompatible == true || file?.IsU3m == true) && downloadDbService.GetMaterialRecordsByHeaderId(file.HeaderId).Count() == 1)
                    {
                        dir = CombineWithin(settings.WorkDir, file.Company, file.HeaderId);
                        if (Directory.Exists(dir))
                            Directory.Delete(dir, true);
                    }

                    if (file != null)
                        downloadDbService.RemoveDownload(userId, file.Id);
                }

                // The named tag row itself is removed in every case, found by name among the
                // material's tags.
                var tag = downloadDbService
                    .GetTagsByMaterialId(materialId, userId)
                    .Where(t => t.TagName == tagName)
                    .FirstOrDefault();
                if (tag != null)
                    downloadDbService.RemoveTag(userId, tag.Id);
            }
        }

        /// <summary>
        /// Up to three retries. Concurrent runs of this method are serialised by a distributed
        /// lock, and waiting longer than 300 seconds for it fails the attempt.
        /// </summary>
        [AutomaticRetry(Attempts = 3)]
        [DisableConcurrentExecution(timeoutInSeconds: 300)]
        public async Task SyncOne(string userId, string headerId, string changeType)
        {
            var settings = new Settings(configuration) { user = new User { Id = userId } };

            var result = service.GetOne(headerId, userId);
            // Throwing lets the retries apply and holds back the rest of the chain, since every
            // continuation waits for success.
            if (!result.success)
                throw new Exception();

            var header = result.material;

            // A header that is gone or has no tags left is handled as a delete of this user's
            // copy.
            if (result.material == null || !result.material.Tags.Any())
            {
                await DeleteHeaderId(userId, headerId);
                return;
            }

            var company = configuration.GetValue<string>("CompanyDomain");

            bool download = false;

            // Records are per user; a new record always needs a download.
            var file = downloadDbService.GetMaterialRecordByHeaderId(header.HeaderId, userId);
            if (file == null)
            {
                file = new MaterialRecord { Company = company, Id = Guid.NewGuid() };
                FillRecord(file, header);
                downloadDbService.AddDownload(userId, file);
                download = true;
            }
            else
            {
                FillRecord(file, header);
                // All existing tags are dropped and re-added from header.Tags below, so renamed or
                // removed tags follow the server.
                foreach (var tag in downloadDbService.GetTagsByMaterialId(file.Id, userId))
                {
                    downloadDbService.RemoveTag(userId, tag.Id);
                }

                // Any other change type only refreshes metadata and tags and marks the record
                // completed without touching files.
                if (changeType == "UPDATE_FILE")
                {
                    // ModifiedDate was already set to the new UpdatedAt by FillRecord. A
                    // download is needed only when no record for the header across users is at
                    // least that recent; otherwise the files on disk are reused.
                    if (downloadDbService.GetMaterialRecordsByHeaderId(header.HeaderId)?.FirstOrDefault(a => a.ModifiedDate >= file.ModifiedDate) == null)
                    {
                        download = true;
                    }
                    else
                    {
                        file.Status = "COMPLETED";
                    }
                }
                else
                    file.Status = "COMPLETED";

                downloadDbService.ReplaceDownload(file, userId);
            }

            // Each tag gets a fresh row id, linked to the record by MaterialId.
            foreach (var tag in header.Tags)
            {
                downloadDbService.AddTag(
                    userId,
                    new Tag
                    {
                        Id = Guid.NewGuid(),
                        Company = company,
                        MaterialId = file.Id,
                        TagId = tag.TagId,
                        TagName = tag.TagName
                    }
                );
            }

            if (download)
            {
                string tmpFileName = Path.Combine(
                    settings.WorkDir,
                    "Sync",
                    Path.GetFileName(header.HeaderId) + "." + DateTime.Now.ToString("MMddyyyy.HHmmss") + ".download"
                );
                var jobId = BackgroundJob.Enqueue<DownloadFile>(_ => _.Download(header.Origin, tmpFileName));
                foreach (var tag in header.Tags)
                {
                    // Target is WorkDir/<tag>/<header name><Origin's extension>. Characters other
                    // than letters, digits, underscore, space, hyphen and dot become "-", so
                    // "Wool/Blend #2" turns into "Wool-Blend -2".
                    var completedFilename = Path.Combine(
                        CombineWithin(settings.WorkDir, tag.TagName),
                        Regex.Replace(header.HeaderName, "[^a-zA-Z0-9_ \\-\\.]", "-")
                            + Path.GetExtension(header.Origin)
                    );
                    // jobId is reassigned on each pass, so the per-tag DownloadCompleted jobs run
                    // one after another rather than in parallel.
                    jobId = BackgroundJob.ContinueJobWith<Sync3DMaterials>(
                        jobId,
                        _ =>
                            _.DownloadCompleted(
                                userId,
                                tmpFileName,
                                completedFilename,
                                file.Id,
                                file.HeaderId,
                                header.Preview
                            ),
                        JobContinuationOptions.OnlyOnSucceededState
                    );
                }
                BackgroundJob.ContinueJobWith<Sync3DMaterials>(
                    jobId,
                    _ => _.DeleteFile(tmpFileName),
                    JobContinuationOptions.OnlyOnSucceededState
                );
            }
        }

        /// <summary>
        /// Stores the time in round-trip "o" format. Text that DateTime.TryParse rejects is
        /// silently ignored, leaving the previous value.
        /// </summary>
        public async Task UpdateSyncTime(string since, string userId)
        {
            var settings = new Settings(configuration) { user = new User { Id = userId } };

            DateTime result;
            if (DateTime.TryParse(since, out result))
            {
                settings.Set(
                    "lastSyncModifiedDate",
                    result.ToString("o", CultureInfo.InvariantCulture)
                );
            }
        }

        /// <summary>
        /// Entry point. It requeues failed material jobs, skips the run while the previous chain is
        /// still active, and otherwise queues either a full sync or an incremental one.
        /// </summary>
        public async Task Sync(string userId)
        {
            var settings = new Settings(configuration) { user = new User { Id = userId } };

            // The old driver requeued every failed job of its own download storage; the storage is
            // shared now, so only this mirror's jobs are requeued.
            foreach (var item in JobStorage.Current.GetMonitoringApi().FailedJobs(0, 1000000))
                if (item.Value.Job?.Type == typeof(Sync3DMaterials) || item.Value.Job?.Type == typeof(DownloadFile))
                    BackgroundJob.Requeue(item.Key);

            // syncJobId is the tail of the last chain. Any state other than Succeeded or Deleted,
            // such as Enqueued, Processing or Awaiting, makes this run return, while a missing
            // state lets it proceed.
            var jobId = settings.Get("syncJobId");
            if (!string.IsNullOrEmpty(jobId))
            {
                using var conn = JobStorage.Current.GetConnection();
                var state = conn.GetStateData(jobId);
                if (!string.IsNullOrEmpty(state?.Name) && !new[] { "Succeeded", "Deleted" }.Contains(state.Name))
                    return;
            }

            // A full sync runs when the Sync folder is missing or no stored time can be parsed.
            var syncFolder = Path.Combine(settings.WorkDir, "Sync");
            var lastUpdateStr = settings.Get("lastSyncModifiedDate");
            if (!Directory.Exists(syncFolder) || string.IsNullOrEmpty(lastUpdateStr) || !DateTime.TryParse(lastUpdateStr, out var lastUpdate))
            {
                // Items without an Origin are skipped. Every other item is sent as UPDATE_FILE, so
                // SyncOne downloads it unless a record at least as recent exists.
                var items = await service.GetItemsToSyncAsync(userId);
                try
                {
                    string job = null;
                    foreach (var item in items.Where(i => !string.IsNullOrEmpty(i.Origin)))
                        job = string.IsNullOrEmpty(job)
                            ? BackgroundJob.Enqueue<Sync3DMaterials>(s => s.SyncOne(userId, item.HeaderId, "UPDATE_FILE"))
                            : BackgroundJob.ContinueJobWith<Sync3DMaterials>(job, s => s.SyncOne(userId, item.HeaderId, "UPDATE_FILE"), JobContinuationOptions.OnlyOnSucceededState);

                    // With nothing to sync job is null and this throws, so the time is not stored.
                    job = BackgroundJob.ContinueJobWith<Sync3DMaterials>(job, s => s.UpdateSyncTime(DateTime.UtcNow.ToString("o"), userId), JobContinuationOptions.OnlyOnSucceededState);
                    // The id is stored only after the whole chain is built, including the closing
                    // UpdateSyncTime.
                    settings.Set("syncJobId", job);
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // The change list maps header ids to change types, and changesUpTo is the time
                // stored once the chain succeeds.
                var changes = service.GetChangeList(lastUpdate.ToUniversalTime(), userId);
                // With no changes nothing is queued and syncJobId keeps pointing at a finished
                // job, so the next scheduled run starts fresh.
                if (changes.changes.Keys.Any())
                {
                    string job = null;
                    foreach (var change in changes.changes)
                        job = string.IsNullOrEmpty(job)
                            ? BackgroundJob.Enqueue<Sync3DMaterials>(s => s.SyncOne(userId, change.Key, change.Value))
                            : BackgroundJob.ContinueJobWith<Sync3DMaterials>(job, s => s.SyncOne(userId, change.Key, change.Value), JobContinuationOptions.OnlyOnSucceededState);

                    job = BackgroundJob.ContinueJobWith<Sync3DMaterials>(job, s => s.UpdateSyncTime(changes.changesUpTo, userId), JobContinuationOptions.OnlyOnSucceededState);
                    // The chain ends by calling Sync again, which loops until no changes are left;
                    // the stored job id points at this tail, so the check above sees a running loop.
                    job = BackgroundJob.ContinueJobWith<Sync3DMaterials>(job, s => s.Sync(userId), JobContinuationOptions.OnlyOnSucceededState);
                    settings.Set("syncJobId", job);
                }
            }
        }
    }
}
