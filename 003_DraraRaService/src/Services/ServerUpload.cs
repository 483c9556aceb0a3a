/*
 * Turns local files into upload jobs for Hangfire and runs them against the remote server. The two
 * builder methods describe one file each as a FileUploadParams, carrying a typed Context.
 * UploadAll totals the file sizes for progress, then chains one job per file, plus an existence
 * check after each origin file. Each job refreshes an access token from the stored refresh token.
 * It then sends the file either as a resumable TUS upload or as a multipart POST, writing percent
 * done and any failure to the upload record.
 */
using DraraRa.Service.Helpers;
using DraraRa.Service.Model.FileUpload;
using DraraRa.Service.Services.Communication;
using Hangfire;
using Hangfire.Server;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Net;
using System.Text.RegularExpressions;
using TusDotNetClient;
using Cyrivia.Core.Domain;
using Cyrivia.Core.Domain.Storage;

namespace DraraRa.Service.Services;

public class ServerUpload
{
    /// <summary>
    /// Read once in the constructor and defaults to true when the "UseLegacyUpload" key is absent.
    /// UploadAll uses it to choose between the per-kind multipart jobs and the single TUS job.
    /// </summary>
    public bool UseLegacyUpload { get; }
    /// <summary>
    /// Chunk size handed to each TusClient create or upload call.
    /// </summary>
    private const double UploadChunkSizeInMB = 100;

    private readonly ILogger<Program> logger;
    private readonly IConfiguration configuration;
    private readonly ProfileLookupService profileLookup;
    private readonly UploadDbService uploadDbService;
    private readonly ServerUploadStoreService uploadStore;
    private readonly IHttpClientFactory httpClientFactory;

    public ServerUpload(ILogger<Program> logger, IConfiguration configuration, ProfileLookupService profileLookup, UploadDbService uploadDbService, ServerUploadStoreService uploadStore, IHttpClientFactory httpClientFactory)
    {
        this.logger = logger;
        this.configuration = configuration;
        this.profileLookup = profileLookup;
        this.uploadDbService = uploadDbService;
        this.uploadStore = uploadStore;
        this.httpClientFactory = httpClientFactory;

        UseLegacyUpload = configuration.GetValue<bool>("UseLegacyUpload", true);
    }

    #region UploadAll methods

    /// <summary>
    /// Builds the parameters for an origin file under the company resolved from userId and the
    /// configured company domain. The tuple Context is what later lets UploadAll pick the origin
    /// job and queue the existence check.
    /// </summary>
    public FileUploadParams UploadOrigin(Guid dbrecordId, string userId, string fileName, Guid imageId, int fileVersion, string? jobName = null, string? storageFileName = null)
    {
        var company = profileLookup.GetCompany(userId, configuration.GetValue<string>("CompanyDomain"));
        var companyId = company.Id;

        return new FileUploadParams<(string, Guid, int)>
        {
            // The last segment of UploadPath is storageFileName used as given. When it is null or
            // empty, the sanitized base name of fileName is used instead.
            DBRecordId = dbrecordId,
            UserId = userId,
            FileName = fileName,
            UploadPath = $"storage/{companyId}/{imageId}/{fileVersion}/{(string.IsNullOrEmpty(storageFileName) ? ToStorageFilename(Path.GetFileName(fileName)) : storageFileName)}",
            JobName = jobName,
            Context = ("Origin", imageId, fileVersion)
        };
    }

    /// <summary>
    /// Builds the parameters for a preview file. The local path is filepath when given and
    /// otherwise preview.FileSource, and the preview itself becomes the Context read by the legacy
    /// preview job.
    /// </summary>
    public FileUploadParams UploadPreview(Guid dbrecordId, string userId, FilePreview preview, string? filepath = null, string? jobName = null)
    {
        return new FileUploadParams<FilePreview>
        {
            DBRecordId = dbrecordId,
            UserId = userId,
            FileName = filepath ?? preview.FileSource,
            UploadPath = $"preview/{preview.ClientId.ToString().ToLower()}/{preview.Id.ToString().ToLower()}/{preview.FileVersion}/{preview.FileIndex}/{preview.FileName.ToLower()}",
            JobName = jobName,
            Context = preview
        };
    }

