using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DraraRa.Service.Services.Download;
using Hangfire;
using Microsoft.Extensions.Logging;

namespace DraraRa.Service.Tasks
{
    /// <summary>
    /// Fetches files into the local folders (typed HttpClient, see Startup). Downloads with a
    /// download id record their progress for GET api/sync/download/{id}/progress.
    /// </summary>
    public class DownloadFile
    {
        /// <summary>
        /// Used both for the file stream and for the copy buffer.
        /// </summary>
        private const int BufferSize = 81920;

        private readonly HttpClient httpClient;
        private readonly DownloadProgressStorage progressStorage;
        private readonly ILogger<Program> logger;

        public DownloadFile(HttpClient httpClient, DownloadProgressStorage progressStorage, ILogger<Program> logger)
        {
            this.httpClient = httpClient;
            this.progressStorage = progressStorage;
            this.logger = logger;
        }

        public Task Download(string url, string path)
        {
            return Download(url, path, null);
        }

        public async Task Download(string url, string path, string downloadId)
        {
            logger.LogInformation("Downloading {url} to {path}", url, path);
            // Without an id no progress is tracked. GetOrCreate also covers ids that DownloadAll
            // did not create.
            var entry = string.IsNullOrEmpty(downloadId) ? null : progressStorage.GetOrCreate(downloadId);

            var directory = Path.GetDirectoryName(path);
            // A bare file name has no directory part, so nothing is created.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // ResponseHeadersRead returns after the headers, so the body is streamed in chunks and
            // progress can advance.
            using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            // A failure status throws before the file is opened, so an existing file at path is
            // left as it was.
            response.EnsureSuccessStatusCode();

            // null when the server sends no Content-Length, for example with chunked transfer.
            var total = response.Content.Headers.ContentLength;
            if (entry != null)
            {
                entry.Filename = path;
                entry.BytesLoaded = 0;
                entry.BytesTotal = total;
                entry.Progress = 0;
            }

            await using var source = await response.Content.ReadAsStreamAsync();
            // FileMode.Create truncates an existing file; the final true makes the stream
            // asynchronous.
            await using var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, true);
            var buffer = new byte[BufferSize];
            long loaded = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await target.WriteAsync(buffer, 0, read);
                loaded += read;
                if (entry != null)
                {
                    entry.BytesLoaded = loaded;
                    // A percentage: 40,960 of 81,920 bytes gives 50. With an unknown or zero total
                    // it stays 0 until the end.
                    entry.Progress = total > 0 ? (double)loaded / total.Value * 100 : 0;
                }
            }

            if (entry != null)
            {
                // An unknown total is filled with the bytes actually read, so a finished entry
                // still shows a size.
                entry.BytesTotal ??= loaded;
                entry.Progress = 100;
            }
            logger.LogInformation("Downloaded {url} to {path} ({bytes} bytes)", url, path, loaded);
        }

        /// <summary>
        /// Queues the downloads one after another and returns the id of the last job, or null when
        /// there is nothing to download.
        /// </summary>
        public Task<string> DownloadAll(IEnumerable<(string url, string path)> files, string downloadId)
        {
            string jobId = null;
            var list = files?.ToList() ?? new List<(string url, string path)>();
            // An empty or null list queues nothing, creates no entry and returns null.
            if (list.Count > 0 && !string.IsNullOrEmpty(downloadId))
            {
                progressStorage.Create(downloadId);
            }

            foreach (var (url, path) in list)
            {
                // The first file is enqueued and each later one continues the previous job, so
                // downloads run one at a time in list order, all under the same downloadId.
                jobId = string.IsNullOrEmpty(jobId)
                    ? BackgroundJob.Enqueue<DownloadFile>(_ => _.Download(url, path, downloadId))
                    : BackgroundJob.ContinueJobWith<DownloadFile>(jobId, _ => _.Download(url, path, downloadId));
            }

            // The jobs are only queued here, so the method completes synchronously.
            return Task.FromResult(jobId);
        }
    }
}
