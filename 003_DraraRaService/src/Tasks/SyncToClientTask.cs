/*
 * Builds a per-sync working folder on the client machine and queues Hangfire background jobs that
 * fill it and usually open it. The three header-based syncs fetch a header through the API
 * service, create a folder under the work directory stamped with the current Unix seconds, write
 * JSON metadata into a hidden .config subfolder and, when an origin exists, download it inline.
 * CustomSync instead takes its folder layout and file list from the sync message. Each sync then
 * queues OpenFolder and chains further DownloadFile jobs as continuations, so files arrive one
 * after another even if an earlier step fails. Progress and errors go out as NamedPipes messages,
 * and CombineWithin keeps every target path inside the sync folder.
 */
using DraraRa.Service.Helpers.Extensions;
using DraraRa.Service.Helpers;
using DraraRa.Service.Model;
using DraraRa.Service.Model.DraraRa;
using DraraRa.Service.Services;
using DraraRa.Service.Services.Communication;
using Hangfire;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System.Linq;

namespace DraraRa.Service.Tasks
{
    /// <summary>
    /// Hangfire builds its own instance of this class to run a queued OpenFolder call, so the
    /// constructor's dependencies must be resolvable by the job activator.
    /// </summary>
    public class SyncToClientTask
    {
        private readonly DraraRaApiService _service;
        private readonly SignalRClient _signalRClient;
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
        private Microsoft.Extensions.Logging.ILogger<Program> _logger;
        private readonly DownloadFile _download;

        public SyncToClientTask(Microsoft.Extensions.Configuration.IConfiguration configuration, SignalRClient signalRClient, Microsoft.Extensions.Logging.ILogger<Program> logger, DownloadFile download)
        {
            // The API service is created here from configuration and logger rather than injected,
            // so each task instance gets its own.
            _service = new DraraRaApiService(configuration, logger);
            _configuration = configuration;
            _signalRClient = signalRClient;
            _logger = logger;
            _download = download;
        }

