/*
 * Splits a local file into numbered part files of up to 5,242,880 bytes each, then queues Hangfire
 * jobs that upload them in order. Each part's upload is followed by a status update carrying its
 * percent progress, and the next upload continues from that status job. After the last job,
 * cleanup of the working directory is queued, and deletion of the source file when requested. Any
 * exception sets status FAILED and is rethrown.
 */
using DraraRa.Service.Model;
using DraraRa.Service.Services;
using Hangfire;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DraraRa.Service.Tasks
{
    public partial class SyncToCloudTask
    {
        public async Task Queue(Guid dbrecordId, string filePath, string userId, bool deleteFile)
        {
            // Bytes per part file; the last part holds the remainder.
            int chunkSizeInBytes = 5_242_880;

            try
            {
                var settings = new Services.Settings(_configuration) { user = new User() { Id = userId } };
                // Parts go under the temp directory in .convert/userId/recordId, so different
                // uploads do not share part files.
                var workingPath = System.IO.Path.Combine(settings.TempDir, $".convert", $"{userId}", $"{dbrecordId.ToString()}");
                if (!Directory.Exists(workingPath))
                    Directory.CreateDirectory(workingPath);

                List<(int, string)> partsCreated = new List<(int, string)>();
                var fileName = Path.GetFileName(filePath);

                // Size of each read; it is separate from the part size.
                var chunkSize = 1024; // read the file by chunks of 1KB

                int totalFileParts = 0;
                var buffer = new byte[chunkSize];
                using (var input = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (input.Length < chunkSizeInBytes)
                        totalFileParts = 1;
                    else
                    {

                        float partCount = (float)input.Length / chunkSizeInBytes;
                        // For example, 12,000,000 bytes / 5,242,880 = 2.29, rounded up to 3 parts;
                        // a file of exactly 5,242,880 bytes gives 1.0, so 1 part.
                        totalFileParts = (int)Math.Ceiling(partCount);
                    }

                    int idx = 0;
                    while (input.Position < input.Length)
                    {

                        // Part numbers start at 1 and carry the total, e.g. "video.mp4.part_2.3".
                        var outputFilename = $"{fileName}.part_{(idx + 1).ToString()}.{totalFileParts.ToString()}";
                        outputFilename = System.IO.Path.Combine(workingPath, outputFilename);
                        partsCreated.Add((idx + 1, outputFilename));
                        using (var output = new FileStream(outputFilename, FileMode.Create))
                        {

                            int remaining = chunkSizeInBytes, bytesRead;
                            // Copies up to 1 KB at a time until the part is full or the input
                            // ends, and the outer loop then moves on to the next part.
                            while (remaining > 0 && (bytesRead = input.Read(buffer, 0, Math.Min(remaining, chunkSize))) > 0)
                            {

                                output.Write(buffer, 0, bytesRead);

                                remaining -= bytesRead;
                            }
                        }
                        idx++;
                    }
                }

                var fileSize = SyncToCloudTask.GetFileSize(filePath);

                string jobId = null;
                System.Threading.Thread.Sleep(1000);
                foreach (var part in partsCreated)
                {
                    // The first part starts a new job; each later part continues from the previous
                    // status job, so uploads never run concurrently.
                    if (!string.IsNullOrEmpty(jobId))
                        jobId = BackgroundJob.ContinueJobWith<SyncToCloudTask>(jobId,
                                x => x.UploadPart(dbrecordId, userId, part.Item2));
                    else
                        jobId = BackgroundJob.Enqueue<SyncToCloudTask>(x => x.UploadPart(dbrecordId, userId, part.Item2));

                    // The progress value is truncated, e.g. part 2 of 3 gives (2/3)*100 = 66.67,
                    // reported as 66.
                    jobId = BackgroundJob.ContinueJobWith<SyncToCloudTask>(jobId, x => this.UpdateStatus(dbrecordId, "UPLOADING", (int)(((float)part.Item1 / totalFileParts) * 100f), userId, string.Format("Uploading file: chunk #{0} of {1}", part.Item1, totalFileParts)));
                }

                // An empty file has no part job: its status is set at once and the cleanup follows.
                string nextJobIdToQueue = jobId ?? BackgroundJob.Enqueue<SyncToCloudTask>(x => this.UpdateStatus(dbrecordId, "UPLOADING", 100, userId, "Uploading file"));

                // This cleanup and the DELETING status job both continue from the same parent job,
                // so neither waits for the other.
                BackgroundJob.ContinueJobWith<JanitorTask>(nextJobIdToQueue, x => x.TryToDeleteOrQueueForLaterIfFailed(workingPath, userId));

                if (deleteFile)
                {
                    nextJobIdToQueue = BackgroundJob.ContinueJobWith<SyncToCloudTask>(nextJobIdToQueue, x => this.UpdateStatus(dbrecordId, "DELETING", 100, userId, "Cleaning local files"));
                    // The source file is deleted only after the DELETING status update.
                    BackgroundJob.ContinueJobWith<JanitorTask>(nextJobIdToQueue, x => x.TryToDeleteOrQueueForLaterIfFailed(filePath, userId));
                }
                else
                {
                    BackgroundJob.ContinueJobWith<SyncToCloudTask>(nextJobIdToQueue, x => this.UpdateStatus(dbrecordId, "DELETING", 100, userId, "Cleaning local files"));
                }

            }
            catch (Exception e)
            {
                await this.UpdateStatus(dbrecordId, "FAILED", 100, userId, e.ToString());
                throw e;
            }
        }
    }
}
