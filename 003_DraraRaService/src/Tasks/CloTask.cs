/*
 * Runs two Hangfire background jobs that gather a 3D development's turntable images and GLB files
 * from a Turntable folder beside a source file, stage them in a per-run working folder, and queue
 * their upload. UploadCloTurntable zips the colorway images, converts the zip into previews
 * through ConvertFile, tags front, side and back views, and chains a CallbackTurntable job that
 * carries the previews grouped by colorway. UploadCloViseTurntable instead follows a colorway list
 * in cloMetadata, writes a .bpmetadata sidecar beside each copied image and GLB, writes
 * params.json, and chains a headless render call on the uploaded tmp/headless folder. Both report
 * progress through UpdateStatus on the upload record and send user messages over NamedPipes. Both
 * also attach status, working-folder cleanup and optional source deletion to the last job as
 * continuations.
 */
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using DraraRa.Service.Services;
using DraraRa.Service.Services.Communication;
using Hangfire;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Cyrivia.Core.Domain.Storage;
using Cyrivia.Core.FileProcessor;
using JsonConvert = Newtonsoft.Json.JsonConvert;

namespace DraraRa.Service.Tasks;

/// <summary>
/// Holds the services that both upload jobs share; UpdateStatus is also scheduled on CloTask itself
/// as a Hangfire continuation.
/// </summary>
public class CloTask
{
    private readonly ProfileLookupService _companyLookup;
    private readonly IConfiguration _configuration;
    private readonly ILogger<Program> _logger;
    private readonly UploadDbService _uploadDbService;
    private readonly ServerUpload uploadService;

    public CloTask(UploadDbService uploadDbService, IConfiguration configuration,
        ProfileLookupService companyLookup, ILogger<Program> logger, ServerUpload uploadService)
    {
        _uploadDbService = uploadDbService;
        _configuration = configuration;
        _companyLookup = companyLookup;
        _logger = logger;
        this.uploadService = uploadService;
    }

    /// <summary>
    /// Replaces every character other than ASCII letters, digits, underscore, space, hyphen and dot
    /// with a hyphen, then lowercases, giving the name used in storage paths: "My File(1).zprj"
    /// becomes "my file-1-.zprj". Spaces are kept, and non-ASCII letters also become hyphens.
    /// </summary>
    public string ToStorageFilename(string filename)
    {
        return new Regex(@"[^a-zA-Z0-9_ \-\.]").Replace(filename, "-").ToLower();
    }