    /// <summary>
    /// Returns the id of the last enqueued job, or hangfireJobId unchanged when uploadParams is
    /// empty. Every file is opened for its length here, so a missing file throws
    /// FileNotFoundException before any job is queued.
    /// </summary>
    public string UploadAll(IEnumerable<FileUploadParams> uploadParams, string? hangfireJobId = null)
    {

        // calculate total file size, for progress
        var fileLengths = uploadParams.Select(p => new FileInfo(p.FileName).Length).ToList();
        // totalBytes is the denominator of every progress percentage in the jobs queued below.
        var totalBytes = fileLengths.Sum();

        // Distinct().SingleOrDefault() gives Guid.Empty for an empty list. It throws
        // InvalidOperationException if the parameters name more than one record id, so a batch
        // must belong to a single upload record.
        var fileUploadId = uploadParams.Select(p => p.DBRecordId).Distinct().SingleOrDefault();

        if (fileUploadId != Guid.Empty)
        {
            var fileUpload = uploadDbService.GetRecord(fileUploadId);
            if (fileUpload != null)
            {
                fileUpload.FileSize = totalBytes;
                uploadDbService.UpdateRecord(fileUpload);
            }
        }

        // jobId is passed through each EnqueueOrContinue call and replaced by its result, so every
        // job is queued with the id of the job queued just before it.
        var jobId = hangfireJobId;
        // Running byte offset of the files already queued. Hangfire serializes the value it has at
        // each enqueue, so files of 300 and 700 bytes get offsets 0 and 300 against a total of
        // 1000.
        long loadedBytes = 0;

        // Zip pairs each parameter with the length measured above, in the same order.
        foreach (var (p, length) in uploadParams.Zip(fileLengths))
        {
            if (UseLegacyUpload)
            {
                // Call appropriate method based on the upload params context
                switch (p)
                {
                    // Tuple element names do not take part in type matching, so this case catches
                    // the FileUploadParams<(string, Guid, int)> built by the origin builder.
                    case FileUploadParams<(string context, Guid versionId, int originVersion)> originUpload:
                        // The storage file name is recovered as the last segment of UploadPath.
                        jobId = HangfireHelper.EnqueueOrContinue<ServerUpload>(jobId, _ => _.UploadOrigin(originUpload.JobName, originUpload.FileName, originUpload.DBRecordId, originUpload.UserId, Path.GetFileName(originUpload.UploadPath), originUpload.Context.versionId, originUpload.Context.originVersion, loadedBytes, totalBytes));
                        break;
                    case FileUploadParams<FilePreview> previewUpload:
                        // Guid.Parse runs here at enqueue time, so a FileId that is not a GUID
                        // throws before the job is queued.
                        jobId = HangfireHelper.EnqueueOrContinue<ServerUpload>(jobId, _ => _.UploadPreview(previewUpload.JobName, previewUpload.DBRecordId, previewUpload.UserId, previewUpload.FileName, previewUpload.Context.FileName, Guid.Parse(previewUpload.Context.FileId), previewUpload.Context.FileVersion, previewUpload.Context.FileIndex, loadedBytes, totalBytes));
                        break;
                    default:
                        // Any other context goes through the TUS job. Null is passed for the
                        // PerformContext, which Hangfire supplies when the job runs.
                        jobId = HangfireHelper.EnqueueOrContinue<ServerUpload>(jobId, _ => _.Upload(p, loadedBytes, totalBytes, null));
                        break;
                }

                // Check if origin was uploaded
                if (p is FileUploadParams<(string context, Guid versionId, int originVersion)> originCheck)
                    jobId = HangfireHelper.EnqueueOrContinue<ServerUpload>(jobId, _ => _.CheckIfOriginWasUploaded(originCheck.Context.versionId.ToString(), Path.GetFileName(originCheck.UploadPath), originCheck.DBRecordId, originCheck.UserId, originCheck.JobName));
            }
            else
            {
                // New upload method
                jobId = HangfireHelper.EnqueueOrContinue<ServerUpload>(jobId, _ => _.Upload(p, loadedBytes, totalBytes, null));

                // Check if origin was uploaded
                if (p is FileUploadParams<(string context, Guid versionId, int originVersion)> originCheck)
                    jobId = HangfireHelper.EnqueueOrContinue<ServerUpload>(jobId, _ => _.CheckIfOriginWasUploaded(originCheck.Context.versionId.ToString(), Path.GetFileName(p.UploadPath), originCheck.DBRecordId, originCheck.UserId, originCheck.JobName));
            }

            // Advanced only after this file's jobs are queued, so each job sees the bytes of the
            // files before it.
            loadedBytes += length;
        }

        return jobId;
    }

