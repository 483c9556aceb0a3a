/*
 * Runs Hangfire background jobs that move local files to the cloud service and keep an upload
 * record's status current. Entry jobs either pass the file to other sync routines, queue a
 * ServerUpload job with continuations that update the record, message the desktop side over a
 * named pipe and schedule deletion, or split large files into parts that each become their own
 * UploadPart job. The upload methods share one pattern: build the user's Settings, trade the
 * stored refresh token for an access token, then POST the file as multipart form data and treat
 * any reply but 200 as failure. Caught failures are written through UpdateStatus as FAILED, a
 * status that no later update overwrites.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using DraraRa.Service.Helpers;
using DraraRa.Service.Model;
using DraraRa.Service.Model.Profile;
using DraraRa.Service.Services;
using DraraRa.Service.Services.Communication;
using Hangfire;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Cyrivia.Core.Domain.Storage;
using Cyrivia.Core.FileProcessor;
using User = DraraRa.Service.Model.User;

namespace DraraRa.Service.Tasks
{
    public partial class SyncToCloudTask
    {
        /// <summary>
        /// Serves as both the split threshold and the part size in UploadFileChunks: a file is
        /// split only when its size in whole megabytes exceeds 5, and each part then holds up to 5
        /// × 1024 × 1024 = 5,242,880 bytes.
        /// </summary>
        private const int MaxFileSizeMB = 5;
        private readonly ProfileLookupService _companyLookup;
        private readonly IConfiguration _configuration;
        private readonly UploadDbService _uploadDbService;
        private readonly ILogger<Program> _logger;
        private readonly ServerUpload uploadService;

        public SyncToCloudTask(UploadDbService uploadDbService, IConfiguration configuration, ProfileLookupService companyLookup, ILogger<Program> logger, ServerUpload uploadService)
        {

            _uploadDbService = uploadDbService;
            _configuration = configuration;
            _companyLookup = companyLookup;
            _logger = logger;
            this.uploadService = uploadService;
        }


        /// <summary>
        /// Attempts = 0 stops Hangfire from retrying a failed job, so one failure is final for this
        /// job.
        /// </summary>
        [AutomaticRetry(Attempts = 0)]
        public async Task UploadAttributesFile(Guid dbrecordId, string userId, string filePath, string masterFolder, string? headerId = null, bool notifyFrontend = false, TimeSpan? deleteIn = null, bool deleteSourceFileDir = false, List<Dictionary<string, object>>? alreadyConvertedFilePreviews = null)
        {

            // The arguments are passed in a different order from this job's own signature, so a
            // change to either side must keep the positions matched.
            await SyncAttributes(dbrecordId, userId, masterFolder, notifyFrontend, deleteSourceFileDir, filePath, deleteIn, headerId, alreadyConvertedFilePreviews);

        }



        [AutomaticRetry(Attempts = 0)]
        public async Task Upload3DFile(Guid dbrecordId, string userId, string filePath, string masterFolder, string? headerId, bool notifyFrontend = false, TimeSpan? deleteIn = null, bool deleteSourceFileDir = false, Dictionary<string, string>? additionalMetadata = null)
        {

            // Argument order again differs from the signature; headerId and additionalMetadata go
            // last.
            await Start(filePath, dbrecordId, masterFolder, notifyFrontend, userId, deleteSourceFileDir, deleteIn, headerId, additionalMetadata);

        }

        [AutomaticRetry(Attempts = 0)]
        public async Task Upload3DBlock(Guid dbrecordId, string userId, string filePath, string masterFolder, string? headerId, bool notifyFrontend = false, TimeSpan? deleteIn = null, bool deleteSourceFileDir = false)
        {

            // userId comes first and dbrecordId last here, unlike in this job's signature.
            await Sync3DBlock(userId, filePath, masterFolder, notifyFrontend, headerId, deleteIn, deleteSourceFileDir, dbrecordId);
        }



        /// <summary>
        /// Nothing is deleted now: a JanitorTask job is scheduled to run after the given delay, for
        /// example 30 seconds when called from UploadFileChunks, and it is handed the path and
        /// user.
        /// </summary>
        public void DeleteIn(string path, TimeSpan time, string userId)
        {
            BackgroundJob.Schedule<JanitorTask>(_ => _.TryToDeleteOrQueueForLaterIfFailed(path, userId), time);
        }

        public void UploadUserFile(Guid dbrecordId, Guid companyId, string userId, string filePath, bool deleteFile = true)
        {
            // The upload is not done inline; the ServerUpload job id returned here is the root of
            // a Hangfire chain, and the cloud path keeps only the local file name, so
            // C:\data\a.zprj goes to sync/{companyId}/{userId}/sync/a.zprj.
            var jobId = uploadService.Upload(new FileUploadParams
            {
                DBRecordId = dbrecordId,
                UserId = userId,
                FileName = filePath,
                UploadPath = $"sync/{companyId}/{userId}/sync/{Path.GetFileName(filePath)}"
            });

            // Runs only if the upload job succeeded; jobId is then replaced with this status job's
            // id, so the following continuations wait for the status write rather than for the
            // upload itself.
            jobId = BackgroundJob.ContinueJobWith<SyncToCloudTask>(jobId, _ => _.UpdateStatus(dbrecordId, "DELETING", 100, userId, "Cleaning local files"), JobContinuationOptions.OnlyOnSucceededState);
            // With no options given, Hangfire continues only after the parent succeeded, so a
            // failed upload sends no success message over the named pipe.
            BackgroundJob.ContinueJobWith(jobId, () =>
                NamedPipes.SendMessage(
                    string.Format("SUCCESS! Successfully uploaded {0} into DraraRa Sync cloud container.",
                        Path.GetFileName(filePath))));

            // The deletion hangs off the status job too, not off the message job, so it and the
            // pipe message run independently of each other.
            if (deleteFile)
                BackgroundJob.ContinueJobWith<JanitorTask>(jobId, _ => _.TryToDeleteOrQueueForLaterIfFailed(filePath, userId));
        }


        /// <summary>
        /// A path that does not exist makes this job end without doing anything or touching the
        /// record.
        /// </summary>
        [AutomaticRetry(Attempts = 0)]
        public async Task UploadFileChunks(Guid dbrecordId, string userId, string filePath, bool deleteFile = true)
        {

            var fileName = filePath;
            if (System.IO.File.Exists(filePath))
            {
                var fileSize = GetFileSize(filePath);
                // Integer division floors to whole megabytes: 12,000,000 bytes gives 11,718 KB and
                // then 11 MB, while a 5.9 MB file gives 5, which is not over the limit, so it is
                // sent whole.
                var fileSizeMB = (fileSize / 1024) / 1024;
                var tmpDir = Path.GetTempPath();
                Console.WriteLine($"Temp Dir {tmpDir}");
                var fileIndex = 0;
                int chunkSizeInMB = MaxFileSizeMB;
                Console.WriteLine("File size {0}", fileSizeMB);
                // Parts go into a folder named after the record id under the temp path;
                // Path.GetTempPath ends with a separator, so plain concatenation gives a nested
                // folder path.
                if (!Directory.Exists(tmpDir + dbrecordId))
                    Directory.CreateDirectory(tmpDir + dbrecordId);
                long fileSizeToConsider = fileSize;

                if (fileSizeMB > MaxFileSizeMB)
                {
                    if (File.Exists(filePath))
                    {
                        using (FileStream fs = File.Open(@filePath, FileMode.Open, FileAccess.Read))
                        {
                            int index;
                            // nParts feeds only the progress text and is counted from whole
                            // megabytes: 12 MB gives 12 / 5 = 2 with remainder 2, so 3 parts.
                            var partsRequired = fileSizeMB / chunkSizeInMB;
                            var partsRequiredRemainder = fileSizeMB % chunkSizeInMB;
                            var nParts = partsRequired + (partsRequiredRemainder > 0 ? 1 : 0);
                            string newPath;
                            // Each pass writes one part starting at byte offset i and advances by
                            // 5,242,880 bytes; a 12,582,912-byte file yields parts at 0, 5,242,880
                            // and 10,485,760, the last holding 2,097,152 bytes.
                            for (long i = 0; i < fileSizeToConsider; i = i + (chunkSizeInMB * 1024 * 1024))
                            {
                                //add 0 padding to filename
                                newPath = tmpDir + dbrecordId + Path.DirectorySeparatorChar + Convert.ToString(fileIndex).PadLeft(3, '0') + "-p-" + Path.GetFileName(filePath);
                                // Part names get a zero-padded three-digit index, then -p- and the
                                // original name, e.g. 000-p-coat.zprj and 001-p-coat.zprj, so they
                                // sort in order.
                                using (FileStream writeStream = new FileStream(newPath, FileMode.Create,
                                    FileAccess.ReadWrite))
                                {
                                    index = 0;
                                    byte[] bytes = new byte[1024];
                                    int bytesRead;
                                    // The chunk and end-of-file checks come before Read and &&
                                    // short-circuits, so no block is read once the part is full;
                                    // fs keeps its position across parts, and a block read there
                                    // would be missing from the next part.
                                    while (index < (chunkSizeInMB * 1024 * 1024) && ((index + i) < fileSizeToConsider)
                                                                                && (bytesRead = fs.Read(bytes, 0, bytes.Length)) > 0)
                                    {
                                        writeStream.Write(bytes, 0, bytesRead);
                                        index = index + bytesRead;
                                    }

                                    // Progress for the desktop side; the count shown is nParts
                                    // from above.
                                    NamedPipes.SendMessage($"PART_UPLOAD: Uploading {Path.GetFileName(filePath)}. Uploading part {fileIndex + 1} of {nParts}");

                                    // upload the part to papi
                                    //callback on the uploader to push the chunk to cloud.
                                    var jobId = BackgroundJob.Enqueue<SyncToCloudTask>(_ => _.UploadPart(dbrecordId, userId, newPath));
                                    // Hangfire stores argument values when a job is created, so
                                    // each part job and its delete continuation keep their own
                                    // path although newPath is reused; the part file is deleted
                                    // only after its upload job succeeds.
                                    BackgroundJob.ContinueJobWith(jobId, () => File.Delete(newPath));

                                    writeStream.Close();


                                    fileIndex++;
                                }
                            }

                            fs.Close();
                            Console.WriteLine("\n Done processing file into chunks. \n");

                        }
                        // UPLOADING at 10 % is written once every part is queued, not when they
                        // finish; a part that fails later sets FAILED through UploadPart.
                        await NotifyFrontend(dbrecordId, userId, filePath);
                    }
                }
                else
                {
                    // ONE_PART_UPLOAD at 10 % is written first, then UploadWholeFile awaits the
                    // upload inside this job; if it throws, the exception leaves this method
                    // before the deletion below is scheduled.
                    await UpdateStatus(dbrecordId, "ONE_PART_UPLOAD", 10, userId, $"resending {Path.GetFileName(filePath)}");
                    await UploadWholeFile(fileName, dbrecordId, userId, filePath);
                }

                if (deleteFile)
                {
                    // The source file is removed 30 seconds later by a JanitorTask job; in the
                    // chunked case each part is its own temp file, so pending part uploads do not
                    // read the source.
                    DeleteIn(filePath, TimeSpan.FromSeconds(30), userId);

                    Console.WriteLine($"deleted {filePath} and {tmpDir + dbrecordId}");
                }
            }
        }

        /// <summary>
        /// All parts of a chunked upload are queued: the record and the desktop user are told.
        /// </summary>
        private async Task NotifyFrontend(Guid dbrecordId, string userId, string filePath)
        {
            await UpdateStatus(dbrecordId, "UPLOADING", 10, userId, $"All parts of {Path.GetFileName(filePath)} are queued for upload");
            NamedPipes.SendMessage($"Uploading {Path.GetFileName(filePath)} to DraraRa.");
        }

        /// <summary>
        /// Sends a file small enough for one part as it is.
        /// </summary>
        private async Task UploadWholeFile(string fileName, Guid dbrecordId, string userId, string filePath)
        {
            // UploadPart marks the record FAILED and rethrows on error, so UPLOADING at 100 % is
            // written only after a successful send; from UploadFileChunks, fileName and filePath
            // hold the same path.
            await UploadPart(dbrecordId, userId, filePath);
            await UpdateStatus(dbrecordId, "UPLOADING", 100, userId, $"Sent {Path.GetFileName(fileName)}");
        }

        /// <summary>
        /// Returns 0 for a missing path instead of throwing.
        /// </summary>
        private static long GetFileSize(string FilePath)
        {
            if (System.IO.File.Exists(FilePath))
            {
                FileInfo fi = new FileInfo(FilePath);
                return fi.Length;
            }
            return 0;
        }

        /// <summary>
        /// FAILED is final: once a record holds it, later calls return without saving, so a part or
        /// continuation that finishes after a failure cannot replace it with a success status.
        /// </summary>
        public async Task UpdateStatus(Guid uploadId, string status, int percent, string userId, string description)
        {
            var record = _uploadDbService.GetRecord(uploadId);
            if (record != null)
            {
                if (record.Status == "FAILED")
                {
                    return;
                }
                else
                {

                    // CompletedOn is set on every update, not only the last, so it holds the time
                    // of the latest status change.
                    record.CompletedOn = DateTime.UtcNow;
                    record.Description = description;
                    record.Status = status;
                    record.PercentDone = percent;
                }
            }

            _uploadDbService.UpdateRecord(record);
            // Runs after every save, including the FAILED ones written by the upload methods.
            _uploadDbService.RemoveFinished(userId);
        }
        public string ToStorageFilename(string filename)
        {
            // Each character outside letters, digits, underscore, space, hyphen and period becomes
            // one hyphen before lowercasing: "Coat (v2).ZPRJ" gives "coat -v2-.zprj", and "a&&b"
            // gives "a--b".
            return new Regex("[^a-zA-Z0-9_ \\-\\.]").Replace(
                filename,
                "-").ToLower();
        }

        /// <summary>
        /// Makes previews locally into outputDir and returns them with the template id that
        /// ConvertFileLocal reports through its out parameter; the prefix is built from company,
        /// file id, version and the cleaned file name, and a null result comes back as a null list.
        /// </summary>
        public (List<FilePreview>,string?) ConvertFile(string userId, Guid fileId, Guid companyId, string file, string outputDir, int fileVersion)
        {
            var previewSaver = new Save(null, companyId);
            var previews = previewSaver.ConvertFileLocal(file, outputDir, fileId, fileVersion, out var clothingTemplateId, out _, "preview", false, prefix: $"storage/{companyId}/{fileId}/{fileVersion}/{ToStorageFilename(Path.GetFileName(file))}");

            return (previews?.ToList(), clothingTemplateId);
        }


        /// <summary>
        /// Delegates to CheckHeaderExists with Guid.Empty and null in the first and third
        /// positions, passing name, user and master folder through.
        /// </summary>
        public async Task<(bool, string, string)> CheckIfMaterialOrStyleExists(string name, string userId, string masterFolder)
        {
            // The header lookup of this product: GET Sync/Header/CheckIfExists by name.
            return await CheckHeaderExists(Guid.Empty, userId, null, name, masterFolder);
        }

        /// <summary>
        /// Runs as its own Hangfire job per part or is awaited inline by UploadWholeFile; the token
        /// exchange happens on every call, so each part uses a newly fetched access token.
        /// </summary>
        [AutomaticRetry(Attempts = 0)]
        public async Task UploadPart(Guid dbrecordId, string userId, string fileName)
        {
            try
            {
                var settings = new Settings(_configuration) { user = new User { Id = userId } };
                var refreshToken = settings.Get("refresh_token");
                // Without a stored refresh token the part is not sent: the catch below marks the
                // record FAILED and the job fails, so the part file is kept.
                if (string.IsNullOrEmpty(refreshToken))
                {
                    throw new Exception("No refresh token is stored for the user");
                }
                var section = _configuration.GetSection("IdentityServer");
                var accessToken = Auth.RefreshAccessToken(section.GetValue<string>("Authority"),
                                section.GetValue<string>("ClientId"),
                                section.GetValue<string>("ClientSecret"),
                                refreshToken);
                // A refresh that yields no token clears the stored refresh token, and the part
                // fails as above.
                if (accessToken == null)
                {
                    settings.Set("refresh_token", string.Empty);

                    throw new Exception("The refresh token was refused");
                }
                // The file stays open until the request finishes, since StreamContent reads from
                // it while the POST is sent.
                using (var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    var httpClient = new HttpClient();
                    httpClient.Timeout = TimeSpan.FromHours(1);//we can afford to set favorouble timeout because it's happening in hangfire background job

                    httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
                    var multipartContent = new MultipartFormDataContent();
                    multipartContent.Add(new StreamContent(fileStream), "file", Path.GetFileName(fileName));

                    // PAPIUrl is joined to api/{CompanyDomain}/Sync/Upload with no separator
                    // added, so it has to end with a slash.
                    var response = await httpClient.PostAsync(settings.PAPIUrl + $"api/{_configuration.GetValue<string>("CompanyDomain")}/Sync/Upload", multipartContent);
                    // Only 200 counts as success; any other code, including other 2xx codes,
                    // throws with the response body, which the catch below records.
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();
                        throw new Exception($"Server responded with status {response.StatusCode} and message {responseContent}");

                    }
                }
            }
            catch (Exception e)
            {
                // The record is marked FAILED, blocking later status updates, and the exception is
                // rethrown so Hangfire marks the job failed without retry.
                await UpdateStatus(dbrecordId, "FAILED", 100, userId, $"Error happened during file part upload {e}");
                throw e;
            }
        }

        /// <summary>
        /// Unlike UploadPart, a missing or refused refresh token returns quietly, so the job
        /// succeeds and the record keeps its status; image id and version travel in the query of
        /// Sync/UploadOrigin.
        /// </summary>
        [AutomaticRetry(Attempts = 0)]
        public async Task UploadOrigin(Guid dbrecordId, string userId, string fileName, Guid imageId, int fileVersion = 1)
        {
            var logCtx = $"user id: {userId} , file: {fileName} , image id: {imageId} ";
            _logger.LogInformation("Starting ORIGIN upload : {ctx}", logCtx);

            try
            {
                var settings = new Settings(_configuration) { user = new User { Id = userId } };
                var refreshToken = settings.Get("refresh_token");
                if (string.IsNullOrEmpty(refreshToken))
                {
                    return;
                }
                var section = _configuration.GetSection("IdentityServer");
                var accessToken = Auth.RefreshAccessToken(section.GetValue<string>("Authority"),
                                section.GetValue<string>("ClientId"),
                                section.GetValue<string>("ClientSecret"),
                                refreshToken);
                if (accessToken == null)
                {
                    settings.Set("refresh_token", string.Empty);

                    return;
                }
                using (var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    var httpClient = new HttpClient();
                    httpClient.Timeout = TimeSpan.FromHours(1);//we can afford to set favorouble timeout because it's happening in hangfire background job

                    httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
                    var multipartContent = new MultipartFormDataContent();
                    multipartContent.Add(new StreamContent(fileStream), "file", Path.GetFileName(fileName));
                    // fileStream.Length gives the byte size before sending, only for the log.
                    _logger.LogInformation("Starting ORIGIN upload of the file with the size of {size} bytes: {ctx}", fileStream.Length, logCtx);

                    var response = await httpClient.PostAsync(settings.PAPIUrl + $"api/{_configuration.GetValue<string>("CompanyDomain")}/Sync/UploadOrigin?imageId={imageId.ToString()}&version={fileVersion}", multipartContent);
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();
                        throw new Exception($"Server responded with status {response.StatusCode} and message {responseContent}");

                    }
                    _logger.LogInformation("ORIGIN upload completed: {ctx}", logCtx);
                }
            }
            catch (Exception e)
            {
                // Logged with the same user, file and image context, then handled as in
                // UploadPart.
                _logger.LogError(e, "Error happened while uploading ORIGIN : {ctx}", logCtx);
                await UpdateStatus(dbrecordId, "FAILED", 100, userId, $"Error happened during original file upload {e}");
                throw e;
            }
        }

        /// <summary>
        /// Same flow as UploadOrigin, including the quiet return without a usable token, but posts
        /// to Sync/UploadPreview with the preview index.
        /// </summary>
        [AutomaticRetry(Attempts = 0)]
        public async Task UploadPreview(Guid dbrecordId, string userId, string filename, Guid fileId, int version, int index)
        {
            var logCtx = $"user id: {userId} , file: {filename} , image id: {fileId}, index: {index} ";
            _logger.LogInformation("Starting PREVIEW upload: {ctx}", logCtx);

            try
            {
                var settings = new Settings(_configuration) { user = new User { Id = userId } };
                var refreshToken = settings.Get("refresh_token");
                if (string.IsNullOrEmpty(refreshToken))
                {
                    return;
                }
                var section = _configuration.GetSection("IdentityServer");
                var accessToken = Auth.RefreshAccessToken(section.GetValue<string>("Authority"),
                                section.GetValue<string>("ClientId"),
                                section.GetValue<string>("ClientSecret"),
                                refreshToken);
                if (accessToken == null)
                {
                    settings.Set("refresh_token", string.Empty);

                    return;
                }
                using (var fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    var httpClient = new HttpClient();
                    httpClient.Timeout = TimeSpan.FromHours(1);//we can afford to set favorouble timeout because it's happening in hangfire background job

                    httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
                    var multipartContent = new MultipartFormDataContent();
                    multipartContent.Add(new StreamContent(fileStream), "file", Path.GetFileName(filename));
                    _logger.LogInformation("Starting PREVIEW upload of the file with the size of {size} bytes: {ctx}", fileStream.Length, logCtx);


                    // The query puts a literal + before the index, so index 2 is sent as
                    // previewIndex=+2.
                    var response = await httpClient.PostAsync(settings.PAPIUrl + $"api/{_configuration.GetValue<string>("CompanyDomain")}/Sync/UploadPreview?imageId={fileId}&version={version}&previewIndex=+{index}", multipartContent);
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();
                        throw new Exception($"Server responded with status {response.StatusCode} and message {responseContent}");

                    }
                    _logger.LogInformation("PREVIEW upload completed: {ctx}", logCtx);

                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error happened while uploading PREVIEW : {ctx}", logCtx);
                await UpdateStatus(dbrecordId, "FAILED", 100, userId, $"Error happened during preview file upload {e}");
                throw e;
            }
        }

        /// <summary>
        /// Takes file, id, version and index from a FilePreview: the bytes come from FileSource
        /// while the multipart file name comes from FileName. No timeout is set, so HttpClient's
        /// default of 100 seconds applies instead of one hour, and nothing is logged.
        /// </summary>
        [AutomaticRetry(Attempts = 0)]
        public async Task UploadPreview(Guid dbrecordId, string userId, FilePreview preview)
        {
            try
            {
                var settings = new Settings(_configuration) { user = new User { Id = userId } };
                var refreshToken = settings.Get("refresh_token");
                if (string.IsNullOrEmpty(refreshToken))
                {
                    return;
                }
                var section = _configuration.GetSection("IdentityServer");
                var accessToken = Auth.RefreshAccessToken(section.GetValue<string>("Authority"),
                                section.GetValue<string>("ClientId"),
                                section.GetValue<string>("ClientSecret"),
                                refreshToken);
                if (accessToken == null)
                {
                    settings.Set("refresh_token", string.Empty);

                    return;
                }
                using (var fileStream = new FileStream(preview.FileSource, FileMode.Open, FileAccess.Read))
                {
                    var httpClient = new HttpClient();
                    httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
                    var multipartContent = new MultipartFormDataContent();
                    multipartContent.Add(new StreamContent(fileStream), "file", Path.GetFileName(preview.FileName));
                    // Uses the same +index form as the other overload, e.g. FileIndex 0 gives
                    // previewIndex=+0.
                    var response = await httpClient.PostAsync(settings.PAPIUrl + $"api/{_configuration.GetValue<string>("CompanyDomain")}/Sync/UploadPreview?imageId={preview.FileId}&version={preview.FileVersion}&previewIndex=+{preview.FileIndex}", multipartContent);
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();
                        throw new Exception($"Server responded with status {response.StatusCode} and message {responseContent}");

                    }
                }
            }
            catch (Exception e)
            {
                // Marks FAILED and rethrows, so a failed preview stops later status updates for
                // the record.
                await UpdateStatus(dbrecordId, "FAILED", 100, userId, $"Error while uploading preview. {e}");
                throw e;
            }
        }
    }
}