    /// <summary>
    /// Resolves both paths to absolute form and checks that path starts with baseDir plus one
    /// trailing separator, ignoring case. The added separator stops a sibling such as
    /// /x/TurntableOld/a.png from matching base /x/Turntable. GetFullPath collapses ".." first, so
    /// /x/Turntable/../secret.png fails. The base folder itself does not count as within.
    /// </summary>
    private static bool IsWithin(string baseDir, string path)
    {
        var basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs Save.ConvertFileLocal on a local file, writing into outputDir, with an origin of
    /// storage/{companyId}/{fileId}/{fileVersion}/{sanitized file name}. It returns the previews as
    /// a list, or null when the conversion returns null, together with the file name reported
    /// through the out parameter.
    /// </summary>
    public (List<FilePreview>, string) ConvertFile(string userId, Guid fileId, Guid companyId, string file, string outputDir, int fileVersion) {
        var save = new Save(null, companyId);
        var previews = save.ConvertFileLocal(file, outputDir, fileId, fileVersion, out var filename, out _, container: "preview", origin: $"storage/{companyId}/{fileId}/{fileVersion}/{ToStorageFilename(Path.GetFileName(file))}");
        var originFile = previews?.FirstOrDefault(x => x.FileIndex == 0);
        var previewsList = previews?.ToList();
        return (previewsList, filename);
    }

    /// <summary>
    /// Stores status, percent and description on the upload record and stamps CompletedOn with the
    /// current UTC time on every accepted call. A record already marked FAILED is left untouched,
    /// so a later progress or DELETING update cannot overwrite a failure. There is no await inside,
    /// so all work is done before the returned task completes.
    /// </summary>
    public async Task UpdateStatus(Guid uploadId, string status, int percent, string userId, string description)
    {
        var record = _uploadDbService.GetRecord(uploadId);

        if (record != null)
        {
            //if some other process failed dont set the percentage anymore
            if (record.Status == "FAILED") return;
            record.CompletedOn = DateTime.UtcNow;
            record.Description = description;
            record.Status = status;
            record.PercentDone = percent;
        }

        _uploadDbService.UpdateRecord(record);
        // RemoveFinished runs for the user after each saved update; the early return for a FAILED
        // record skips it.
        _uploadDbService.RemoveFinished(userId);
    }

    /// <summary>
    /// With zero attempts Hangfire does not retry a failed run, and the exception rethrown by the
    /// catch block leaves the job in the Failed state.
    /// </summary>
    [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    public async Task UploadCloTurntable(Guid dbrecordId, string userId, string filePath, string masterFolder, string headerId, bool notifyFrontend = false, TimeSpan? deleteIn = null, bool deleteSourceFileDir = false, Dictionary<string, string> additionalMetadata = null)
    {
        var context = $"user:{userId}, file: {filePath}, master folder: {masterFolder}, header id: {headerId}";
        _logger.LogInformation("Starting 3d Development sync for {ctx}", context);
        // The start message goes straight over NamedPipes, while the success or error message for
        // the outcome is sent by Hangfire jobs chained below.
        NamedPipes.SendMessage("Starting 3D development sync to DraraRa. You will be notified when it's completed!");

        try
        {
            var file = Path.GetFileName(filePath);
            var fileName = Path.GetFileNameWithoutExtension(file).Trim();
            var companyDomain = _configuration.GetValue<string>("CompanyDomain");
            // Guid.Parse throws if the looked-up company Id is not a GUID; that lands in the catch
            // block and marks the record FAILED.
            var companyId = Guid.Parse(_companyLookup.GetCompany(userId, companyDomain).Id);

            var settings = new Settings(_configuration)
            {
                user = new DraraRa.Service.Model.User
                {
                    Id = userId
                }
            };

            // The user info fetched here is passed unchanged to CallbackTurntable.
            var user = new DraraRaApiService(_configuration, _logger).UserInfo(userId);
            var fileId = Guid.NewGuid();
            var workingPath = Path.Combine(settings.TempDir, ".convert", userId, headerId + "_" + dbrecordId);

            // The working folder is keyed by user, header and this run's record, so another run
            // for the same header keeps its own previews and zip.
            if (Directory.Exists(workingPath))
                Directory.Delete(workingPath, true);

            // Creating workingPath/previews also creates workingPath, which holds the zip and the
            // conversion output.
            Directory.CreateDirectory(Path.Combine(workingPath, "previews"));
            await UpdateStatus(dbrecordId, "UPLOADING", 1, userId, "Processing files locally");

            // Optional JSON object of string values kept in a .config folder beside the source
            // file; when it is absent, metadata starts empty.
            var additionalMeta = Path.Combine(Path.GetDirectoryName(filePath), ".config", "additional.meta");
            var fileMetadata = File.Exists(additionalMeta)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(additionalMeta))
                : new Dictionary<string, string>();

            // Arguments only fill in keys the file lacks, so for a key present in both, the
            // additional.meta value is kept: file {a:1} plus argument {a:2, b:3} gives {a:1, b:3}.
            // A null additionalMetadata adds nothing.
            foreach (var key in (additionalMetadata??new Dictionary<string, string>()).Keys)
            {
                if (!fileMetadata.Keys.Contains(key))
                {
                    fileMetadata[key] = additionalMetadata[key];
                }
            }

            // Maps a colorway name to its previews; zip previews and GLB previews for the same
            // colorway share one list, and this map is what CallbackTurntable receives.
            var payload = new Dictionary<string, List<FilePreview>>();
            _logger.LogInformation("Looking if turntable exists first .For {ctx}", context);
            // The working folder was recreated empty above, so this zip exists later only if
            // images were found in this run.
            var tempZip = Path.Combine(workingPath, "__turntable.zip");
            var ttPath = Path.Combine(Path.GetDirectoryName(filePath), "Turntable");
            var glbPreviews = new List<FilePreview>();
            // The whole Turntable tree is searched for .png, .jpg or .glb with a case-insensitive
            // suffix test. The branches below then act only on files directly inside each
            // first-level subfolder, whose name serves as the colorway.
            if (Directory.Exists(ttPath) && Directory.GetFiles(ttPath, "*.*", SearchOption.AllDirectories).Where(s =>
                    s.ToLower().EndsWith(".png") || s.ToLower().EndsWith(".jpg") ||
                    s.ToLower().EndsWith(".glb")).Any())
            {
                if (Directory.GetFiles(ttPath, "*.*", SearchOption.AllDirectories).Where(s =>
                        s.ToLower().EndsWith(".png") || s.ToLower().EndsWith(".jpg")).Any())
                {
                    // A using declaration disposes the archive when this if block ends, which
                    // finishes the zip file before ConvertFile reads it below. FileMode.Create
                    // replaces any existing file.
                    using var archive = new System.IO.Compression.ZipArchive(File.Open(tempZip, FileMode.Create, FileAccess.ReadWrite),
                        System.IO.Compression.ZipArchiveMode.Create);
                    foreach (var folder in Directory.GetDirectories(ttPath))
                    {
                        var files = Directory.GetFiles(folder, "*.*", SearchOption.TopDirectoryOnly).Where(file =>
                            file.ToLower().EndsWith(".jpg") || file.ToLower().EndsWith(".png"));
                        foreach (var image in files)
                        {
                            // Entries are named colorwayFolder/imageName, so the zip keeps each
                            // image grouped under its colorway folder.
                            var path = $"{new DirectoryInfo(folder).Name}/{Path.GetFileName(image)}";
                            _logger?.LogInformation("Adding {entry} to colorways zip", path);
                            // The image is opened for reading only and shared for writing, so a
                            // file held open elsewhere is still read.
                            using var fileStreamInput = new FileStream(image, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                            using var zipStream = archive.CreateEntry(path).Open();
                            fileStreamInput.CopyTo(zipStream);
                            zipStream.Close();
                        }
                    }
                }

                if (Directory.GetFiles(ttPath, "*.*", SearchOption.AllDirectories).Where(s =>
                        s.ToLower().EndsWith(".glb")).Any())
                {
                    foreach (var folder in Directory.GetDirectories(ttPath))
                    {
                        var files = Directory.GetFiles(folder, "*.*", SearchOption.TopDirectoryOnly).Where(file =>
                            file.ToLower().EndsWith(".glb"));
                        foreach (var glbFile in files)
                        {
                            // Each GLB gets its own id and an origin under that id at version 1.
                            // FileSource holds the local path for now, and the upload loop below
                            // reads it before replacing it.
                            var glbFileId = Guid.NewGuid();
                            glbPreviews.Add(new FilePreview
                            {
                                Id = glbFileId,
                                ClientId = companyId,
                                Container = "preview",
                                FileName = Path.GetFileName(glbFile),
                                FileSource = glbFile,
                                FileVersion = 1,
                                Origin = $"storage/{companyId}/{glbFileId}/1/{ToStorageFilename(Path.GetFileName(glbFile))}",
                                Metadata = new Dictionary<string, string>
                                {
                                    { "colorway", new DirectoryInfo(folder).Name },
                                    { "turntable", "glb" }
                                },
                                FileLength = (int)new FileInfo(glbFile).Length,
                                Total = 1,
                                FileIndex = 0
                            });
                        }
                    }
                }
            }
            else
                _logger.LogInformation("Turntable is not found.For {ctx}", context);

            string jobId = null;
            var taskList = new Queue<FileUploadParams>();
            // With no zip and no GLBs, nothing is uploaded and no callback is scheduled; the user
            // is told through a queued error message instead.
            if (!File.Exists(tempZip) && glbPreviews.Count == 0)
            {
                jobId = BackgroundJob.Enqueue(() => NamedPipes.SendMessage(
                    "ERROR! Turntable files or GLBs are not found in the folder."));
            }
            else
            {
                // In this branch the source file is queued first as an origin under originId,
                // version 1; the zip previews and GLBs later point their FileSource at this
                // upload.
                var originId = Guid.NewGuid();
                taskList.Enqueue(uploadService.UploadOrigin(dbrecordId, userId,
                    filePath, originId, 1));

                if (File.Exists(tempZip))
                {
                    //convert the zip file

                    var ttId = Guid.NewGuid();
                    // The zip is converted into turntable previews under previews/turntable; a
                    // null result becomes an empty list, so the loops below then do nothing.
                    var ttPreviews = ConvertFile(userId, ttId, companyId, tempZip,
                        Path.Combine(workingPath, "previews", "turntable"), 1).Item1 ?? new List<FilePreview>();
                    foreach (var ttPreview in ttPreviews)
                    {
                        // Each preview's Origin is pointed at the zip upload under ttId;
                        // "__turntable.zip" already matches ToStorageFilename, so the name is used
                        // directly.
                        ttPreview.Origin = $"storage/{companyId}/{ttId}/1/{Path.GetFileName(tempZip)}";
                        // Metadata colorway could be null if there's no turntable colorway found.
                        var colorway = ttPreview.Metadata?.ContainsKey("colorway") == true ? ttPreview.Metadata["colorway"] : "";
                        // Previews without a colorway are left out of payload, so they are neither
                        // queued as previews nor sent to the callback, though the pass below still
                        // edits them.
                        if (!string.IsNullOrEmpty(colorway))
                        {
                            if (!payload.ContainsKey(colorway))
                            {
                                payload[colorway] = new List<FilePreview>();
                            }

                            payload[colorway].Add(ttPreview);
                        }
                    }

                    // Entries are queued in the order source file, zip, previews grouped by
                    // colorway, then GLBs.
                    taskList.Enqueue(uploadService.UploadOrigin(dbrecordId, userId,
                        tempZip, ttId, 1));
                    foreach (var colorway in payload.Keys)
                    {
                        foreach (var ttPreview in payload[colorway])
                        {
                            taskList.Enqueue(uploadService.UploadPreview(dbrecordId, userId,
                                ttPreview));
                        }
                    }

                    // This second pass runs after the previews were queued and rewrites them for
                    // the callback: it drops any overrideFileSource entry, points FileSource at
                    // the source file upload and assigns Front, Side or Back.
                    foreach (var ttPreview in ttPreviews)
                    {
                        if (ttPreview.Metadata?.ContainsKey("overrideFileSource") == true)
                        {
                            ttPreview.Metadata.Remove("overrideFileSource");
                        }

                        ttPreview.FileSource = $"storage/{companyId}/{originId}/1/{ToStorageFilename(Path.GetFileName(filePath))}";

                        // This indexes Metadata["colorway"] directly, so every preview from the
                        // zip conversion must carry a colorway key here or this throws. The
                        // matches keep ttPreviews order, and sideIndex/backIndex below index into this
                        // array, not into FileIndex values.
                        var colorwayPreviews = ttPreviews.Where(a => a.Metadata["colorway"]==ttPreview.Metadata["colorway"]).ToArray();
                        // The preview with the lowest FileIndex in its colorway is the front; with
                        // FileIndex values 0 to 9, index 0 becomes Front.
                        if (ttPreview.FileIndex == colorwayPreviews.Min(a=>a.FileIndex))
                        {
                            ttPreview.Metadata["side"] = "Front";
                        }

                        // With exactly 4 previews, sideIndex is 1 and backIndex is 2. With 5 to 7,
                        // sideIndex stays 1 and backIndex is 2 or 3. Colorways with fewer than 4
                        // previews get only Front.
                        if (colorwayPreviews.Count() >= 4)
                        {
                            // The division is done on integers before the cast, so Math.Ceiling
                            // receives a whole number. With 10 images in a colorway, sideIndex is 10/4
                            // = 2 and backIndex is 10/2 = 5, both positions within that colorway's
                            // preview array.
                            var sideIndex = (int) Math.Ceiling((double) (colorwayPreviews.Count() / 4));
                            var backIndex = (int) Math.Ceiling((double) (colorwayPreviews.Count() / 2));
                            if (ttPreview.FileIndex == colorwayPreviews[sideIndex].FileIndex)
                            {
                                ttPreview.Metadata["side"] = "Side";
                            }

                            if (ttPreview.FileIndex == colorwayPreviews[backIndex].FileIndex)
                            {
                                ttPreview.Metadata["side"] = "Back";
                            }
                        }
                    }
                }

                if (glbPreviews.Count > 0)
                {
                    foreach (var glb in glbPreviews)
                    {
                        // UploadOrigin reads the GLB's local path here, before FileSource is
                        // overwritten two lines down, so this order must be kept.
                        taskList.Enqueue(uploadService.UploadOrigin(dbrecordId, userId,
                            glb.FileSource, glb.Id, 1));
                        taskList.Enqueue(uploadService.UploadPreview(dbrecordId, userId,
                            glb));
                        // After queuing, FileSource is repointed at the source file upload,
                        // matching what the zip previews carry.
                        glb.FileSource = $"storage/{companyId}/{originId}/1/{ToStorageFilename(Path.GetFileName(filePath))}";

                        // Metadata colorway could be null if there's no turntable colorway found.
                        var colorway = glb.Metadata?.ContainsKey("colorway") == true ? glb.Metadata["colorway"] : "";
                        if (!string.IsNullOrEmpty(colorway))
                        {
                            if (!payload.ContainsKey(colorway))
                            {
                                payload[colorway] = new List<FilePreview>();
                            }

                            payload[colorway].Add(glb);
                        }
                    }
                }

                // UploadAll returns the job id that the callback continuation waits on.
                jobId = uploadService.UploadAll(taskList);

                // Hangfire serializes a continuation's arguments when it is created, so payload
                // must be complete here; every Origin, FileSource and side change above happens
                // before this line. jobId now names the callback job, so the success message and
                // cleanup wait for it rather than for the uploads.
                jobId = BackgroundJob.ContinueJobWith<SyncToCloudTask>(jobId,
                    x => x.CallbackTurntable(dbrecordId, masterFolder, companyId.ToString(), payload,
                        headerId, user, true, fileMetadata));
                BackgroundJob.ContinueJobWith(jobId, () =>
                    NamedPipes.SendMessage("SUCCESS! Successfully synced 3D Development with DraraRa."));
            }

            // Cleanup and the status update hang off jobId. On the no-turntable path that is
            // the error message job, so the working folder is still removed.
            BackgroundJob.ContinueJobWith<CloTask>(jobId, _ => UpdateStatus(dbrecordId, "DELETING", 100, userId, "Cleaning up temporary files"));
            // Status, folder cleanup and optional deletion are sibling continuations of the same
            // job, so none waits for another.
            BackgroundJob.ContinueJobWith<JanitorTask>(jobId, _ => _.TryToDeleteOrQueueForLaterIfFailed(workingPath, userId));
            // When deleteIn is set, DeleteIn receives that delay together with the source folder
            // (deleteSourceFileDir) or just the source file.
            if(deleteIn != null)
                BackgroundJob.ContinueJobWith<SyncToCloudTask>(jobId, _ => _.DeleteIn(deleteSourceFileDir ? Path.GetDirectoryName(filePath) : filePath, deleteIn.Value, userId));

        }
        catch (Exception e)
        {
            // Only failures while this method runs land here; chained jobs run later and do not
            // reach this block.
            _logger.LogError(e, "Sync 3d Development failed with exception user:{user}, file: {path}, master folder: {mf}, header id: {headerid}",
                userId, filePath, masterFolder, headerId);
            NamedPipes.SendMessage("ERROR! Error while syncing 3D development to DraraRa. Collect your logs and contact support.");
            // Setting FAILED makes later UpdateStatus calls for this record return without
            // changes, and rethrowing fails the Hangfire job.
            await UpdateStatus(dbrecordId, "FAILED", 100, userId, e.ToString());
            throw e;
        }
    }

    /// <summary>
    /// Stages the source file and the images and GLBs listed in cloMetadata under
    /// workingPath/turntable/{previewId}, each paired with a remote path under
    /// tmp/headless/{unixTimestamp}/. It then uploads them with params.json and starts a headless
    /// render on that folder. When cloMetadata is null or empty, the source is copied and the
    /// status set to UPLOADING, but no uploads or follow-up jobs are scheduled.
    /// </summary>
    [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    public async Task UploadCloViseTurntable(Guid dbrecordId, string userId, string filePath, string masterFolder,
        Dictionary<string, string> inputJson, string cloMetadata, bool notifyFrontend = false, TimeSpan? deleteIn = null, bool deleteSourceFileDir = false)
    {
        // inputJson must contain headerId; this lookup sits outside the try, so a missing key
        // throws before any status is written.
        var headerId = inputJson["headerId"];
        var context =
            "user:" + userId + ", file: " + filePath + ", master folder: " + masterFolder + ", header id: " + headerId;
        _logger.LogInformation("Starting CLO VISE 3d Development sync for {ctx}", context);
        NamedPipes.SendMessage("Starting CLO VISE 3D development sync to DraraRa. You will be notified when it's completed!");


        try
        {
            var file = Path.GetFileName(filePath);
            var companyDomain = _configuration.GetValue<string>("CompanyDomain");
            var companyId = Guid.Parse(_companyLookup.GetCompany(userId, companyDomain).Id);

            var settings = new Settings(_configuration)
            {
                user = new DraraRa.Service.Model.User
                {
                    Id = userId
                }
            };

            var user = new DraraRaApiService(_configuration, _logger).UserInfo(userId);
            // Seconds since the Unix epoch in UTC; it names the remote tmp/headless folder shared
            // by every upload of this run and by the render call.
            long unixTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var additionalMeta = Path.Combine(Path.GetDirectoryName(filePath), ".config", "additional.meta");
            var fileMetadata = File.Exists(additionalMeta)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(additionalMeta))
                : new Dictionary<string, string>();
            // Layout: turntable/{previewId}/preview holds copied images and sidecars,
            // turntable/{previewId}/storage holds the source copy and GLBs, and params.json sits
            // at workingPath itself.
            var workingPath = Path.Combine(settings.TempDir, ".convert", userId, headerId + "_" + dbrecordId);
            var previewId = Guid.NewGuid();
            var ttPath = Path.Combine(workingPath, "turntable", previewId.ToString());
            var previewPath = Path.Combine(ttPath, "preview");
            var storagePath = Path.Combine(ttPath, "storage");
            if (Directory.Exists(workingPath))
                Directory.Delete(workingPath, true);
            Directory.CreateDirectory(previewPath);
            Directory.CreateDirectory(storagePath);

            var fileName = ToStorageFilename(file);
            var sourcePath = Path.Combine(storagePath, fileName);
            // File.Copy does not overwrite, which relies on the working folder having just been
            // recreated empty.
            File.Copy(filePath, sourcePath);

            await UpdateStatus(dbrecordId, "UPLOADING", 1, userId, "Processing files locally");
            var fileUploads = new List<ValueTuple<string, string>>();
            if (!String.IsNullOrEmpty(cloMetadata))
            {
                try
                {
                    // Parsed dynamically. The code reads a colorways array whose items have name,
                    // folderpath, images (a string array) and 3dViewableFile, plus top-level
                    // newVersion and versionName.
                    dynamic cloJson = JsonConvert.DeserializeObject(cloMetadata);
                    // The source copy is queued first; it shares previewId and fileName with the
                    // FileSource parameter set below.
                    fileUploads.Add((sourcePath, $"tmp/headless/{unixTimestamp}/turntable/{previewId}" + $"/storage/{fileName}"));
                    foreach (var colorway in cloJson.colorways)
                    {
                        string name = (string)colorway.name;
                        string folderpath = (string)colorway.folderpath;
                        var images = ((JArray)colorway.images).Select(x => (string)x).ToList();
                        // The key starts with a digit, so it is read through the indexer rather
                        // than as a dynamic member.
                        string viewableFile = (string)colorway["3dViewableFile"];
                        
                        //we have the turntables, now add the preview files, along with the metadata files
                        for (var imageIndex = 0; imageIndex < images.Count; imageIndex++)
                        {
                            var originFile = Path.Combine(Path.GetDirectoryName(filePath), "Turntable", folderpath, images[imageIndex]);
                            // Preview names combine the zero-padded position, the sanitized
                            // folderpath and the original extension: image 3 of folder "Colorway
                            // 1" named a.PNG becomes "0003_colorway 1.PNG". The remote path has no
                            // colorway folder, so this name is what keeps colorways apart there.
                            var previewFile = $"{imageIndex.ToString().PadLeft(4, '0')}_{ToStorageFilename(folderpath)}{Path.GetExtension(originFile)}";
                            var outputFile = Path.Combine(previewPath, folderpath, previewFile);
                            // Both paths must stay inside their base folders, so names from
                            // cloMetadata containing ".." or absolute paths are skipped rather
                            // than read or written. Missing images are skipped too, but imageIndex still
                            // advances, so side indexes follow the image list.
                            if (IsWithin(Path.Combine(Path.GetDirectoryName(filePath), "Turntable"), originFile) &&
                                IsWithin(previewPath, outputFile) && File.Exists(originFile))
                            {
                                //copy it to the output folder so we can generate metadata files 
                                if (!Directory.Exists(Path.GetDirectoryName(outputFile)))
                                {
                                    Directory.CreateDirectory(Path.GetDirectoryName(outputFile));
                                }
                                File.Copy(originFile, outputFile);

                                //create a metadata file for the file
                                var metadata = new Dictionary<string, string>
                                {
                                    {"turntable", "generic"},
                                    {"colorway", name}
                                };
                                if (imageIndex == 0)
                                {
                                    //front image, index 0
                                    metadata["side"] = "Front";
                                }
                                else if (images.Count >= 4)
                                {
                                    // The division is done on integers before the cast, so
                                    // Math.Ceiling receives a whole number. With 10 images, sideIndex
                                    // is 2 and backIndex is 5, so image 2 is tagged "Side" and image 5
                                    // "Back". With fewer than 4 images, only index 0 gets a side.
                                    int sideIndex = (int)(Math.Ceiling((double)(images.Count / 4)));
                                    int backIndex = (int)(Math.Ceiling((double)(images.Count / 2)));
                                    if (imageIndex == sideIndex)
                                    {
                                        metadata["side"] = "Side";
                                    }

                                    if (imageIndex == backIndex)
                                    {
                                        metadata["side"] = "Back";
                                    }
                                }

                                // The sidecar is JSON with the copied file's size and the metadata
                                // map, for example
                                // {"fileSizeInBytes":1024,"metadata":{"turntable":"generic","colorway":"Red","side":"Front"}}.
                                var bpMetadata = new
                                {
                                    fileSizeInBytes = new FileInfo(outputFile).Length,
                                    metadata = metadata,
                                };

                                File.WriteAllText(outputFile + ".bpmetadata",
                                    Newtonsoft.Json.JsonConvert.SerializeObject(bpMetadata));

                                // Each image and its sidecar go to the same remote preview folder,
                                // the sidecar named after the image plus .bpmetadata.
                                fileUploads.Add((outputFile, $"tmp/headless/{unixTimestamp}/turntable/{previewId}" + $"/preview/{previewFile}"));
                                fileUploads.Add((outputFile + ".bpmetadata", $"tmp/headless/{unixTimestamp}/turntable/{previewId}" + $"/preview/{previewFile}.bpmetadata"));
                            }
                        }
                        //end add preview and metadata files
                        
                        //add 3d viewable file if it exists
                        if (!string.IsNullOrEmpty(viewableFile))
                        {
                            // The GLB is copied to storage/{folderpath} under a sanitized name and
                            // gets a fresh glbId of its own.
                            var originFile = Path.Combine(Path.GetDirectoryName(filePath), "Turntable", folderpath, viewableFile);
                            string glbFileName = ToStorageFilename(viewableFile);
                            var outputFile = Path.Combine(storagePath, folderpath, glbFileName);
                            if (IsWithin(Path.Combine(Path.GetDirectoryName(filePath), "Turntable"), originFile) &&
                                IsWithin(storagePath, outputFile) && File.Exists(originFile))
                            {
                                if (!Directory.Exists(Path.GetDirectoryName(outputFile)))
                                {
                                    Directory.CreateDirectory(Path.GetDirectoryName(outputFile));
                                }
                                File.Copy(originFile, outputFile);
                                var metadata = new Dictionary<string, string>
                                {
                                    { "colorway", name },
                                    { "turntable", "glb" }
                                };
                                var bpMetadata = new
                                {
                                    fileSizeInBytes = new FileInfo(outputFile).Length,
                                    metadata = metadata,
                                };
                                File.WriteAllText(outputFile + ".bpmetadata", Newtonsoft.Json.JsonConvert.SerializeObject(bpMetadata));
                                var glbId = Guid.NewGuid();
                                // The same GLB is queued twice, under glb/{glbId}/preview and
                                // glb/{glbId}/storage, with its sidecar only beside the preview
                                // copy.
                                fileUploads.Add((outputFile, $"tmp/headless/{unixTimestamp}/glb/{glbId}" + $"/preview/{glbFileName}"));
                                fileUploads.Add((outputFile, $"tmp/headless/{unixTimestamp}/glb/{glbId}" + $"/storage/{glbFileName}"));
                                fileUploads.Add((outputFile + ".bpmetadata",$"tmp/headless/{unixTimestamp}/glb/{glbId}" + $"/preview/{glbFileName}.bpmetadata"));
                            }
                        }
                    }

                    // The wizard colorway list keeps cloMetadata order as index and uses the
                    // colorway name for id, name and label, including colorways whose files were
                    // all skipped.
                    var colorways = ((IEnumerable<object>)cloJson.colorways)
                        .Select((colorway, index) => new
                        {
                            index = index,
                            id = (string)((dynamic)colorway).name,
                            name = (string)((dynamic)colorway).name,
                            label = (string)((dynamic)colorway).name
                        }).ToList();
                    
                    //turntable colorways and metadata are now setup, so initiate the callback vars 
                    var parameters = new Dictionary<string, string>();
                    parameters.Add("CompanyId", companyId.ToString());
                    parameters.Add("UserId", userId);
                    parameters.Add("User", Newtonsoft.Json.JsonConvert.SerializeObject(user));
                    parameters.Add("FileSource", $"storage/{companyId}/{previewId}/1/{fileName}");
                    // The callback URL is PAPIUrl followed by
                    // api/{CompanyDomain}/style/RenderVstitcherCallback with notify and
                    // failOnError set. PAPIUrl is concatenated as is, so it must end with a slash.
                    parameters.Add("Callback", settings.PAPIUrl + "api/" + _configuration.GetValue<string>("CompanyDomain") + "/style/RenderVstitcherCallback?notify=true&failOnError=true");       
                    // newVersion and versionName are read through dynamic ToString calls, so a
                    // missing property throws here and reaches the catch blocks.
                    parameters.Add("createNewVersion", cloJson.newVersion.ToString());
                    parameters.Add("wizardParams", Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        versionName= cloJson.versionName.ToString(), 
                        colorways= colorways
                    }));
                    // inputJson entries fill in only keys not set above, so an inputJson key equal
                    // to a fixed parameter is ignored; headerId and any other extra keys pass
                    // through.
                    foreach (var kvp in inputJson)
                    {
                        if (!parameters.ContainsKey(kvp.Key))
                        {
                            parameters[kvp.Key] = kvp.Value;
                        }
                    }
                    // params.json is written and queued after all staged files.
                    File.WriteAllText(Path.Combine(workingPath, "params.json"), JsonConvert.SerializeObject(parameters));
                    fileUploads
                        .Add((Path.Combine(workingPath, "params.json"), $"tmp/headless/{unixTimestamp}/params.json"));

                    // Each staged pair becomes one FileUploadParams carrying the record id, user,
                    // local path and remote path; UploadAll returns the job id that the render
                    // call waits on.
                    var jobId = uploadService.UploadAll(fileUploads.Select(f => new FileUploadParams
                    {
                        DBRecordId = dbrecordId,
                        UserId = userId,
                        FileName = f.Item1,
                        UploadPath = f.Item2
                    }));

                    // The render is started on the tmp/headless/{unixTimestamp}/ prefix that holds
                    // params.json and all staged files. Its job id replaces jobId, so the messages
                    // and cleanup wait for the render call.
                    jobId = BackgroundJob.ContinueJobWith<Services.OffloadService>(jobId,
                        x => x.CallHeadlessCyrivia(string.Format("tmp/headless/{0}/", unixTimestamp), "render", "CLO VISE 3D style render", userId));

                    BackgroundJob.ContinueJobWith(jobId, () =>
                        NamedPipes.SendMessage("SUCCESS! Successfully synced CLO VISE 3D Development with DraraRa."));


                    // As in UploadCloTurntable, status, cleanup of workingPath and optional source
                    // deletion are sibling continuations of the render job.
                    BackgroundJob.ContinueJobWith<CloTask>(jobId, _ => UpdateStatus(dbrecordId, "DELETING", 100, userId, "Cleaning up temporary files"));
                    BackgroundJob.ContinueJobWith<JanitorTask>(jobId, _ => _.TryToDeleteOrQueueForLaterIfFailed(workingPath, userId));
                    if(deleteIn != null)
                        BackgroundJob.ContinueJobWith<SyncToCloudTask>(jobId, _ => _.DeleteIn(deleteSourceFileDir ? Path.GetDirectoryName(filePath) : filePath, deleteIn.Value, userId));
                }
                catch (Exception e)
                {
                    // A processing error is logged here and rethrown to the outer catch, which
                    // logs it again, sends a second error message and marks the record FAILED.
                    _logger.LogError(e, "Error processing files : {ctx}", context);
                    NamedPipes.SendMessage("ERROR! Error while processing CLO VISE 3D files. Collect your logs and contact support.");
                    throw;
                }
            }

        }
        catch (Exception e)
        {
            _logger.LogError(e, "Sync CLO VISE 3d Development failed with exception user:{user}, file: {path}, master folder: {mf}, header id: {headerid}",
                userId, filePath, masterFolder, headerId);
            NamedPipes.SendMessage("ERROR! Error while syncing CLO VISE 3D development to DraraRa. Collect your logs and contact support.");
            // The full exception text becomes the record's description, and FAILED then blocks
            // further status changes for this record.
            await UpdateStatus(dbrecordId, "FAILED", 100, userId, e.ToString());
            throw;
        }
    }
}