    /// <summary>
    /// Shortcut that queues a single file with no preceding job id.
    /// </summary>
    public string Upload(FileUploadParams uploadParams)
    {
        return UploadAll(new[] { uploadParams });
    }

    /// <summary>
    /// Replaces each character other than ASCII letters, digits, underscore, space, hyphen and dot
    /// with '-' and lowercases the result. For example, "Café (1).JPG" becomes "caf- -1-.jpg".
    /// </summary>
    public string ToStorageFilename(string filename)
        => new Regex("[^a-zA-Z0-9_ \\-\\.]").Replace(filename, "-").ToLower();


    /// <summary>
    /// Uploads <paramref name="uploadParams"/> with a resumable TUS upload, reporting progress.
    /// </summary>
    [AutomaticRetry(Attempts = 3, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    public async Task Upload(FileUploadParams uploadParams, long loadedBytes, long totalBytes, PerformContext ctx)
    {
        using var logScope = logger.BeginScope("user id: {userId} , file: {fileName} , upload to: {uploadPath}", uploadParams.UserId, uploadParams.FileName, uploadParams.UploadPath);
        logger.LogInformation("Start upload");
        try
        {
            // Wraps a TUS operation so its progress is reported against the whole batch. For
            // example, with loadedBytes 200, totalBytes 1000 and current 300, the record gets
            // (500/1000)*100 = 50.
            async Task<T> withProgress<T>(TusDotNetClient.TusOperation<T> uploadOp)
            {
                // A new handler is built per operation. It loads the upload record when called, so
                // later writes go to that loaded instance.
                Action<int> progress = GetProgressHandler(uploadParams.DBRecordId);
                uploadOp.Progressed += (current, total) => progress((int)((float)(current + loadedBytes) / totalBytes * 100));
                return await uploadOp;
            }

            var settings = new Settings(configuration)
            {
                user = new Model.User() { Id = uploadParams.UserId }
            };

            // With no stored refresh token the job returns and counts as succeeded, without
            // touching the upload record.
            var refreshToken = settings.Get("refresh_token");
            if (string.IsNullOrEmpty(refreshToken))
                return;

            var identityServerSection = configuration.GetSection("IdentityServer");
            var authority = identityServerSection.GetValue<string>("Authority");
            var clientId = identityServerSection.GetValue<string>("ClientId");
            var clientSecret = identityServerSection.GetValue<string>("ClientSecret");

            // useCached: false asks for a fresh token on every attempt.
            var accessToken = Auth.RefreshAccessToken(authority, clientId, clientSecret, refreshToken, useCached: false);

            if (accessToken == null)
            {
                // The refresh token is cleared before throwing. The Hangfire retry that follows
                // then takes the early return above.
                settings.Set("refresh_token", string.Empty);
                logger.LogWarning("Access token is null, cannot upload file: {fileName}", uploadParams.FileName);
                throw new Exception("Access token is null, cannot upload file");
            }

            // Creates the client through the factory under the TusClient type name as the client
            // name. It also enables checksums on sent chunks.
            var client = new TusClient(httpClientFactory.CreateClient(typeof(TusClient).FullName))
            {
                AdditionalHeaders = { { "Authorization", $"Bearer {accessToken}" } },
                SendChecksum = true
            };

            var fileInfo = new FileInfo(uploadParams.FileName);

            // Stored URLs are keyed by the local file path, which lets a retried job resume a
            // partly sent file.
            var uploadUrl = uploadStore.GetUploadUrl(uploadParams.FileName);
            if (string.IsNullOrEmpty(uploadUrl))
            {
                // The target URL is the company domain plus "/files", resolved against the
                // configured upload base URL. The name and destination path are sent as upload
                // metadata.
                var uploadResult = await withProgress(client.CreateWithUploadAsync($"{new Uri(new Uri(settings.CyriviaUploadUrl), configuration["CompanyDomain"] + "/files")}", fileInfo, UploadChunkSizeInMB,
                    ("name", fileInfo.Name),
                    ("uploadTo", uploadParams.UploadPath)
                ));

                // The URL is saved only when the first request did not finish the file, so an
                // interrupted continuation can resume from it.
                if (!uploadResult.IsComplete)
                {
                    uploadUrl = uploadResult.Url;
                    uploadStore.SaveUpload(uploadParams.FileName, uploadResult.Url, uploadParams.UserId);

                    await withProgress(client.UploadAsync(uploadResult));
                }
            }
            else
            {
                try
                {
                    // Resumes the stored upload from wherever the server reports it stopped.
                    await withProgress(client.UploadAsync(uploadUrl, fileInfo, UploadChunkSizeInMB));
                }
                catch (TusException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    logger.LogWarning("Upload url {Url} not found", uploadUrl);
                    // The stale URL is forgotten before rethrowing, so the next retry finds no
                    // stored URL and creates a new upload.
                    uploadStore.RemoveUpload(uploadUrl, uploadParams.UserId);
                    throw;
                }
            }

            // After success the stored URL is dropped so the same path starts fresh next time.
            uploadStore.RemoveUpload(uploadUrl, uploadParams.UserId);
            logger.LogInformation("Upload completed");
        }
        catch (Exception ex)
        {
            // Reads the retry limit from the attribute on the method Hangfire is running rather
            // than repeating the number here.
            var retryAttrs = ctx.BackgroundJob.Job.Method.GetCustomAttributes(typeof(AutomaticRetryAttribute), false);
            // Hangfire's retry filter counts runs in the RetryCount job parameter. With Attempts 3
            // the runs see 0, 1, 2 and 3, and only the fourth, final run marks the record failed.
            if (retryAttrs.FirstOrDefault() is AutomaticRetryAttribute retry &&
                ctx.GetJobParameter<int>("RetryCount") == retry.Attempts)
            {
                await UpdateStatus(uploadParams.DBRecordId, "FAILED", 100, uploadParams.UserId, $"Error happened during file upload {ex}");

                // Only jobs that carry a job name notify through the named pipe.
                if (uploadParams.JobName != null)
                {
                    NamedPipes.SendMessage($"ERROR! Error while syncing {uploadParams.JobName} to DraraRa. Collect your logs and contact support.");
                }
            }

            // Rethrowing keeps Hangfire's retry and failure handling in effect.
            logger.LogError(ex, "Error happened while uploading");
            throw;
        }
    }

    /// <summary>
    /// Returns a callback that writes PercentDone to the record loaded here. When the record is
    /// missing, the callback does nothing.
    /// </summary>
    private Action<int> GetProgressHandler(Guid uploadId)
    {
        var fileUpload = uploadDbService.GetRecord(uploadId);
        return fileUpload == null ? _ => { } : (int percent) =>
        {
            // Skipping unchanged percentages avoids a database write on each progress event that
            // rounds to the same value.
            if (fileUpload.PercentDone != percent)
            {
                fileUpload.PercentDone = percent;
                uploadDbService.UpdateRecord(fileUpload);
            }
        };
    }

    /// <summary>
    /// Synchronous work wrapped in a completed Task so the jobs can await it.
    /// </summary>
    public Task UpdateStatus(Guid uploadId, string status, int percent, string userId, string description)
    {
        var fileUpload = uploadDbService.GetRecord(uploadId);
        if (fileUpload != null)
        {
            // If Status is already Failed, Do not  Update
            if (fileUpload.Status == "FAILED")
                return Task.CompletedTask;

            // CompletedOn is stamped with the time of this call for every status written here,
            // FAILED included.
            fileUpload.CompletedOn = DateTime.UtcNow;
            fileUpload.Description = description;
            fileUpload.Status = status;
            fileUpload.PercentDone = percent;
        }
        // The record is saved here, after the fields are set.
        uploadDbService.UpdateRecord(fileUpload);

        // Called on every path that does not return early.
        uploadDbService.RemoveFinished(userId);

        return Task.CompletedTask;
    }

    // Method for uploading origin image
    [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    public async Task UploadOrigin(string? jobName, string absolutFilePath, Guid dbrecordId, string userId, string storageFileName, Guid imageId, int fileVersion = 1, long loadedBytes = 0, long totalBytes = 0)
    {
        // Legacy origin job. It posts the whole file as one multipart request, and its attribute
        // allows zero retries, so any failure is final for this job.
        var logCtx = $"user id: {userId} , file: {absolutFilePath} , image id: {imageId} ";
        logger.LogInformation("Starting ORIGIN upload : {ctx}", logCtx);
        try
        {
            var settings = new Settings(configuration)
            {
                user = new Model.User() { Id = userId }
            };

            // Same token handling as the TUS job. A missing refresh token ends the job quietly,
            // and a refresh that yields no token clears the refresh token and fails.
            var refreshToken = settings.Get("refresh_token");


            if (string.IsNullOrEmpty(refreshToken))
                return;

            var identityServerSection = configuration.GetSection("IdentityServer");
            var authority = identityServerSection.GetValue<string>("Authority");
            var clientId = identityServerSection.GetValue<string>("ClientId");
            var clientSecret = identityServerSection.GetValue<string>("ClientSecret");

            var accessToken = Auth.RefreshAccessToken(authority, clientId, clientSecret, refreshToken, useCached: false);

            if (accessToken == null)
            {
                settings.Set("refresh_token", string.Empty);
                logger.LogWarning("Access token is null, cannot upload file: {ctx}", logCtx);
                throw new Exception("Access token is null, cannot upload file");
            }

            // The stream stays open until the method exits, so its Length is still readable for
            // progress after the POST.
            using var fileStream = new FileStream(absolutFilePath, FileMode.Open, FileAccess.Read);

            using (var client = httpClientFactory.CreateClient())
            {
                // The one-hour timeout covers the whole single-request transfer.
                client.Timeout = TimeSpan.FromHours(1);
                client.DefaultRequestHeaders.Add("Authorization", $"Bearer {accessToken}");
                // The multipart part is named "file" and carries the sanitized base name of
                // storageFileName. This is the same sanitizing the existence check applies.
                using var content = new MultipartFormDataContent { { new StreamContent(fileStream), "file", ToStorageFilename(Path.GetFileName(storageFileName)) } };
                logger.LogInformation("Starting ORIGIN upload of the file with the size of {size} bytes: {ctx}", fileStream.Length, logCtx);
                // Version and image id go in the query string under the configured company domain.
                using var response = await client.PostAsync($"{settings.PAPIUrl}api/{configuration.GetValue<string>("CompanyDomain")}/Sync/UploadOrigin?imageId={imageId}&version={fileVersion}", content);

                // Only 200 counts as success. Any other status throws with the server's message,
                // which sends the job to the failure handling below.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    var message = await response.Content.ReadAsStringAsync();
                    throw new Exception($"Server responded with status {response.StatusCode} and message {message}");
                }
                var progressHandler = GetProgressHandler(dbrecordId);
                // Progress is written once, after the POST. For example, with loadedBytes 300, a
                // 700-byte file and totalBytes 1000, the record reaches 100.
                progressHandler((int)(((float)(loadedBytes + fileStream.Length) / totalBytes) * 100));
                logger.LogInformation("ORIGIN upload completed: {ctx}", logCtx);
            }

        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error happened while uploading ORIGIN : {ctx}", logCtx);

            if (jobName != null)
                NamedPipes.SendMessage($"ERROR! Error while syncing {jobName} to DraraRa. Collect your logs and contact support.");

            // Marks the record FAILED with the exception text. UpdateStatus leaves a record that
            // is already FAILED unchanged.
            await UpdateStatus(dbrecordId, "FAILED", 100, userId, $"Error happened during original file upload {ex}");

            // Rethrows so Hangfire records the job as failed, and with zero retries it is not run
            // again.
            throw ex;
        }
    }

    // Method for checking if origin file was uploaded to server successfully
    [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    public async Task CheckIfOriginWasUploaded(string imageId, string storageFileName, Guid dbrecordId, string userId, string? jobName)
    {
        // Queued after each origin upload to confirm that the server holds the file.
        var logCtx = "image id: " + imageId + " , file: " + storageFileName;
        try
        {
            // Waits one second before asking the server.
            await Task.Delay(1000);

            logger.LogInformation("Checking if origin file was uploaded successfully: {ctx}", logCtx);

            var settings = new Settings(configuration)
            {
                user = new Model.User() { Id = userId }
            };

            using var client = httpClientFactory.CreateClient();
            // The token steps match the upload jobs, so an empty refresh token also ends this
            // check without marking anything.
            var refreshToken = settings.Get("refresh_token");
            if (string.IsNullOrEmpty(refreshToken))
            {
                return;
            }

            var identityServerSection = configuration.GetSection("IdentityServer");
            var authority = identityServerSection.GetValue<string>("Authority");
            var clientId = identityServerSection.GetValue<string>("ClientId");
            var clientSecret = identityServerSection.GetValue<string>("ClientSecret");

            var accessToken = Auth.RefreshAccessToken(authority, clientId, clientSecret, refreshToken, useCached: false);

            if (accessToken == null)
            {
                settings.Set("refresh_token", string.Empty);
                logger.LogWarning("Cannot check upload status of origin file, access token is null: " + logCtx);
                throw new Exception("Access token is null, cannot upload file");
            }

            client.DefaultRequestHeaders.Add("Authorization", $"Bearer {accessToken}");
            // The file name is sanitized the same way as the origin job's multipart name, so both
            // calls refer to the same stored name.
            using (var checkFileResponse = await client.GetAsync($"{settings.PAPIUrl}api/{configuration.GetValue<string>("CompanyDomain")}/Sync/CheckIfOriginFileExists?imageId={imageId}&fileName={ToStorageFilename(Path.GetFileName(storageFileName))}"))
            {
                if (checkFileResponse.StatusCode != HttpStatusCode.OK)
                {
                    var message = await checkFileResponse.Content.ReadAsStringAsync();
                    throw new Exception($"Server responded with status {checkFileResponse.StatusCode} and message {message}");
                }

                try
                {
                    // Fails only when the body is non-empty JSON whose "exists" is not true. An
                    // empty body passes the check.
                    if (await checkFileResponse.Content.ReadAsStringAsync() is string checkResult && !string.IsNullOrEmpty(checkResult) && JsonConvert.DeserializeObject<dynamic>(checkResult)?.exists != true)
                    {
                        throw new Exception("File was not uploaded successfully");
                    }

                    logger.LogInformation("File was uploaded successfully. Check passed: {ctx}", logCtx);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error while checking if file was uploaded successfully: {ctx}", logCtx);
                    // Wraps the cause so the outer handler logs it and marks the record FAILED.
                    throw new Exception("Error while checking if file was uploaded successfully", ex);
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error happened while uploading ORIGIN : {ctx}", logCtx);

            if (jobName != null)
                NamedPipes.SendMessage($"ERROR! Error while syncing {jobName} to DraraRa. Try again or collect your logs and contact support.");

            // A failed check marks the whole upload record FAILED, even after the upload job
            // itself succeeded.
            await UpdateStatus(dbrecordId, "FAILED", 100, userId, $"Error happened during original file upload {ex}");

            throw ex;
        }
    }

    /// <summary>
    /// Legacy preview job. Like the origin job, it sends a single multipart POST with no retries.
    /// </summary>
    [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    public async Task UploadPreview(string? jobName, Guid dbrecordId, string userId, string fullFilePath, string filename, Guid fileId, int version, int index, long loadedBytes = 0, long totalBytes = 0)
    {
        // The log context names the preview index, because one image can have several preview
        // files.
        var logCtx = $"user id: {userId} , file: {filename} , image id: {fileId}, index: {index} ";
        logger.LogInformation("Starting PREVIEW upload: {ctx}", logCtx);

        try
        {
            var settings = new Settings(configuration)
            {
                user = new Model.User() { Id = userId }
            };
            // Missing refresh token: the job ends quietly, as in the other jobs.
            var refreshToken = settings.Get("refresh_token");
            if (string.IsNullOrEmpty(refreshToken))
                return;


            var identityServerSection = configuration.GetSection("IdentityServer");
            var authority = identityServerSection.GetValue<string>("Authority");
            var clientId = identityServerSection.GetValue<string>("ClientId");
            var clientSecret = identityServerSection.GetValue<string>("ClientSecret");

            var accessToken = Auth.RefreshAccessToken(authority, clientId, clientSecret, refreshToken, useCached: false);

            if (accessToken == null)
            {
                settings.Set("refresh_token", string.Empty);
                logger.LogWarning("Access token is null, cannot upload file: {ctx}", logCtx);
                throw new Exception("Access token is null, cannot upload file");
            }

            // The file is read from fullFilePath, while filename only supplies the multipart name
            // and the log context.
            using var fileStream = new FileStream(fullFilePath, FileMode.Open, FileAccess.Read);

            using (var client = httpClientFactory.CreateClient())
            {
                client.Timeout = TimeSpan.FromHours(1);
                client.DefaultRequestHeaders.Add("Authorization", $"Bearer {accessToken}");
                // Unlike the origin job, the part name is the base name of filename without
                // sanitizing.
                using var content = new MultipartFormDataContent { { new StreamContent(fileStream), "file", Path.GetFileName(filename) } };
                logger.LogInformation("Starting PREVIEW upload of the file with the size of {size} bytes: {ctx}", fileStream.Length, logCtx);
                // Image id, version and preview index are passed in the query string.
                using var response = await client.PostAsync($"{settings.PAPIUrl}api/{configuration.GetValue<string>("CompanyDomain")}/Sync/UploadPreview?imageId={fileId}&version={version}&previewIndex=+{index}", content);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    var message = await response.Content.ReadAsStringAsync();
                    throw new Exception($"Server responded with status {response.StatusCode} and message {message}");
                }
                var progressHandler = GetProgressHandler(dbrecordId);
                // Same calculation as the origin job. The record's percentage reaches the share of
                // bytes up to and including this preview.
                progressHandler((int)(((float)(loadedBytes + fileStream.Length) / totalBytes) * 100));
                logger.LogInformation("PREVIEW upload completed: {ctx}", logCtx);
            }

        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error happened while uploading PREVIEW : {ctx}", logCtx);

            if (jobName != null)
                NamedPipes.SendMessage($"ERROR! Error while syncing {jobName} to DraraRa. Collect your logs and contact support.");

            // Records the failure with its exception text unless the record is already FAILED.
            await this.UpdateStatus(dbrecordId, "FAILED", 100, userId, $"Error happened during preview file upload {ex}");

            throw ex;
        }
    }

    #endregion
}
