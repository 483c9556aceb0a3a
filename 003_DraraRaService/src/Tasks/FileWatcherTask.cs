using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using DraraRa.Service.Model;
using DraraRa.Service.Services;
using Hangfire;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace DraraRa.Service.Tasks
{
    /// <summary>
    /// Watches {WorkDir}/Upload for the current user. A CSV file in a subfolder is imported into the
    /// master folder the subfolder names (e.g. Upload/Style/headers.csv, its colorway images in
    /// Upload/Style/Images); a file directly in Upload goes up through SyncToCloudTask.Queue and is
    /// deleted afterwards.
    /// </summary>
    public class FileWatcherTask
    {
        // Files already handed on, with the write time they had then; a file changed afterwards is
        // picked up again.
        private static readonly ConcurrentDictionary<string, DateTime> HandedOn = new ConcurrentDictionary<string, DateTime>();

        private readonly IConfiguration configuration;
        private readonly UploadDbService uploadDbService;
        private readonly ILogger<Program> logger;

        public FileWatcherTask(IConfiguration configuration, UploadDbService uploadDbService, ILogger<Program> logger)
        {
            this.configuration = configuration;
            this.uploadDbService = uploadDbService;
            this.logger = logger;
        }

        [DisableConcurrentExecution(5)]
        [AutomaticRetry(Attempts = 0)]
        public void Watch(string path)
        {
            Directory.CreateDirectory(path);

            foreach (var gone in HandedOn.Keys.Where(f => !File.Exists(f)).ToList())
            {
                HandedOn.TryRemove(gone, out _);
            }

            var userId = new Settings(configuration) { user = new User { Id = Guid.Empty.ToString() } }.Get("currentUserId");
            if (string.IsNullOrEmpty(userId) || userId == Guid.Empty.ToString())
            {
                return;
            }

            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                var name = Path.GetFileName(file);
                if (name.StartsWith(".") || name.EndsWith(".failed.csv", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var writeTime = File.GetLastWriteTimeUtc(file);
                if (HandedOn.TryGetValue(file, out var handedTime) && handedTime == writeTime)
                {
                    continue;
                }

                if (!IsComplete(file))
                {
                    continue;
                }

                var folder = Path.GetDirectoryName(Path.GetRelativePath(path, file));
                var isCsv = string.Equals(Path.GetExtension(file), ".csv", StringComparison.OrdinalIgnoreCase);
                // Other files below a master folder (its Images folder) are read by the CSV import.
                if (!string.IsNullOrEmpty(folder) && !isCsv)
                {
                    continue;
                }

                var dbrecordId = Guid.NewGuid();
                uploadDbService.AddRecord(userId, new Model.FileUpload.FileUpload
                {
                    Id = dbrecordId,
                    StartedOn = DateTime.UtcNow,
                    CompletedOn = DateTime.UtcNow,
                    FileName = name,
                    Status = "UPLOADING",
                    PercentDone = 1,
                    FileSize = new FileInfo(file).Length,
                });

                if (!string.IsNullOrEmpty(folder))
                {
                    var masterFolder = folder.Split(Path.DirectorySeparatorChar)[0];
                    logger.LogInformation("Upload folder: importing {file} into {masterFolder}", file, masterFolder);
                    BackgroundJob.Enqueue<ProcessCsv>(x => x.Import(dbrecordId, file, userId, masterFolder));
                }
                else
                {
                    logger.LogInformation("Upload folder: uploading {file}", file);
                    BackgroundJob.Enqueue<SyncToCloudTask>(x => x.Queue(dbrecordId, file, userId, true));
                }
                HandedOn[file] = writeTime;
            }
        }

        /// <summary>A file another program still writes cannot be opened exclusively.</summary>
        private static bool IsComplete(string file)
        {
            try
            {
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
