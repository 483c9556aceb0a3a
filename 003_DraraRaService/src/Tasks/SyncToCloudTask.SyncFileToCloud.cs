/*
 * Uploads a file through the three-argument SyncFileToCloud overload on a worker thread and then
 * acts on the outcome. On success with webhook download paths, it renames temp-suffixed local
 * files and downloads the listed files. It writes empty placeholders for files it cannot find and
 * writes DownloadFileContent next to the first entry. It then stores the upload URL and
 * ProcessingFileId on the database record chosen by the "type" metadata and can publish a frontend
 * message. Source-directory cleanup and delayed deletion run as unawaited background tasks. Any
 * exception is logged and reported, photo records are reset to "Reupload", and cleanup is still
 * scheduled.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DraraRa.Service.Tasks {
    public partial class SyncToCloudTask {
        /// <summary>
        /// The id suffix used throughout is the part of filePath between its first "id=" and any
        /// second one, so ".../f?id=abc" gives "abc". A filePath without "id=" makes Split(...)[1]
        /// throw IndexOutOfRangeException wherever the suffix is needed, and the catch below
        /// handles that.
        /// </summary>
        public async System.Threading.Tasks.Task SyncFileToCloud (string filePath, System.Guid dbrecordId, System.Collections.Generic.Dictionary<string, string> additionalMetadata, string masterFolder, bool notifyFrontend = true, string userId = null, bool deleteSourceFileDir = false, System.TimeSpan? deleteIn = null, string headerId = null) {
            try {
                // The same instance is passed to the overload, and the steps below read
                // WebhookDownloadPaths, ProcessingFileId and DownloadFileContent from it once the
                // call returns.
                var cloudSetting = new SyncFileSetting ();

                // Execute TUS upload on background thread to avoid blocking Hangfire
                var (success, uploadUrl, errorMessage) = await System.Threading.Tasks.Task.Run (async () => await SyncFileToCloud (filePath, cloudSetting, additionalMetadata));

                // Download any processing/metadata files written by the post-upload handler
                if (success && cloudSetting.WebhookDownloadPaths !=null && cloudSetting.WebhookDownloadPaths.Count > 0) {

                    // Resolve any deferred local path
                    for (int i = 0; i < cloudSetting.WebhookDownloadPaths.Count; i++) {
                        // The list is walked by index so that matching entries can be replaced in
                        // place, which keeps its order and count for the download below.
                        var downloadPath = cloudSetting.WebhookDownloadPaths[i];

                        // Deferred local path (tmp-prefixed): resolve filePath.txt under {fileId}
                        if (downloadPath.PathBase==DraraRaClient.PathBase.B && downloadPath.ToString().EndsWith (".tmp-" + filePath.Split ("id=")[1], StringComparison.OrdinalIgnoreCase)) {
                            // If ProcessingFileId is null, string concatenation treats it as
                            // empty, and the resolved name starts with "_".
                            string fileId = cloudSetting.ProcessingFileId;
                            var baseDir = System.IO.Path.GetDirectoryName (downloadPath.ToString ());
                            // The resolved name is the ProcessingFileId, an underscore, then the
                            // file name with its ".tmp-" plus id suffix cut from its end. For
                            // ".tmp-" and id "abc", "report.json.tmp-abc" becomes
                            // "<ProcessingFileId>_report.json" in the same directory.
                            var resolved = System.IO.Path.Combine (baseDir, fileId + "_" +System.IO.Path.GetFileName (downloadPath)[ ..^(".tmp-" + filePath.Split ("id=")[1]).Length]);
                            // The entry is replaced before the move, so the batch download and the
                            // placeholder checks below see the resolved path.
                            cloudSetting.WebhookDownloadPaths[i] = resolved;
                            
                            // File.Move fails when the target directory does not exist, so the
                            // directory is created first. With overwrite: true, an existing file
                            // with the resolved name is replaced.
                            System.IO.Directory.CreateDirectory (System.IO.Path.GetDirectoryName (resolved)!);
                            System.IO.File.Move (downloadPath, resolved, overwrite: true);
                            Log.Here ().Information ("Moved temp download path '{TempPath}' to resolved path '{ResolvedPath}'", downloadPath, resolved);
                            
                            Log.Here ().Information ("Resolved deferred local path '{Path}' → '{Resolved}'", downloadPath, resolved);
                            continue;
                        }
                    }

                    Log.Here ().Information ("Downloading {Count} file(s) from remote processing folder...", cloudSetting.WebhookDownloadPaths.Count);
                    // All entries, resolved or not, are handed to the client in a single call.
                    await DraraRaClient.downloadlFileHandler (cloudSetting.WebhookDownloadPaths, DraraRaClient.PathBase.B);

                    // For any configured path, if the expected file was not found downstream
                    // (case-insensitive basename search), write it empty at the originally-configured
                    // location using its original case.
                    foreach (var requestedPath in cloudSetting.WebhookDownloadPaths) {
                        // configuredDir comes from the entry's string form before SourcedPath is
                        // changed below, so the placeholder directory is the originally configured
                        // one.
                        var configuredDir = System.IO.Path.GetDirectoryName (requestedPath.ToString ());
                        var basePathRoot = DraraRaClient.getBasePath (DraraRaClient.PathBase.B).FullPath;
                        // For every entry the whole base-B tree is enumerated recursively, looking
                        // for a file named ProcessingFileId + "_" + FileName, ignoring case. If
                        // the base directory does not exist, the entry counts as not downloaded.
                        var downloadedMatch = System.IO.Directory.Exists (basePathRoot)
                            ? System.IO.Directory.EnumerateFiles (basePathRoot, "*", System.IO.SearchOption.AllDirectories)
                                .FirstOrDefault (p => System.IO.Path.GetFileName (p)?.Equals (cloudSetting.ProcessingFileId+"_"+requestedPath.FileName, StringComparison.OrdinalIgnoreCase) == true)
                            : null;

                        if (downloadedMatch == null) {
                            // SourcedFileName is appended to SourcedPath. localPath is read from
                            // FullPath before the ProcessingFileId is removed, so the empty file
                            // goes to the path as it stood at that point.
                            requestedPath.SourcedPath=System.IO.Path.Combine (requestedPath.SourcedPath ,requestedPath.SourcedFileName);
                            var localPath= requestedPath.FullPath  ;
                            // Replace removes every occurrence of the id anywhere in SourcedPath.
                            // TrimStart strips underscores only from the very start of the whole
                            // string, not after a directory separator.
                            if (!String.IsNullOrEmpty (cloudSetting.ProcessingFileId))
                                requestedPath.SourcedPath=requestedPath.SourcedPath.Replace (cloudSetting.ProcessingFileId,"").TrimStart ('_');
                            // The null-forgiving operator only silences the compiler. A null
                            // directory, as for a root path, makes CreateDirectory throw, and the
                            // outer catch handles that.
                            System.IO.Directory.CreateDirectory (configuredDir!);
                            // UTF-8 bytes of an empty string form an empty array, so this creates
                            // or truncates a zero-length file.
                            System.IO.File.WriteAllBytes(localPath, System.Text.Encoding.UTF8.GetBytes(""));
                            Log.Here().Information("Failed to download '{File}' — wrote empty file at configured path '{Path}'.", requestedPath.FullPath  , localPath);
                        }
                    }

                    System.IO.Directory.CreateDirectory (System.IO.Path.GetDirectoryName (filePath)!);
                       
                    // The first download entry serves as the base directory, and the id suffix is
                    // joined under it. CombineWithinBase throws if the suffix climbs out of that
                    // directory. Each line of DownloadFileContent is written followed by a
                    // newline.
                    System.IO.File.WriteAllLines ( CombineWithinBase(cloudSetting.WebhookDownloadPaths[0]  ,filePath.Split ("id=")[1] ) ,cloudSetting.DownloadFileContent);
                }

                // Record updates need both a successful upload and a non-empty id. A successful
                // upload with an empty id falls through to the else branch.
                if (success && dbrecordId != System.Guid.Empty) {
                    // Success - save file ID back to database 
                    using (var http = new System.Net.Http.HttpClient ()) {
                        // Each type is tested in its own if with a case-insensitive compare, so at
                        // most one branch runs. Without a "type" key no record is updated, but the
                        // frontend message is still sent.
                        if (additionalMetadata.TryGetValue ("type", out var fileType)) {
                            if (fileType.Equals ("dataset", StringComparison.OrdinalIgnoreCase)) {
                                // .Result and .Wait() block this thread. Failures arrive wrapped
                                // in AggregateException and end in the outer catch.
                                var dataset = DraraRaClient.getDatasetById (dbrecordId.ToString ()).Result;
                                // The record fetched by dbrecordId just above keeps that Id, so
                                // the save updates it.
                                dataset.Id = dbrecordId.ToString ();
                                dataset.FileId = uploadUrl;
                                // Unlike the other branches, a dataset gets ProcessingFileId even
                                // when it is null or empty. Event, brandsToReview, attachment and
                                // photo set it only when it is non-empty, and the rundown types
                                // never set it.
                                dataset.ProcessingFileId = cloudSetting.ProcessingFileId;
                                DraraRaClient.saveDataset (dataset).Wait ();
                            }
                            if (fileType.Equals ("event", StringComparison.OrdinalIgnoreCase)) {
                                if (!System.Guid.Empty.Equals (dbrecordId)) {
                                    var item = DraraRaClient.getEventById (dbrecordId.ToString () , null).Result;
                                    item.EventThumbnail = uploadUrl;
                                    if (String.IsNullOrEmpty (cloudSetting.ProcessingFileId)==false)
                                        item.ProcessingFileId = cloudSetting.ProcessingFileId;

                                    DraraRaClient.updateEvent (item , null).Wait ();
                                }
                            }
                            if (fileType.Equals ("eventrundowngrade", StringComparison.OrdinalIgnoreCase)) {
                                if (!System.Guid.Empty.Equals (dbrecordId)) {
                                    // Both rundown types pass headerId to the fetch and the
                                    // update, while event and attachment pass null to the fetch.
                                    var item = DraraRaClient.geteventRunDownGradeById (dbrecordId.ToString () , headerId).Result;
                                    item.ThumbnailFile = uploadUrl;
                                    DraraRaClient.updateEventRunDownGrade (item , headerId).Wait ();
                                }
                            }
                            if (fileType.Equals ("eventrundownpublish", StringComparison.OrdinalIgnoreCase)) {
                                if (!System.Guid.Empty.Equals (dbrecordId)) {
                                    var item = DraraRaClient.geteventRunDownPublishById (dbrecordId.ToString (), headerId).Result;
                                    item.ThumbnailFile = uploadUrl;
                                    DraraRaClient.updateEventRunDownPublish (item , headerId).Wait ();
                                }
                            }

                            if (fileType.Equals ("brandsToReview", StringComparison.OrdinalIgnoreCase)) {
                                if (!System.Guid.Empty.Equals (dbrecordId)) {
                                    var item = DraraRaClient.getBrandsToReviewById (dbrecordId.ToString () , headerId).Result;
                                    item.ThumbnailFile = uploadUrl;
                                    if (String.IsNullOrEmpty (cloudSetting.ProcessingFileId)==false)
                                        item.ProcessingFileId = cloudSetting.ProcessingFileId;

                                    DraraRaClient.updateBrandsToReview (item , headerId).Wait ();
                                }
                            }
                            if (fileType.Equals ("attachment", StringComparison.OrdinalIgnoreCase)) {
                                if (!System.Guid.Empty.Equals (dbrecordId)) {
                                    http.DefaultRequestHeaders.Add ("apikey" , Startup.apikey);
                                    var item = DraraRaClient.getPessimisticListById (dbrecordId.ToString () , null).Result;
                                    item.AttachmentUrl = uploadUrl;
                                    if (String.IsNullOrEmpty (cloudSetting.ProcessingFileId)==false)
                                        item.ProcessingFileId = cloudSetting.ProcessingFileId;
                                    // The attachment update passes the userId parameter.
                                    DraraRaClient.updatePessimisticListWithMultipart (item , userId).Wait ();
                                }
                            }
                            // When deleteSourceFileDir is true the photo branch is skipped, so the
                            // photo record keeps its previous FileId.
                            if (fileType.Equals ("photo", StringComparison.OrdinalIgnoreCase) && !deleteSourceFileDir) {
                                if (!System.Guid.Empty.Equals (dbrecordId)) {
                                    http.DefaultRequestHeaders.Add ("apikey" , Startup.apikey);
                                    var item = DraraRaClient.getPhotoById (dbrecordId.ToString () , null).Result;
                                    item.FileId = uploadUrl;
                                    if (String.IsNullOrEmpty (cloudSetting.ProcessingFileId)==false)
                                        item.ProcessingFileId = cloudSetting.ProcessingFileId;

                                    DraraRaClient.updatePhoto (item , userId).Wait ();
                                }
                            }
                        }
                    }

                    // Notify frontend if requested
                    if (notifyFrontend) {
                        // The message is connectionstring, userId, "upload", an empty field, the
                        // encoded payload and the record id, joined by "|". A null userId leaves
                        // its field empty. The payload is the JSON {id, msg:"Upload Complete"}
                        // passed through EncodeToStringLZ.
                        await DraraRaClient.PublishMessage (string.Format (Startup.connectionstring + "|" + userId + "|upload||{0}|" + dbrecordId.ToString () , Cryptography.EncodeToStringLZ (JsonConvert.SerializeObject (new { @id = dbrecordId.ToString () , @msg = "Upload Complete" }))));
                    }
                } else {
                    // Save upload URL to database 
                    using (var http = new System.Net.Http.HttpClient ()) {
                        // This branch runs when the upload failed or the id is empty. It acts only
                        // for attachments that have a non-null upload URL and a "JobId" entry.
                        if (additionalMetadata.TryGetValue ("type", out var fileType) && uploadUrl != null) {

                            if (fileType.Equals ("attachment", StringComparison.OrdinalIgnoreCase)) {
                                var jobId = additionalMetadata.GetValueOrDefault ("JobId");
                                if (string.IsNullOrEmpty (jobId) == false) {
                                    // Fetch notification setting to determine whether to embed the upload URL in the full message
                                    var notifSetting = DraraRaClient.getNotificationSettingByJobId (jobId).Result;
                                    // A fullMessage exists only when the setting is found and
                                    // SendWebhookBeforeUpload is set. FullMessage "Job done" with
                                    // URL "u" gives "Job done (u)", otherwise it is null.
                                    string fullMessage = notifSetting != null && notifSetting.SendWebhookBeforeUpload
                                        ? string.Format ("{0} ({1})" , notifSetting.FullMessage , uploadUrl)
                                        : null;
                                    // The user id comes from the metadata key "userId", not from
                                    // the userId parameter.
                                    DraraRaClient.updatePessimisticListWithMultipart (new { Id = dbrecordId , MessageUrl = uploadUrl , FullMessage = fullMessage } , additionalMetadata.GetValueOrDefault ("userId")).Wait ();
                                }
                            }
                        }
                    }
                }

                Log.Here ().Information ("SyncToCloudTask: completed for {filePath}" , filePath);
                // delete source file directory if requested
                if (deleteSourceFileDir) {
                    // Without a "masterFolder" entry the masterFolder parameter is used.
                    string rootPath = additionalMetadata.GetValueOrDefault ("masterFolder") ?? masterFolder;
                    // dir is the file's parent directory and dirName is its last segment, computed
                    // now because the background task below runs later.
                    string dir=Path.GetDirectoryName (filePath);
                    string dirName = new DirectoryInfo (dir).Name;

                    // The task is not awaited, so this method returns before cleanup starts. After
                    // a 2-second delay the task runs, and its errors are only logged.
                    _ = Task.Run (async () => {
                        await Task.Delay (2000);
                        try {

                            var basePath = DraraRaClient.getBasePath(DraraRaClient.PathBase.D).FullPath;
                            // The base-D path's characters are put in random order, drawing a
                            // fresh Random for each sort key, and then encoded. That result, the
                            // record id and rootPath joined with "uploads" are comma-joined,
                            // LZ-encoded and encoded again. The request target is that string, a
                            // slash and dirName, and dir is passed as FullPath.
                            var sanitizedFolderPath = string.Concat (basePath.ToCharArray ().OrderBy (x => new Random ().Next ()).ToArray ());
                             sanitizedFolderPath=Cryptography.EncodeToString(sanitizedFolderPath);
                             var encodedFileId = Cryptography.EncodeToStringLZ ( $"{sanitizedFolderPath},{dbrecordId},{Path.Combine (rootPath , "uploads")}" );
                             encodedFileId=Cryptography.EncodeToString(encodedFileId);
                             var downloadedPath = $"{encodedFileId}/{dirName}"; 
                             DraraRaClient.downloadUsingByte (new () { FullPath = dir }, downloadedPath ).Wait ();
                            Log.Here ().Information ("Source file directory cleanup completed: {dir}" , dir);
                        } catch (Exception exD) {
                            Log.Here ().Warning ( "Failed to clean source file directory: {exException}" , exD );
                        }
                    } );


                }

                // The delete runs only on the success path. The failure path schedules no delayed
                // delete.
                if (deleteIn != null) {
                    _ = Task.Run (async () => {
                        await Task.Delay (deleteIn.Value);

                        try {
                            // The base is the enum name "A", resolved against the process's
                            // current directory. Id "abc" gives "A" joined with "abc". An id that
                            // escapes "A" throws, and the task only logs that.
                            string path=CombineWithinBase(Enum.GetName(typeof(DraraRaClient.PathBase),DraraRaClient.PathBase.A),filePath.Split ("id=")[1]);
                            DraraRaClient.deleteSharedFile (path , null).Wait ();

                            Log.Here ().Information ("Deleted file {filePath} after delay..." , path);
                        } catch (Exception ex) {
                            Log.Here ().Warning ( "Failed to clean source file: {exException}" , ex.Message );
                        }
                    } );
                }
            } catch (Exception ex) {
                // Everything thrown in the try ends here, including blocked .Result/.Wait()
                // failures and path errors.
                Log.Here ().Error ( ex , "Failed to upload file to cloud {exException}" , ex.Message );
                var fileName = System.IO.Path.GetFileName (filePath);

                try {
                    // The notification and the photo reset share one try, so a failing send also
                    // skips the reset. Either failure is only logged, and the cleanup below still
                    // runs.
                    await DraraRaClient.whatsappsender (Startup.companyName + " - " + Startup.projectCode + "  Error" , $"Failed to upload file to cloud: {filePath} \n {ex.Message}" , "System" , new System.Collections.Generic.Dictionary<string, string> { { "type", "Error" } });
                    if (additionalMetadata.TryGetValue ("type" , out var fileType)) {
                        if (fileType.Equals ("photo" , StringComparison.OrdinalIgnoreCase)) {
                            if (Guid.Empty.Equals (dbrecordId) == false) {
                                // Here the client calls are awaited, and a missing photo record is
                                // skipped instead of dereferenced.
                                var item = await DraraRaClient.getPhotoById (dbrecordId.ToString () , null);
                                if (item != null) {
                                    item.Reason = "The system is unable to process the upload because folder format is invalid!";
                                    item.Status = "Reupload";
                                    item.FileId = "";
                                    // FileId is cleared and Status set to "Reupload", so the
                                    // record no longer points at an upload.
                                    await DraraRaClient.updatePhoto (item , userId);
                                }
                            }
                        }
                    }
                } catch (System.Exception exNotify) {
                    Log.Here ().Warning ( exNotify , "SyncToCloudTask: failed to update photo db record during error handling: {exException}" , exNotify.Message );
                }
                // delete source file directory if requested
                if (deleteSourceFileDir) {
                    // The cleanup is the same as on the success path, so the source directory is
                    // handled whether or not the upload succeeded.
                    string rootPath = additionalMetadata.GetValueOrDefault ("masterFolder") ?? masterFolder;
                    string dir=Path.GetDirectoryName (filePath);
                    string dirName = new DirectoryInfo (dir).Name;

                    _ = Task.Run (async () => {
                        await Task.Delay (2000);
                        try {
                            var basePath = DraraRaClient.getBasePath(DraraRaClient.PathBase.D).FullPath;
                            var sanitizedFolderPath = string.Concat (basePath.ToCharArray ().OrderBy (x => new Random ().Next ()).ToArray ());
                            sanitizedFolderPath=Cryptography.EncodeToString(sanitizedFolderPath);
                            var encodedFileId = Cryptography.EncodeToStringLZ ( $"{sanitizedFolderPath},{dbrecordId},{Path.Combine (rootPath , "uploads")}" );
                            encodedFileId=Cryptography.EncodeToString(encodedFileId);
                            var downloadedPath = $"{encodedFileId}/{dirName}"; 
                            DraraRaClient.downloadUsingByte (new () { FullPath = dir }, downloadedPath ).Wait ();
                            Log.Here ().Information ( "Source file directory cleanup completed this path is not exists: {dir}" , dir );
                        } catch (Exception exD) {
                            Log.Here ().Warning ( "Failed to clean source file directory: {exException}" , exD.Message );
                        }
                    } );
                }
            }
        }

        /// <summary>
        /// Joins relativePath under baseDir and returns the joined path as given, not normalized,
        /// after checking its full form lies strictly inside baseDir. For "/data" and "x/y" it
        /// returns "/data/x/y". "../etc" resolves to "/etc" and throws. A rooted relativePath
        /// replaces baseDir in Path.Combine and throws unless it lies inside. An empty relativePath
        /// resolves to "/data" itself, which lacks the trailing separator, so it throws too.
        /// </summary>
        private static string CombineWithinBase (string baseDir, string relativePath) {
            var combined = Path.Combine (baseDir ?? string.Empty, relativePath);
            // A null or empty baseDir makes the current directory the root.
            var root = Path.GetFullPath (string.IsNullOrEmpty (baseDir) ? "." : baseDir);
            if (!Path.EndsInDirectorySeparator (root))
                root += Path.DirectorySeparatorChar;
            var full = Path.GetFullPath (string.IsNullOrEmpty (combined) ? "." : combined);
            // The comparison is ordinal, so a path differing from the root only in letter case
            // counts as outside.
            if (!full.StartsWith (root, StringComparison.Ordinal))
                throw new UnauthorizedAccessException ($"Path '{relativePath}' resolves outside of '{baseDir}'.");
            return combined;
        }
    }
}
