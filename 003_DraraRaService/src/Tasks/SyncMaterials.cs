/*
 * Mirrors remote materials into the local work directory through chained Hangfire jobs. Sync picks
 * either a full pull or a change list since the stored timestamp. It queues one SyncOne per header
 * in a single serial chain, then a job that records the new sync time. SyncOne rewrites the
 * header's database record and tags. When a download is needed, it chains the download, one
 * DownloadCompleted per tag and a final DeleteFile on the shared temp file. DownloadCompleted
 * unpacks archives into a folder named after the header, or copies the file into a tag folder, and
 * then marks the record COMPLETED; every database step holds PersistentDBContext.Lock.
 */
using DraraRa.Service.Communication;
using DraraRa.Service.Helpers;
using DraraRa.Service.Model.DraraRa;
using DraraRa.Service.Model.SyncFiles;
using DraraRa.Service.Services;
using Hangfire;
using Hangfire.SQLite;
using Hangfire.Storage;
using Hangfire.Storage.Monitoring;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace DraraRa.Service.Tasks
{
    /// <summary>
    /// Methods are queued as Hangfire jobs by type, so they run on an instance created for the job
    /// and not on the one that queued them.
    /// </summary>
    public class SyncMaterials
    {

        /// <summary>
        /// Remote API client; SyncOne uses it to fetch one header and Sync uses it for the full
        /// item list or the change list.
        /// </summary>
        DraraRaApiService service;
        public SyncMaterials()
        {
            service = new DraraRaApiService();
        }

        /// <summary>
        /// Copies header and folder identity from the remote material, stamps ModifiedDate with UTC
        /// now and sets Status to DOWNLOADING. A caller that does not download must overwrite
        /// Status afterwards, as SyncOne does with COMPLETED.
        /// </summary>
        private void FillRecord(Model.SyncFiles.SyncFile file, DraraRaMaterial materialItem)
        {
            file.HeaderId = materialItem.HeaderId;
            file.HeaderName = materialItem.HeaderName;
            file.HeaderNumber = materialItem.HeaderNumber;
            file.ModifiedDate = DateTime.UtcNow;
            file.FolderId = materialItem.FolderId;
            file.FolderName = materialItem.FolderName;
            file.Status = "DOWNLOADING";
        }

        /// <summary>
        /// True only when path resolves to a strict descendant of baseDir. The root gets one
        /// trailing separator, so "C:\w" does not match "C:\wx\a", and the length check rejects
        /// baseDir itself. Example: baseDir "C:\w" and path "C:\w\..\x" resolve to "C:\x", which
        /// fails against "C:\w\". The comparison is ordinal, so a difference in letter case counts
        /// as outside.
        /// </summary>
        private static bool IsInside(string baseDir, string path)
        {
            var root = Path.GetFullPath(Path.Combine(baseDir ?? String.Empty, "."))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.Ordinal) && full.Length > root.Length;
        }

        /// <summary>
        /// Runs as a continuation after the download, once per tag of the header. The extension of
        /// newFilename picks the branch, and the record's flags are set from the outcome.
        /// </summary>
        public async Task DownloadCompleted(string tempFileName, string newFilename, Guid fileId, string headerId, string preview = null)
        {
            var WorkDirectory = SettingsService.WorkDir;
            // These checks reject a headerId that escapes Sync or the work directory; for example
            // "..\x" resolves beside Sync, and an empty headerId resolves to Sync itself. The
            // exception fails the job, and since later links only run on success, the rest of the
            // chain stops.
            if (!IsInside(Path.Combine(WorkDirectory ?? String.Empty, "Sync"), Path.Combine(WorkDirectory ?? String.Empty, "Sync", headerId))
                || !IsInside(WorkDirectory, Path.Combine(WorkDirectory ?? String.Empty, headerId))
                || !IsInside(WorkDirectory, Path.GetDirectoryName(newFilename)))
            {
                throw new InvalidOperationException("Material path is outside the work directory.");
            }
            bool IsBrowzwearValid = false;
            bool IsU3m = false;
            // The extension test is case-sensitive, so ".ZIP" takes the plain copy branch. The
            // scratch folder Sync\headerId is wiped first so entries from an earlier extraction
            // don't mix in.
            if (Path.GetExtension(newFilename) == ".zip")
            {
                var sPath = Path.Combine(WorkDirectory, "Sync", headerId);
                if (Directory.Exists(sPath))
                    Directory.Delete(sPath, true);
                Directory.CreateDirectory(sPath);
                ZipFile.ExtractToDirectory(tempFileName, sPath);
                // The folder holding the first material.json found at any depth becomes the
                // source. Without one, the archive is treated as an ordinary file for the tag
                // folder.
                if (
                    Directory.GetFiles(sPath, "material.json", SearchOption.AllDirectories).FirstOrDefault()
                    != null
                )
                {
                    var jsonFile = Directory
                        .GetFiles(sPath, "material.json", SearchOption.AllDirectories)
                        .FirstOrDefault();

                    IsBrowzwearValid = true;

                    var sourcePath = Path.GetDirectoryName(jsonFile);
                    // The target depends only on the header, not the tag, so each
                    // DownloadCompleted call for the same header redoes this extraction into the
                    // same folder.
                    var targetPath = Path.Combine(WorkDirectory, headerId);
                    if (Directory.Exists(targetPath))
                        Directory.Delete(targetPath, true);
                    Directory.CreateDirectory(targetPath);

                    // Directories are created before the file copies so that every copy
                    // destination already exists.
                    foreach (string dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
                        Directory.CreateDirectory(dirPath.Replace(sourcePath, targetPath));

                    //Copy all the files & Replaces any files with the same name
                    foreach (string newPath in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
                        File.Copy(newPath, newPath.Replace(sourcePath, targetPath), true);

                    // A preview.jpg shipped in the archive is kept. Otherwise the preview URL is
                    // downloaded, and only when no URL is given is diffuse_front.jpg copied as the
                    // preview.
                    if (!File.Exists(Path.Combine(targetPath, "preview.jpg")) && !String.IsNullOrEmpty(preview))
                    {
                        WebClient client = new WebClient();
                        client.DownloadFile(preview, Path.Combine(targetPath, "preview.jpg"));
                    }
                    else if(
                        !File.Exists(Path.Combine(targetPath, "preview.jpg")) 
                        && File.Exists(Path.Combine(targetPath, "diffuse_front.jpg")))
                    {
                        File.Copy(Path.Combine(targetPath, "diffuse_front.jpg"),
                                  Path.Combine(targetPath, "preview.jpg"));
                    }
                }
                else
                {
                    // Without material.json the downloaded archive replaces the file at
                    // newFilename.
                    if (File.Exists(newFilename))
                        File.Delete(newFilename);
                    Directory.CreateDirectory(Path.GetDirectoryName(newFilename));
                    File.Copy(tempFileName, newFilename, true);
                }

                // The scratch folder goes in both branches; the temp download stays for the
                // chain's DeleteFile job.
                Directory.Delete(sPath, true);
            }
            else if (Path.GetExtension(newFilename) == ".u3ma")
            {
                // For this extension the extracted contents are only searched for a .u3m entry;
                // the archive itself is what gets copied. Example: newFilename
                // "...\Tag\Fabric.u3ma" yields WorkDir\headerId\Fabric.u3ma and a resource.json
                // holding [{"u3m":"Fabric.u3ma"}].
                var sPath = Path.Combine(WorkDirectory, "Sync", headerId);
                if (Directory.Exists(sPath))
                    Directory.Delete(sPath, true);
                Directory.CreateDirectory(sPath);
                ZipFile.ExtractToDirectory(tempFileName, sPath);
                if (
                    Directory.GetFiles(sPath, "*.u3m", SearchOption.AllDirectories).FirstOrDefault()
                    != null
                )
                {
                    var u3mFile = Directory
                        .GetFiles(sPath, "*.u3m", SearchOption.AllDirectories)
                        .FirstOrDefault();

                    IsU3m = true;

                    var sourcePath = Path.GetDirectoryName(u3mFile);
                    var targetPath = Path.Combine(WorkDirectory, headerId);
                    if (Directory.Exists(targetPath))
                        Directory.Delete(targetPath, true);
                    Directory.CreateDirectory(targetPath);

                    File.Copy(tempFileName, Path.Combine(targetPath, Path.GetFileName(newFilename)), true);
                    File.WriteAllText(
                        Path.Combine(targetPath, "resource.json"),
                        Newtonsoft.Json.JsonConvert.SerializeObject(
                            new[]
                            {
                                new
                                {
                                    u3m = Path.GetFileName(newFilename),
                                }
                            }
                        )
                    );

                    // Unlike the zip branch, there is no diffuse_front.jpg fallback here.
                    if (!File.Exists(Path.Combine(targetPath, "preview.jpg")) && !String.IsNullOrEmpty(preview))
                    {
                        WebClient client = new WebClient();
                        client.DownloadFile(preview, Path.Combine(targetPath, "preview.jpg"));
                    }
                }
                else
                {
                    if (File.Exists(newFilename))
                        File.Delete(newFilename);
                    Directory.CreateDirectory(Path.GetDirectoryName(newFilename));
                    File.Copy(tempFileName, newFilename, true);
                }

                Directory.Delete(sPath, true);
            }
            else
            {
                // Only this file is replaced; the other files of the tag folder stay.
                if (File.Exists(newFilename))
                    File.Delete(newFilename);
                // The tag folder may not exist yet on first use; CreateDirectory does nothing when
                // it already does.
                Directory.CreateDirectory(Path.GetDirectoryName(newFilename));
                File.Copy(tempFileName, newFilename, true);
            }

            // The record is found by Id. If a delete removed it in the meantime, nothing is saved,
            // but the files written above stay on disk. With several tags, every call rewrites the
            // same flags.
            lock (PersistentDBContext.Lock)
            {
                using (var db = new PersistentDBContext())
                {
                    var file = db.Files.FirstOrDefault(f => f.Id == fileId);
                    if (file != null)
                    {
                        file.Status = "COMPLETED";
                        file.BrowzwearCompatible = IsBrowzwearValid;
                        file.IsU3m = IsU3m;
                        db.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Last link of SyncOne's chain; it runs only after every DownloadCompleted succeeded, so a
        /// failed chain leaves the temp file in the Sync folder.
        /// </summary>
        public async Task DeleteFile(string filename)
        {
            File.Delete(filename);
        }

        /// <summary>
        /// Called by SyncOne when the header is gone or has no tags. It removes the first record
        /// with this HeaderId, its unpacked folder when a flag is set, and its tags. Files copied
        /// into tag folders are left in place.
        /// </summary>
        public async Task DeleteHeaderId(string headerId)
        {
            lock (PersistentDBContext.Lock)
            {
                using (var db = new PersistentDBContext())
                {
                    var material = db.Files.FirstOrDefault(m => m.HeaderId == headerId);
                    if (material == null)
                        return;
                    if (material.BrowzwearCompatible || material.IsU3m)
                    {
                        var sPath = Path.Combine(SettingsService.WorkDir, material.HeaderId);
                        if (IsInside(SettingsService.WorkDir, sPath) && Directory.Exists(sPath))
                            Directory.Delete(sPath, true);
                    }
                    if (material != null)
                        db.Files.Remove(material);

                    // Tags go by material Id and are saved in the same SaveChanges as the record
                    // removal.
                    db.Tags.RemoveRange(db.Tags.Where(t => t.MaterialId == material.Id));
                    db.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Removes one tag, for the current company, from every material that carries it. A
        /// material whose only tag is this one also loses its record and unpacked folder. Example:
        /// a material tagged A and B keeps its record when A is deleted, because the count is 2.
        /// The count spans tags of all companies.
        /// </summary>
        public async Task DeleteTagFiles(string tagName)
        {
            var company = SettingsService.companyName;
            lock (PersistentDBContext.Lock)
            {
                using (var db = new PersistentDBContext())
                {
                    var filesModified = db.Tags.Where(t => t.TagName == tagName && t.Company == company).Select(t => t.MaterialId).ToList();
                    foreach (var materialId in filesModified)
                    {
                        if (db.Tags.Where(t => t.MaterialId == materialId).Count() == 1)
                        {
                            var material = db.Files.Where(m => m.Id == materialId).FirstOrDefault();
                            string sPath = null;
                            if (material?.BrowzwearCompatible == true || material?.IsU3m == true)
                            {
                                sPath = Path.Combine(SettingsService.WorkDir, material.HeaderId);
                                if (IsInside(SettingsService.WorkDir, sPath) && Directory.Exists(sPath))
                                    Directory.Delete(sPath, true);
                            }
                            if (material != null)
                                db.Files.Remove(material);
                        }
                        var tag = db.Tags.Where(t => t.MaterialId == materialId && t.TagName == tagName).FirstOrDefault();
                        if (tag != null)
                            db.Tags.Remove(tag);

                        db.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// A failed API call throws, so Hangfire retries it. After the retries the job fails and
        /// its success-only continuations wait; Sync later requeues failed jobs.
        /// </summary>
        [AutomaticRetry(Attempts = 3)]
        public async Task SyncOne(string headerId, string changeType)
        {
            var response = service.GetOne(headerId);
            if (!response.successfull)
            {
                throw new Exception();
            }
            var header = response.header; ;
            // A header that no longer exists or has lost all its tags is removed locally instead
            // of updated.
            if (response.header == null || !response.header.Tags.Any())
            {
                await DeleteHeaderId(headerId);
                return;
            }
            var company = SettingsService.companyName;

            lock (PersistentDBContext.Lock)
            {
                using (var db = new PersistentDBContext())
                {
                    var updateFile = false;
                    // A new record gets a fresh Guid. That Guid is the MaterialId of its tags and
                    // the id DownloadCompleted later uses to find the record.
                    var file = db.Files.FirstOrDefault(f => f.HeaderId == header.HeaderId);
                    if (file == null)
                    {
                        file = new Model.SyncFiles.SyncFile();
                        file.Company = company;
                        file.Id = Guid.NewGuid();
                        FillRecord(file, header);
                        db.Files.Add(file);
                        updateFile = true;
                    }
                    else
                    {
                        FillRecord(file, header);
                        // The old tags are dropped and re-added below from the header, in one
                        // SaveChanges. Only "UPDATE_FILE" triggers a new download; any other
                        // change type marks the record COMPLETED at once, undoing the DOWNLOADING
                        // status set by FillRecord.
                        foreach (var tag1 in db.Tags.Where(t => t.MaterialId == file.Id))
                        {
                            db.Remove(tag1);
                        }
                        if (changeType == "UPDATE_FILE")
                        {
                            updateFile = true;
                        }
                        else
                            file.Status = "COMPLETED";
                    }

                    foreach (var tag in header.Tags)
                    {
                        db.Tags.Add(
                            new Model.SyncFiles.Tag
                            {
                                Id = Guid.NewGuid(),
                                Company = company,
                                MaterialId = file.Id,
                                TagId = tag.TagId,
                                TagName = tag.TagName
                            }
                        );
                    }
                    // Saved before any job is queued, so the jobs can look up the record once the
                    // lock is released.
                    db.SaveChanges();
                    if (updateFile)
                    {
                        // Path.GetFileName keeps any directory part of HeaderId out of the temp
                        // name. The name also carries a local timestamp down to the second and
                        // ends in ".download".
                        var tmpFileName = Path.Combine(SettingsService.WorkDir, "Sync", Path.GetFileName(header.HeaderId) + "." + DateTime.Now.ToString("MMddyyyy.HHmmss") + ".download");

                        //Download the full file
                        var jobId = BgJob.dlClient.Enqueue<DownloadFile>(
                            (dl) =>
                            dl.Download(
                                header.Origin,
                                tmpFileName
                            )
                        );

                        // Each copy is chained after the previous one, so copies from the single
                        // temp file run one at a time. A failure stops the later copies and the
                        // temp file's deletion.
                        foreach (var tag in header.Tags)
                        {
                            // Example: tag "Fabrics", HeaderName "Denim" and an Origin ending in
                            // ".zip" give WorkDir\Fabrics\Denim.zip, and that extension picks
                            // DownloadCompleted's zip branch.
                            string completedFilename = Path.Combine(SettingsService.WorkDir, tag.TagName, header.HeaderName + Path.GetExtension(header.Origin));
                            //move the file to the new folder
                            jobId = BgJob.dlClient.ContinueJobWith<SyncMaterials>(
                                jobId,
                                (job) =>
                                job.DownloadCompleted(
                                    tmpFileName,
                                    completedFilename,
                                    file.Id,
                                    file.HeaderId,
                                    header.Preview
                                ),
                                null,
                                Hangfire.JobContinuationOptions.OnlyOnSucceededState
                            );
                        }

                        BgJob.dlClient.ContinueJobWith<SyncMaterials>(
                            jobId,
                            (job) =>
                            job.DeleteFile(
                                tmpFileName
                            ),
                            null,
                            Hangfire.JobContinuationOptions.OnlyOnSucceededState
                        );
                    }
                }
            }
        }

        /// <summary>
        /// The round-trip "o" form keeps the offset, so Sync can parse it back and call
        /// ToUniversalTime. Input that does not parse is ignored, and the next Sync reuses the old
        /// timestamp.
        /// </summary>
        public async Task UpdateSyncTime(string since)
        {
            DateTime since_date;
            if (DateTime.TryParse(since, out since_date))
            {
                SettingsService.Set("lastSyncModifiedDate_" + SettingsService.companyName, since_date.ToString("o", CultureInfo.InvariantCulture));
            }
        }
        /// <summary>
        /// Failed jobs are requeued first so that stalled chains resume. The sync then returns
        /// early while the last chain's tail job is in any state but Succeeded or Deleted, which
        /// prevents two chains from overlapping.
        /// </summary>
        public async Task Sync()
        {
            //Requeue the failed jobs
            foreach (var item in Program.dwStorage.GetMonitoringApi().FailedJobs(0, 1000000))
            {
                BgJob.dlClient.Requeue(item.Key);
            }

            // The stored id is the tail of the last chain built for this company: UpdateSyncTime
            // for a full pull, Sync for a change list.
            if (!String.IsNullOrEmpty(SettingsService.Get("syncJobId" + SettingsService.companyName)))
            {
                var conn = Program.dwStorage.GetConnection();
                var jobId = SettingsService.Get("syncJobId" + SettingsService.companyName);
                var state = Program.dwStorage.GetConnection().GetStateData(jobId);

                if (state != null) {
                    if (
                        !String.IsNullOrEmpty(state?.Name)
                        && !(new[] { "Succeeded", "Deleted" }).Contains(
                            state.Name
                        )
                    )
                    {
                        return;
                    }
                }
            }

            var syncFolder = Path.Combine(SettingsService.WorkDir, "Sync");
            var lastUpdateStr = SettingsService.Get("lastSyncModifiedDate_" + SettingsService.companyName);
            DateTime lastUpdate;
            // A full pull happens when the Sync folder is missing or the stored timestamp is
            // absent or does not parse.
            if (
                !Directory.Exists(syncFolder) ||
                String.IsNullOrEmpty(lastUpdateStr) ||
                !DateTime.TryParse(
                    lastUpdateStr,
                    out lastUpdate
                )
            )
            {
                //Downloads all the files, probably it's the first sync
                var items = await service.GetItemsToSyncAsync();
                try
                {
                    string job = null;
                    // Items without an Origin are skipped. The first item is enqueued directly and
                    // each later item continues the previous one, giving one serial chain.
                    foreach (var item in items.Where(i => !String.IsNullOrEmpty(i.Origin)))
                    {
                        job = String.IsNullOrEmpty(job) ?
                            BgJob.dlClient.Enqueue<SyncMaterials>((s) => s.SyncOne(item.HeaderId, "UPDATE_FILE")) :
                            BgJob.dlClient.ContinueJobWith<SyncMaterials>(job, (s) => s.SyncOne(item.HeaderId, "UPDATE_FILE"), null, Hangfire.JobContinuationOptions.OnlyOnSucceededState);
                    }

                    //job chaining update the last sync time
                    job = BgJob.dlClient.ContinueJobWith<SyncMaterials>(
                            job,
                            (s) => s.UpdateSyncTime(
                                DateTime.UtcNow.ToString("o")
                            ),
                            null,
                            Hangfire.JobContinuationOptions.OnlyOnSucceededState
                        );

                    SettingsService.Set("syncJobId" + SettingsService.companyName, job);
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // The change list maps each header id to a change type for SyncOne. Its
                // changesUpTo becomes the next starting point.
                var changes = service.GetChangeList(lastUpdate.ToUniversalTime());

                if (changes.changes.Keys.Any())
                {
                    string job = null;
                    foreach (var change in changes.changes)
                    {
                        job = String.IsNullOrEmpty(job) ?
                            BgJob.dlClient.Enqueue<SyncMaterials>((s) => s.SyncOne(change.Key, change.Value)) :
                            BgJob.dlClient.ContinueJobWith<SyncMaterials>(job, (s) => s.SyncOne(change.Key, change.Value), null, Hangfire.JobContinuationOptions.OnlyOnSucceededState);
                    }

                    //job chaining update the last sync time
                    job = BgJob.dlClient.ContinueJobWith<SyncMaterials>(
                            job,
                            (s) => s.UpdateSyncTime(
                                changes.changesUpTo
                            ),
                            null,
                            Hangfire.JobContinuationOptions.OnlyOnSucceededState
                        );

                    // The chain ends by calling Sync again, so it repeats until a change list
                    // comes back empty. An empty list stores no new job id, and the finished old
                    // one lets later calls proceed.
                    job = BgJob.dlClient.ContinueJobWith<SyncMaterials>(
                            job,
                            (s) => s.Sync(),
                            null,
                            Hangfire.JobContinuationOptions.OnlyOnSucceededState
                        );

                    SettingsService.Set("syncJobId" + SettingsService.companyName, job);
                }
            }
        }
    }
}