        /// <summary>
        /// One automatic retry is allowed; after that Hangfire deletes the job instead of leaving
        /// it in the failed state.
        /// </summary>
        [AutomaticRetry(Attempts = 1, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
        public async System.Threading.Tasks.Task SyncAttributes(string userId, string headerId, string masterFolder, string downloadId, string useDifferentOrigin = null, IEnumerable<FileToDownload> additionalFiles = null)
        {
            // Settings is built per call with the user id set before WorkDir is read for the
            // folder path.
            var settings = new Settings(_configuration)
            {
                user = new Model.User
                {
                    Id = userId
                }
            };

            // GetHeader reports success as a flag; on failure a pipe message is sent and nothing
            // is created on disk.
            var (ok, header) = _service.GetHeader(headerId, masterFolder, userId);

            if (!ok)
            {
                NamedPipes.SendMessage($"ERROR! Error while requesting {masterFolder} info!");
                return;
            }

            NamedPipes.SendMessage($"{header.HeaderNumber} {header.HeaderName} - Starting attributes file sync.");

            // The folder is WorkDir/Edit/<header name with non-ASCII path characters
            // replaced>/Attributes/<headerId>_<Unix seconds>, so header 42 gives 42_<seconds>; the
            // same array is handed to OpenFolder so the job rebuilds the identical path.
            var pathComponents = new string[]
                {
                    settings.WorkDir,
                    "Edit",
                    $"{header.HeaderName.ReplaceNonAsciiPathCharacters()}",
                    "Attributes",
                    $"{headerId}_{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}"
                };
            var path = System.IO.Path.Combine(pathComponents);

            // Because the last segment carries the current second, an existing folder is only hit
            // when the same header syncs twice within one second; it is then removed recursively.
            try
            {
                //delete folder if it exists
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch
            {
                // If the recursive delete throws, only subdirectories are removed as a fallback;
                // files directly in the folder stay, and any further error is ignored.
                try
                {
                    var directory = new DirectoryInfo(path);
                    foreach (var dir in directory.GetDirectories()) dir.Delete(true);
                }
                catch
                {
                    //As of now we only care about deleting files with no access
                }
            }

            // CreateDirectory also creates every missing parent and does nothing if the folder
            // survived the delete.
            Directory.CreateDirectory(path);

            var configDir = Path.Combine(path, ".config");

            if (!Directory.Exists(configDir))
            {
                // OR-ing in Hidden keeps the attributes the new folder already has.
                DirectoryInfo di = Directory.CreateDirectory(configDir);
                di.Attributes |= FileAttributes.Hidden;
            }

            // MasterFolder is set before serializing so the header file records which folder type
            // was requested.
            header.MasterFolder = masterFolder;
            File.WriteAllText(Path.Combine(configDir, $"{header.HeaderId}.header"), JsonConvert.SerializeObject(header));

            // The origin is downloaded inline, tagged with downloadId, when the caller or the
            // header supplies one; the caller's value wins and the saved file keeps the origin's
            // file name.
            if (!System.String.IsNullOrEmpty(header.Origin) || !System.String.IsNullOrEmpty(useDifferentOrigin))
                await _download.Download(!String.IsNullOrEmpty(useDifferentOrigin) ? useDifferentOrigin : header.Origin, Path.Combine(path, Path.GetFileName(useDifferentOrigin ?? header.Origin)), downloadId);

            // OpenFolder runs later as a background job; its id becomes the head of the download
            // chain below.
            var jobId = Hangfire.BackgroundJob.Enqueue<SyncToClientTask>(
                _ => _.OpenFolder(pathComponents));
            RemoveDownloadFromCache(jobId, downloadId);

            if (additionalFiles != null)
            {
                foreach (var file in additionalFiles)
                {
                    // CombineWithin throws IOException for a FileName resolving outside the
                    // folder, which ends the method before later files are queued.
                    var target = CombineWithin(path, file.FileName);
                    // Each extra file continues from the previous job, so downloads run one at a
                    // time after OpenFolder, and OnAnyFinishedState lets the chain go on after a
                    // failed step.
                    jobId = Hangfire.BackgroundJob.ContinueJobWith<DownloadFile>(
                            jobId,
                            _ => _.Download(file.Url, target),
                            JobContinuationOptions.OnAnyFinishedState
                        );
                }
            }
        }

        [AutomaticRetry(Attempts = 1, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
        public async System.Threading.Tasks.Task Sync3DDevelopment(string userId, string headerId, string downloadId, string versionId = null, string useDifferentOrigin = null, bool updateHeader = true, IDictionary<string, string> additionalParams = null, IEnumerable<FileToDownload> additionalFiles = null, IDictionary<string, string> allParams = null)
        {
            var settings = new Settings(_configuration)
            {
                user = new Model.User
                {
                    Id = userId
                }
            };


            // The header type is fixed to Style here, where SyncAttributes passes the caller's
            // masterFolder.
            var (ok, header) = _service.GetHeader(headerId, "Style", userId);
            if (!ok)
            {
                NamedPipes.SendMessage("ERROR! Couldn't retrieve requested header info!");
                return;
            }


            NamedPipes.SendMessage($"{header.HeaderNumber} {header.HeaderName} - Starting 3D Development sync.");

            var pathComponents = new string[]
            {
                    settings.WorkDir,
                    "Edit",
                    $"{header.HeaderName.ReplaceNonAsciiPathCharacters()}",
                    "3D",
                    $"{headerId}_{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}"
            };
            var path = System.IO.Path.Combine(pathComponents);

            try
            {
                //delete folder if it exists
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch
            {
                try
                {
                    var directory = new DirectoryInfo(path);
                    foreach (var dir in directory.GetDirectories()) dir.Delete(true);
                }
                catch
                {
                    //As of now we only care about deleting files with no access
                }
            }


            Directory.CreateDirectory(path);
            // Techpack and Turntable start empty and exist before the origin download.
            Directory.CreateDirectory(Path.Combine(path, "Techpack"));
            Directory.CreateDirectory(Path.Combine(path, "Turntable"));

            if (!System.String.IsNullOrEmpty(header.Origin) || !System.String.IsNullOrEmpty(useDifferentOrigin))
            {
                await _download.Download(useDifferentOrigin ?? header.Origin, Path.Combine(path, Path.GetFileName(useDifferentOrigin ?? header.Origin)), downloadId);
            }

            var configDir = Path.Combine(path, ".config");

            if (!Directory.Exists(configDir))
            {
                DirectoryInfo di = Directory.CreateDirectory(configDir);
                di.Attributes |= FileAttributes.Hidden;
            }

            if (!updateHeader)
            {
                // An empty marker file whose presence alone carries the flag; Dispose closes the
                // handle File.Create returns so the file is not left open.
                File.Create(Path.Combine(configDir, ".dontupdatehdr")).Dispose();
            }

            if (!System.String.IsNullOrEmpty(versionId))
            {
                // The version id travels only in the name of an empty file, <versionId>.version.
                File.Create(Path.Combine(configDir, $"{versionId}.version")).Dispose();
            }

            if (additionalParams != null)
            {
                File.WriteAllText(Path.Combine(configDir, "additional.meta"), JsonConvert.SerializeObject(additionalParams));
            }

            if (allParams != null)
            {
                // The full parameter set is kept as input.json beside the narrower
                // additional.meta.
                File.WriteAllText(Path.Combine(configDir, "input.json"), JsonConvert.SerializeObject(allParams));
            }

            File.WriteAllText(Path.Combine(configDir, $"{header.HeaderId}.header"), JsonConvert.SerializeObject(header));

            string jobId = null;

            var shouldOpen = false;
            // The folder opens unless openFolder is present and parses as false: with
            // {"openFolder":"false"} TryParse succeeds and shouldOpen is false, so no job is
            // queued, while a missing key or "maybe" still opens it.
            if (allParams == null || !allParams.TryGetValue("openFolder", out var open) || !bool.TryParse(open, out shouldOpen) || shouldOpen)
            {
                jobId = Hangfire.BackgroundJob.Enqueue<SyncToClientTask>(
                    _ => _.OpenFolder(pathComponents));
            }
            // jobId is still null here when opening was skipped.
            RemoveDownloadFromCache(jobId, downloadId);

            if (additionalFiles != null)
            {
                foreach (var file in additionalFiles)
                {
                    var target = CombineWithin(path, file.FileName);
                    // Without an OpenFolder job the first file starts a new chain with Enqueue;
                    // later files continue from it.
                    if (jobId == null)
                    {
                        jobId = Hangfire.BackgroundJob.Enqueue<DownloadFile>(
                            _ => _.Download(file.Url, target));
                    }
                    else
                    {
                        jobId = Hangfire.BackgroundJob.ContinueJobWith<DownloadFile>(
                            jobId,
                            _ => _.Download(file.Url, target),
                            JobContinuationOptions.OnAnyFinishedState
                            );
                    }
                }
            }
        }

        [AutomaticRetry(Attempts = 1, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
        public async System.Threading.Tasks.Task SyncBlock3d(string userId, string blockId, string downloadId, string useDifferentOrigin = null, IDictionary<string, string> additionalParams = null, IEnumerable<FileToDownload> filesToDownload = null)
        {
            var settings = new Settings(_configuration)
            {
                user = new Model.User
                {
                    Id = userId
                }
            };

            // The header type is fixed to Block, with blockId as the header id.
            var (ok, header) = _service.GetHeader(blockId, "Block", userId);
            if (!ok)
            {
                NamedPipes.SendMessage("ERROR! Couldn't retrieve requested header info!");
                return;
            }

            NamedPipes.SendMessage($"{header.HeaderNumber} {header.HeaderName} - Starting Block 3D sync.");

            var pathComponents = new string[]
            {
                settings.WorkDir,
                "Edit",
                $"{header.HeaderName.ReplaceNonAsciiPathCharacters()}",
                "Block3D",
                $"{blockId}_{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}"
            };
            var path = System.IO.Path.Combine(pathComponents);

            try
            {
                //delete folder if it exists
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch
            {
                try
                {
                    var directory = new DirectoryInfo(path);
                    foreach (var dir in directory.GetDirectories()) dir.Delete(true);
                }
                catch
                {
                    //As of now we only care about deleting files with no access
                }
            }


            Directory.CreateDirectory(path);
            // Previews starts empty and exists before the origin download.
            Directory.CreateDirectory(Path.Combine(path, "Previews"));

            if (!System.String.IsNullOrEmpty(header.Origin) || !System.String.IsNullOrEmpty(useDifferentOrigin))
            {
                await _download.Download(useDifferentOrigin ?? header.Origin, Path.Combine(path, Path.GetFileName(useDifferentOrigin ?? header.Origin)), downloadId);
            }


            var configDir = Path.Combine(path, ".config");

            if (!Directory.Exists(configDir))
            {
                DirectoryInfo di = Directory.CreateDirectory(configDir);
                di.Attributes |= FileAttributes.Hidden;
            }

            if (additionalParams != null)
            {
                File.WriteAllText(Path.Combine(configDir, "additional.meta"), JsonConvert.SerializeObject(additionalParams));
            }

            File.WriteAllText(Path.Combine(configDir, $"{header.HeaderId}.header"), JsonConvert.SerializeObject(header));

            // Unlike Sync3DDevelopment, this method always queues OpenFolder, so the file chain
            // below always has a job to continue from.
            var jobId = Hangfire.BackgroundJob.Enqueue<SyncToClientTask>(
                _ => _.OpenFolder(pathComponents));
            RemoveDownloadFromCache(jobId, downloadId);

            if (filesToDownload != null)
            {
                foreach (var file in filesToDownload)
                {
                    var target = CombineWithin(path, file.FileName);
                    jobId = Hangfire.BackgroundJob.ContinueJobWith<DownloadFile>(
                            jobId,
                            _ => _.Download(file.Url, target),
                            JobContinuationOptions.OnAnyFinishedState
                        );
                }
            }
        }

        [AutomaticRetry(Attempts = 1, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
        public async System.Threading.Tasks.Task CustomSync(string userId, string downloadId, Model.Communication.Sync.StartSyncMessage syncOptions)
        {
            var settings = new Settings(_configuration)
            {
                user = new Model.User
                {
                    Id = userId
                }
            };

            NamedPipes.SendMessage($"Starting {syncOptions.Name} sync.");

            // The whole options object is logged as JSON so a failed sync can be matched to its
            // input.
            _logger.LogInformation("Starting sync to client {opt} ", JsonConvert.SerializeObject(syncOptions));

            // An exception inside this try is logged and reported over the pipe but not rethrown,
            // so Hangfire sees the job as finished and AutomaticRetry does not run; jobs already
            // queued stay queued.
            try
            {
                // The folder is WorkDir/Syncs/<cleaned BasePath>_<Unix seconds>, with no header
                // lookup.
                var pathComponents = new string[]
                    {
                    settings.WorkDir,
                    "Syncs",
                    $"{syncOptions.BasePath.ReplaceNonAsciiPathCharacters()}_{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}"
                    };

                var path = System.IO.Path.Combine(pathComponents);

                try
                {
                    //delete folder if it exists
                    if (Directory.Exists(path))
                    {
                        Directory.Delete(path, true);
                    }
                }
                catch
                {
                    try
                    {
                        var directory = new DirectoryInfo(path);
                        foreach (var dir in directory.GetDirectories()) dir.Delete(true);
                    }
                    catch
                    {
                        //As of now we only care about deleting files with no access
                    }
                }


                Directory.CreateDirectory(path);

                var configDir = Path.Combine(path, ".config");

                if (!Directory.Exists(configDir))
                {
                    DirectoryInfo di = Directory.CreateDirectory(configDir);
                    di.Attributes |= FileAttributes.Hidden;
                }

                // options.json keeps the full sync message for whatever reads the folder later.
                File.WriteAllText(Path.Combine(configDir, "options.json"), JsonConvert.SerializeObject(syncOptions));

                // Leading slashes are trimmed so each RelativePath combines as relative; "/a"
                // would otherwise be rooted, making Path.Combine drop the base and CombineWithin
                // throw.
                syncOptions.Directories.ForEach(d =>
                {
                    Directory.CreateDirectory(CombineWithin(path, d.RelativePath.TrimStart('/')));
                });

                // Only files marked DownloadBeforeSync in Files-type directories go to DownloadAll
                // with their resolved targets; the job id it returns heads the chain.
                string jobId = await _download.DownloadAll(syncOptions?.Directories?
                    .Where(d => d.DirectoryType == Model.Communication.Sync.DirectoryType.Files)
                    .SelectMany(d => d.FilesOptions.Files.Where(f => f.DownloadBeforeSync).Select(f => (f.Origin, CombineWithin(path, d.RelativePath.TrimStart('/'), f.Filename)))), downloadId);

                // If DownloadAll returned null or empty, OpenFolder is enqueued fresh; otherwise
                // it waits for that job.
                jobId = StartJobOrContinue<SyncToClientTask>(jobId, _ => _.OpenFolder(pathComponents));
                RemoveDownloadFromCache(jobId, downloadId);

                //Enqueue all directories with files
                syncOptions?.Directories?.Where(d => d.DirectoryType == Model.Communication.Sync.DirectoryType.Files)?.ToList()?.ForEach(d =>
                {
                    d.FilesOptions.Files.ForEach(file =>
                    {
                        if (!file.DownloadBeforeSync)
                        {
                            var target = CombineWithin(path, d.RelativePath.TrimStart('/'), file.Filename);
                            jobId = StartJobOrContinue<DownloadFile>(
                            jobId,
                            _ => _.Download(file.Origin, target));
                        }
                    });
                });

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed sync to client {opt} ", JsonConvert.SerializeObject(syncOptions));
                NamedPipes.SendMessage($"Failed to sync {syncOptions.Name}. Collect your logs and contact support.");
            }
        }

        /// <summary>
        /// Enqueues a new job when there is no predecessor, otherwise continues from jobId with
        /// OnAnyFinishedState, so callers can build a sequential chain from an empty start.
        /// </summary>
        private string StartJobOrContinue<T>(string? jobId, System.Linq.Expressions.Expression<Func<T, System.Threading.Tasks.Task>> t)
        {
            if (string.IsNullOrEmpty(jobId))
            {
                return Hangfire.BackgroundJob.Enqueue<T>(t);
            }

            return Hangfire.BackgroundJob.ContinueJobWith<T>(
                        jobId,
                        t,
                        JobContinuationOptions.OnAnyFinishedState
                    );
        }
        /// <summary>
        /// Joins parts onto basePath and returns the joined relative form, but throws IOException
        /// when the full result lies outside basePath. With base C:\s\x_17, "..\y" resolves to
        /// C:\s\y and throws, and a rooted part such as C:\t throws because Path.Combine discards
        /// the base.
        /// </summary>
        private static string CombineWithin(string basePath, params string[] parts)
        {
            var combined = Path.Combine(parts.Prepend(basePath).ToArray());
            // An empty base or result is resolved as "." so GetFullPath gets a valid argument.
            var fullBase = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            var fullCombined = Path.GetFullPath(string.IsNullOrEmpty(combined) ? "." : combined);
            // Appending a separator stops a sibling such as x_170 from passing as inside x_17.
            var prefix = Path.EndsInDirectorySeparator(fullBase) ? fullBase : fullBase + Path.DirectorySeparatorChar;
            // Ordinal comparison is case-sensitive, so the base itself or anything under the
            // prefix passes only when the casing matches exactly.
            if (!string.Equals(fullCombined, fullBase, StringComparison.Ordinal) && !fullCombined.StartsWith(prefix, StringComparison.Ordinal))
            {
                throw new IOException($"Path '{combined}' is outside of the sync folder '{basePath}'.");
            }
            return combined;
        }

        /// <summary>
        /// Returns the job id it was given unchanged; every caller ignores the return value.
        /// </summary>
        private string RemoveDownloadFromCache(string jobId, string downloadId)
        {
            return jobId;
        }

        [AutomaticRetry(Attempts = 1, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
        public async System.Threading.Tasks.Task OpenFolder(params string[] folders)
        {
            var folder = Path.Combine(folders);
            _logger.LogInformation("Trying to open directory {path} in OS file explorer.", folder);

            OSHelper.OpenPathInFileManager(folder);
        }

        /// <summary>
        /// An extra file to fetch after the main sync: Url is the source, and FileName is resolved
        /// inside the sync folder through CombineWithin.
        /// </summary>
        public class FileToDownload
        {
            public string Url { get; set; }
            public string FileName { get; set; }
        }

    }
}
