/*
 * Splits a local file into part files of at most MaxFileSizeMB megabytes next to it, records the
 * upload in the database, then builds a Hangfire job chain on BgJob.ulClient. Each part's
 * UploadPart job is followed by an UpdateStatus job that raises the percentage, and the next part
 * continues from that job, so parts upload one at a time in order. After the chain ends, the part
 * files are deleted and the record is marked FINISHED. UploadPart gets a fresh access token and
 * posts one part as a multipart form.
 */
using DraraRa.Service.Helpers;
using DraraRa.Service.Model.FileUpload;
using DraraRa.Service.Services;
using Hangfire;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OAuth2.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DraraRa.Service.Tasks
{
    public class UploadTask
    {
        /// <summary>
        /// Part size in megabytes; 5 gives parts of 5,242,880 bytes.
        /// </summary>
        private static int MaxFileSizeMB = 5;
        #region Upload local file to server                

        /// <summary>
        /// With deleteFile the source is removed after splitting, before any upload job runs, so
        /// the part files are then the only copy.
        /// </summary>
        public void UploadFile(string filePath , bool deleteFile = true)
        {
            var partFiles = new List<(int,string)>();

            var fileName = Path.GetFileName(filePath);
            var maxFileSize = MaxFileSizeMB * 1024 * 1024;
            var buffer = new byte[1024];
            var TotalFileParts = 0;            

            using (var input = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Example: a 12 MB file gives 12 / 5 = 2.4, rounded up to 3 parts of 5, 5 and 2
                // MB. A file of exactly 5 MB is not below the limit, but 5 / 5 = 1.0 still gives 1
                // part. An empty file gets TotalFileParts = 1, yet the loop below never runs, so
                // partFiles stays empty.
                if (input.Length < maxFileSize)
                {
                    TotalFileParts = 1;
                }
                else
                {
                    var decimalParts = input.Length / (float)maxFileSize;
                    TotalFileParts = (int)Math.Ceiling(decimalParts);
                }

                var i = 0;
                while (input.Position < input.Length)
                {
                    // A name such as report.csv.part_2.3 carries the 1-based index and the total
                    // count.
                    var partFileName = $"{fileName}.part_{(i + 1).ToString()}.{TotalFileParts.ToString()}";
                    partFileName = Path.Combine(Path.GetDirectoryName(filePath), partFileName);

                    partFiles.Add((i+1,partFileName));
                    using (var output = new FileStream(partFileName, FileMode.Create))
                    {
                        int remainingBytes = maxFileSize;
                        int bytesRead = 0;
                        // Reads at most 1024 bytes at a time, capped by remainingBytes, so every
                        // part except the last holds exactly maxFileSize bytes.
                        while (remainingBytes > 0 && (bytesRead = input.Read(buffer, 0, Math.Min(remainingBytes, 1024))) > 0)
                        {
                            output.Write(buffer, 0, bytesRead);
                            remainingBytes -= bytesRead;
                        }
                    }
                    i++;
                }
            }

            // The size is read before the deletion below. GetFileSize returns 0 if the file is
            // already gone.
            var fileSize = GetFileSize(filePath);
            if (deleteFile)
            {
                File.Delete(filePath);
            }

            string lastTaskId = null;
            Thread.Sleep(1000);

            var dbrecordId = Guid.NewGuid();

            lock (PersistentDBContext.Lock)
            {
                using (var context = new PersistentDBContext())
                {
                    // StartedOn and CompletedOn start equal; each UpdateStatus moves CompletedOn
                    // forward.
                    context.Uploads.Add(new FileUpload
                    {
                        Id = dbrecordId,
                        StartedOn = DateTime.UtcNow,
                        CompletedOn = DateTime.UtcNow,
                        FileName = fileName,
                        Status = "UPLOADING",
                        PercentDone = 0,
                        FileSize = fileSize,
                    });

                    context.SaveChanges();
                }
            }
            foreach (var part in partFiles)
            {
                // The first part is enqueued directly. Each later part continues the previous
                // status job, so it starts only after the part before it has succeeded.
                if (!string.IsNullOrEmpty(lastTaskId))
                    lastTaskId = BgJob.ulClient.ContinueJobWith<UploadTask>(lastTaskId, _ => _.UploadPart(part.Item2));
            else
                lastTaskId = BgJob.ulClient.Enqueue<UploadTask>(_ => _.UploadPart(part.Item2));

                // The percentage is index / total * 100, truncated: part 1 of 3 gives 33, and part
                // 3 of 3 gives 100.
                lastTaskId = BgJob.ulClient.ContinueJobWith<UploadTask>(lastTaskId, _ => UpdateStatus(dbrecordId, "UPLOADING", (int)(((float)part.Item1 / TotalFileParts) * 100.0f)));

            }
            // An empty file has no part job, so its status is set at once and the rest follows it.
            lastTaskId ??= BgJob.ulClient.Enqueue<UploadTask>(_ => UpdateStatus(dbrecordId, "UPLOADING", 100));
            // The continuations delete the part files only; the source file and the rest of its
            // folder stay.
            foreach (var part in partFiles)
                BgJob.ulClient.ContinueJobWith(lastTaskId, () => File.Delete(part.Item2));
            // This and the part deletes all hang off the last job, so they may run in any order.
            BgJob.ulClient.ContinueJobWith<UploadTask>(lastTaskId, _ => UpdateStatus(dbrecordId, "FINISHED", 100));
        }

        private static long GetFileSize(string FilePath)
        {
            if (File.Exists(FilePath))
                return (new FileInfo(FilePath)).Length;
            else
                return (0);
        }

        /// <summary>
        /// A missing record is skipped, but pruning and SaveChanges still run. Pruning orders
        /// FINISHED records newest first by CompletedOn and removes all but the first 20.
        /// </summary>
        public async Task UpdateStatus(Guid uploadId , string status, int percent)
        {
            lock (PersistentDBContext.Lock)
            {
                using (var context = new PersistentDBContext())
                {
                    var record = context.Uploads.FirstOrDefault(u => u.Id == uploadId);
                    if (record != null)
                    {
                        record.CompletedOn = DateTime.UtcNow;
                        record.Status = status;
                        record.PercentDone = percent;
                    }

                    var records = context.Uploads.Where(u => u.Status == "FINISHED")?.OrderByDescending(u => u.CompletedOn)?.Skip(20)?.AsEnumerable() ?? new FileUpload[] {};
                    context.Uploads.RemoveRange(records);

                    context.SaveChanges();
                }
            }
        }

        public async Task UploadPart(string fileName)
        {
            var refreshToken = SettingsService.Get("refresh_token");
            // Without a stored refresh token the part fails, so the chain stops before the cleanup
            // and the FINISHED status.
            if (string.IsNullOrEmpty(refreshToken))
                throw new Exception("No refresh token is stored");
            // A new access token is requested for each part, so a long chain does not rely on one
            // token.
            var accessToken = Auth.RefreshAccessToken(SettingsService.authUrl, SettingsService.clientId, SettingsService.clientSecret, refreshToken);
            if (accessToken == null)
            {
                // A failed refresh clears the stored token, and the part fails as above.
                SettingsService.Set("refresh_token", string.Empty);
                throw new Exception("The refresh token was refused");
            }

            using (var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                var client = new HttpClient();
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);

                MultipartFormDataContent form = new MultipartFormDataContent();
                // The part's own file name is sent as the "file" field, so the server receives the
                // part_index.total suffix.
                form.Add(new StreamContent(fileStream), "file", Path.GetFileName(fileName));

                // apiServerName is joined to the path with no separator, so it must end with a
                // slash.
                var response = await client.PostAsync($"{SettingsService.apiServerName}api/{SettingsService.companyName}/Sync/Upload", form);

                // Any status other than 200, including other 2xx codes, throws. That fails the
                // Hangfire job, and its continuations do not run.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    throw new Exception($"Server responded with status {response.StatusCode} and message {content}");
                }
            }
        }
        #endregion
    }
}
