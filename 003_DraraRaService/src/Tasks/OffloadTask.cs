/*
 * Prepares files for remote render and techpack jobs and hands them to a Hangfire background
 * queue. Entry methods first resolve the user's company. They then build a string-to-string
 * parameter dictionary from wizard JSON and from side files in a .config folder next to the input.
 * Next they upload the source file and chain continuations that run only after that upload job
 * succeeds. HeadlessCustomJob and OffloadTechpack run as those continuations and turn the
 * dictionary into an OffloadJob for OffloadService. Local instead post-processes an already
 * rendered output folder, uploads every file under a timestamped tmp path, and chains a service
 * call and a folder delete; progress and errors reach the user through Communication.NamedPipes
 * messages.
 */
using DraraRa.Service.Helpers;
using DraraRa.Service.Services;
using DraraRa.Service.Model.OffloadService;
using Hangfire;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Threading;
using Cyrivia.Core.Domain;
using Cyrivia.Core.Domain.Profile;
using Cyrivia.Core.GtlfGlb;
using Cyrivia.WebP;
using Communication = DraraRa.Service.Services.Communication;

namespace DraraRa.Service.Tasks
{
    /// <summary>
    /// Hangfire job class. ContinueJobWith&lt;OffloadTask&gt; has Hangfire resolve an instance with
    /// these injected services when each continuation runs, so calls share nothing but the injected
    /// dependencies.
    /// </summary>
    public class OffloadTask
    {
        private readonly IConfiguration _configuration;
        private readonly ILogger<Program>  _logger;
        /// <summary>
        /// Sends the finished jobs; HeadlessCustomJob and OffloadTechpack call it and only report
        /// its boolean result.
        /// </summary>
        private readonly OffloadService _offloadService;
        private readonly ProfileLookupService _profileLookupService;
        /// <summary>
        /// Builds and schedules upload jobs; UploadAll returns the job id that later continuations
        /// wait on.
        /// </summary>
        private readonly ServerUpload _uploadService;

        public OffloadTask(
            IConfiguration configuration, 
            ILogger<Program> logger,
            OffloadService offloadService,
            ProfileLookupService profileLookupService, 
            ServerUpload uploadService
            )
        {
            _configuration = configuration;
            _logger = logger;
            _offloadService = offloadService;
            _profileLookupService = profileLookupService;
            _uploadService = uploadService;
        }

        /// <summary>
        /// Attempts = 0 turns off Hangfire's automatic retries, so a run that throws goes straight
        /// to the Failed state; the same attribute sits on the other entry and upload methods.
        /// </summary>
        [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
        public void GenerateTurntable3DStyle(string localPath, string userId, string headerId,  JObject wizardParams = null, Dictionary<string, string> metadataFile = null, Dictionary<string, string> jsonInput = null)
        {
            try
            {
                _logger.LogInformation("Offloading 3D Style turntable generation for file {localPath}", localPath);
                Communication.NamedPipes.SendMessage("Sending file to DraraRa. Don't open or delete your garment file.");

                // Company id comes from the profile lookup for this user within the configured
                // CompanyDomain; the other entry points use the same lookup.
                var companyId = _profileLookupService.GetCompany(userId, _configuration.GetValue<string>("CompanyDomain")).Id;
                
                var metadataFilePath = Path.Combine(Path.GetDirectoryName(localPath), ".config", "additional.meta");
                var dictMetadata = metadataFile ?? (File.Exists(metadataFilePath) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(metadataFilePath)) : new Dictionary<string, string>());
                string additionalParams = string.Empty;
                foreach (var meta in dictMetadata ?? new Dictionary<string, string>())
                {
                    additionalParams = additionalParams + '&' + meta.Key + "=" + meta.Value;
                }

                var jsonFilePath = Path.Combine(Path.GetDirectoryName(localPath), ".config", "input.json");
                // Extra render parameters come from the caller's jsonInput, else from
                // .config/input.json beside the source file, else from an empty dictionary;
                // Generate3DRender merges them without overriding its core keys.
                var dictJson = jsonInput ?? (File.Exists(jsonFilePath) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(jsonFilePath)) : new Dictionary<string, string>());

                // Fixed callback path; Generate3DRender prefixes it with the API base URL and the
                // company domain.
                var callback = "/style/RenderVstitcherCallback?notify=true&failOnError=true";
                // Called directly in this same job rather than enqueued, so its uploads and
                // continuation are scheduled before this method returns.
                Generate3DRender(localPath,userId, companyId, dictJson, wizardParams, callback);
            }
            catch (Exception e)
            {
                // Exceptions are logged with the wizard parameters (or "missing") and reported
                // through the pipe, but not rethrown, so the Hangfire job itself ends without
                // error.
                _logger.LogError(e, "Error occurred while sending " + localPath + " file to DraraRa. Wizard params:" + (wizardParams != null ? JsonConvert.SerializeObject(wizardParams) : "missing"), localPath);
                Communication.NamedPipes.SendMessage("Error occurred while sending file to DraraRa. Collect your logs and contact support.");
            }
        }

        [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
        public void GenerateTurntableUniversal(string localPath, string userId, JObject wizardParams, string callbackUrl)
        {
            try
            {
                _logger.LogInformation("Offloading Universal turntable generation for file {localPath}", localPath);
                Communication.NamedPipes.SendMessage("Sending file to DraraRa. Don't open or delete your garment file.");

                var companyId = _profileLookupService.GetCompany(userId, _configuration.GetValue<string>("CompanyDomain")).Id;

                // Same flow as the 3D Style path, but with no extra input parameters and the
                // caller's own callback path.
                Generate3DRender(localPath, userId, companyId, new Dictionary<string, string>(), wizardParams, callbackUrl);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error occurred while sending " + localPath + " file to DraraRa.", localPath);
                Communication.NamedPipes.SendMessage("Error occurred while sending file to DraraRa. Collect your logs and contact support.");
            }
        }

        /// <summary>
        /// Builds the render parameter dictionary, uploads the source file (and its .config JSON
        /// companion) under a new image id at version 1, and chains HeadlessCustomJob after the
        /// uploads succeed. wizardParams must hold snapshot, includeAvatar, numberOfImages and
        /// either colorwaysWithParameters or colorways, since those are read without null checks.
        /// </summary>
        [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
        public void Generate3DRender(string localPath,
          string userId,
          string companyId, Dictionary<string, string> inputParams, JObject wizardParams,
         string callbackUrl)
        {
            // Grab user and company details
            var user = _profileLookupService.GetUser(userId);
            // A new id on each call gives every render its own storage folder,
            // storage/{companyId}/{imageId}/1/.
            var imageId = Guid.NewGuid();

            // Accept only proper name
            var storageFileName = ToStorageFilename(Path.GetFileName(localPath));

            // Settings are built for this user; only PAPIUrl is read here, as the base of the
            // callback URL.
            var settings = new Settings(_configuration)
            {
                user = new Model.User { Id = userId }
            };


            // TryGetValue through ?. yields a bool? that is null when wizardParams is null. Ray
            // tracing is therefore on only when the key exists and its value casts to true; the
            // flag later selects the ray_trace queue.
            JToken enableRayTrace = null;
            var enableRay = wizardParams?.TryGetValue("enableRayTrace", out enableRayTrace);
            var enableRayBool = enableRay == true && (bool)enableRayTrace;

            // Core keys are set first, and the loop below adds inputParams only for missing keys,
            // so input.json cannot replace CompanyId, UserId, User or Callback. Callback example:
            // callbackUrl "/style/X?y=1" becomes {PAPIUrl}api/{CompanyDomain}/style/X?y=1 once the
            // leading slash is trimmed.
            var @params = new Dictionary<string, string>()
            {
                { "CompanyId", companyId },
                { "UserId", userId },
                { "User", JsonConvert.SerializeObject(user) },
                {
                    "Callback", 
                    $"{settings.PAPIUrl}api/{_configuration.GetValue<string>("CompanyDomain")}/{callbackUrl.TrimStart('/')}"
                }
            };

            foreach (var entry in inputParams)
            {
                if (!@params.ContainsKey(entry.Key))
                {
                    @params[entry.Key] = entry.Value;
                }
            }

            // Unlike inputParams, wizard values are assigned with the indexer and overwrite any
            // same-named key that came from input.json.
            @params["snapshot"] = wizardParams["snapshot"].ToString();
            @params["includeAvatar"] = wizardParams["includeAvatar"].ToString();
            @params["numberOfImages"] = wizardParams["numberOfImages"].ToString();
            // A missing key gives null and falls back to the default; a JSON boolean prints as
            // True or False, so ToLower yields true or false.
            @params["png"] = wizardParams["png"]?.ToString().ToLower() ?? "true";
            @params["webp"] = wizardParams["webp"]?.ToString().ToLower() ?? "false";
            @params["glb"] = wizardParams["glb"]?.ToString().ToLower() ?? "false";
            @params["enableRayTrace"] = wizardParams["enableRayTrace"]?.ToString() ?? "false";
            // Colorways with per-colorway settings take precedence over a plain colorways list.
            if (wizardParams.ContainsKey("colorwaysWithParameters"))
            {
                // Each entry must be an object with id, name, exposure, rotationAngle and action,
                // and exposure and rotationAngle must convert to decimal; entries whose action is
                // exactly SKIP are dropped.
                var colorwaysWithParameters = wizardParams["colorwaysWithParameters"]
                    .AsJEnumerable()
                    .Select(t =>
                    {
                        var colorwayParameter = t as JObject;
                        return new
                        {
                            id = colorwayParameter["id"].ToString(),
                            values = new
                            {
                                name = colorwayParameter["name"].ToString(),
                                exposure = colorwayParameter["exposure"].ToObject<decimal>(),
                                rotationAngle = colorwayParameter["rotationAngle"].ToObject<decimal>()
                            },
                            action = colorwayParameter["action"].ToString()
                        };
                    })
                    .Where(p => p.action != "SKIP");

                @params["colorwaysWithParameters"] = JsonConvert.SerializeObject(colorwaysWithParameters);

                // The lazy filtered sequence is enumerated again for the id list; for example, ids
                // a and c left after filtering give "a,c".
                @params["colorways"] = string.Join(',', colorwaysWithParameters.Select(c => c.id));
            }
            else
            {
                // In the plain-list branch, each token's string form is joined with commas, so
                // ["red","blue"] gives "red,blue".
                @params["colorways"] = string.Join(',', wizardParams["colorways"].AsJEnumerable().Select(t => t.ToString()));
            }

            var cameraViews = new List<JObject>();
            if (wizardParams.ContainsKey("cameraViewTurntable"))
            {
                // The view must be an object with name and fileSource. A non-empty fileSource is
                // stored under a key starting with "file", which HeadlessCustomJob treats as an
                // input file.
                @params["cameraViewTurntable"] = ((wizardParams["cameraViewTurntable"]) as JObject)["name"].ToString();
                var file = ((wizardParams["cameraViewTurntable"]) as JObject)["fileSource"].ToString();
                if (!string.IsNullOrEmpty(file))
                {
                    @params[$"filecameraViewTurntable"] = file;
                }
            }
            if (wizardParams.ContainsKey("additionalCameraViews"))
            {
                // The counter numbers only the additional views, giving cameraViewAdditional0,
                // cameraViewAdditional1 and so on. A file key is added only for views with a
                // non-empty fileSource, so file indexes can have gaps.
                int i = 0;
                foreach (var cameraView in wizardParams["additionalCameraViews"]
                             .AsJEnumerable()
                             .Select(t => t as JObject))
                {
                    @params[$"cameraViewAdditional{i}"] = cameraView["name"].ToString();

                    var file = cameraView["fileSource"].ToString();
                    if (!string.IsNullOrEmpty(file))
                    {
                        @params[$"filecameraViewAdditional{i}"] = file;
                    }

                    i++;
                }
            }
            
            // This is the source file's path as UploadOrigin stores it: same imageId and version
            // 1, matching UploadOrigin's default fileVersion. Its file prefix makes it an input
            // file of the remote job.
            @params["fileBW"] = $"storage/{companyId}/{imageId}/{1}/{storageFileName}";
            @params["createNewVersion"] = wizardParams["createNewVersion"]?.ToString() ?? "true";
            @params["newVersionName"] = wizardParams["newVersionName"]?.ToString() ?? "";

            // The full wizard JSON also travels as one string alongside the flattened keys.
            @params["wizardParams"] = JsonConvert.SerializeObject(wizardParams);

            // UploadOrigin is called directly and returns the id of the upload job that the later
            // steps wait on.
            var jobId = UploadOrigin(localPath, userId, storageFileName, imageId);

            // Upload json file that goes with the gtlf file, if it exists
            var jsonPath = Path.Combine(Path.GetDirectoryName(localPath), ".config", Path.GetFileName(localPath) + ".json");
            // The companion JSON is uploaded only when present, under the storage name plus .json
            // and the same imageId. Passing the first job id links it to that upload, and its
            // returned id becomes the parent of the render step.
            if (File.Exists(jsonPath))
            {
                jobId = UploadOrigin(jsonPath, userId, storageFileName + ".json", imageId, jobId: jobId);
            }

            // HeadlessCustomJob runs only after the last upload job succeeds. Its arguments,
            // including @params, are serialized when the continuation is created, so later changes
            // to the dictionary here are not seen.
            jobId = BackgroundJob.ContinueJobWith<OffloadTask>(jobId,
                (ot) => ot.HeadlessCustomJob("render",  "3D style render",  userId, companyId, @params, enableRayBool)
                , JobContinuationOptions.OnlyOnSucceededState);
        }

        /// <summary>
        /// Uploads a file, then, once that upload succeeds, uploads the metadata JSON as a sibling
        /// file named storageFileName.json at version 1 under the same imageId.
        /// </summary>
        [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
        public void Push(string localPath, string userId, JObject metadata)
        {
            var imageId = Guid.NewGuid();

            // Accept only proper name
            var storageFileName = ToStorageFilename(Path.GetFileName(localPath));

            var jobId = UploadOrigin(localPath, userId, storageFileName, imageId);

            // Metadata is serialized now, so the continuation receives a plain string that
            // UploadOriginFromString sends through the stream upload.
            jobId = BackgroundJob.ContinueJobWith<OffloadTask>(jobId, ot => ot.UploadOriginFromString(JsonConvert.SerializeObject(metadata), userId, storageFileName + ".json", imageId, 1), JobContinuationOptions.OnlyOnSucceededState);
        }
        
        /// <summary>
        /// Sends a techpack request: uploads the source file under a new imageId at version 1, then
        /// runs OffloadTechpack once that upload succeeds.
        /// </summary>
        [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
        public void GenerateTechpack(string localPath, string userId, string headerId, Dictionary<string, string> metadataFile = null)
        {
            try
            {
                var companyId = _profileLookupService.GetCompany(userId, _configuration.GetValue<string>("CompanyDomain")).Id;

                var user = _profileLookupService.GetUser(userId);

                var metadataFilePath = Path.Combine(Path.GetDirectoryName(localPath), ".config", "additional.meta");
                // Metadata comes from the caller, else from .config/additional.meta beside the
                // file, else empty; its pairs are appended to the techpack callback query.
                var dictMetadata = metadataFile ?? (File.Exists(metadataFilePath) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(metadataFilePath)) : new Dictionary<string, string>());

                _logger.LogInformation("Offloading turntable generation for file {localPath}", localPath);
                Communication.NamedPipes.SendMessage("Sending file to DraraRa. Don't open or delete your garment file.");

                var imageId = Guid.NewGuid();
                var originStorageFileName = ToStorageFilename(Path.GetFileName(localPath));
                string additionalParams = string.Empty;
                // Each pair adds "&key=value", so {"season":"fw","line":"b"} gives
                // "&season=fw&line=b".
                foreach (var meta in dictMetadata ?? new Dictionary<string, string>())
                {
                    additionalParams = additionalParams + '&' + meta.Key + "=" + meta.Value;
                }

                var settings = new Settings(_configuration)
                {
                    user = new Model.User { Id = userId }
                };

                // FileSource and Origin hold the same storage path that UploadOrigin writes to.
                // techpackCallback carries headerId, notify=true, c=companyId and the metadata
                // pairs.
                var @params = new Dictionary<string, string>()
                {
                    { "FileId", imageId.ToString() },
                    { "Version", "1" },

                    { "CompanyId", companyId },
                    { "UserId", userId },
                    { "FileSource", $"storage/{companyId}/{imageId}/{1}/{originStorageFileName}" },
                    { "User", JsonConvert.SerializeObject(user) },
                    { "HeaderId", headerId },
                    { "Origin", $"storage/{companyId}/{imageId}/{1}/{originStorageFileName}" },
                    { "techpackCallback", $"{settings.PAPIUrl}api/{_configuration.GetValue<string>("CompanyDomain")}/style/MetadataImageUploadCallback?headerId={headerId}&notify=true&c={companyId}{additionalParams}" },
                };

                var jobId = UploadOrigin(localPath, userId, originStorageFileName, imageId);

                // The storage path passed here equals FileSource; OffloadTechpack uses its file
                // name as the job's input file key.
                jobId = BackgroundJob.ContinueJobWith<OffloadTask>(jobId,
                    (ot) => ot.OffloadTechpack(
                        $"storage/{companyId}/{imageId}/{1}/{originStorageFileName}",
                        userId,
                        companyId,
                        @params),
                    JobContinuationOptions.OnlyOnSucceededState);
            }
            catch (Exception e)
            {
                // Errors are logged and reported to the user but not rethrown.
                _logger.LogError(e, "Error occurred while sending " + localPath + " file to DraraRa.", localPath);
                Communication.NamedPipes.SendMessage("Error occurred while sending file to DraraRa. Collect your logs and contact support.");
            }
        }

        /// <summary>
        /// Runs as a continuation once the uploads finish and hands the render job to
        /// OffloadService. Every key starting with "file" is an input: duplicate paths are dropped
        /// by hash, and each remaining path is keyed by the MD5 hex of the path plus its extension,
        /// so "storage/c/i/1/coat.zprj" is keyed as "&lt;32 hex chars&gt;.zprj".
        /// </summary>
        public async Task HeadlessCustomJob(string jobName, string description, string userId, string companyId, Dictionary<string, string> @params, bool enableRayTrace)
        {
            // extract input files from @params by searching for keys starting with 'file'
            var inputFiles = @params.Where(kvp => kvp.Key.StartsWith("file"))
                .DistinctBy(kvp => GetHash(kvp.Value))
                .ToDictionary(
                    kvp => GetHash(kvp.Value) + Path.GetExtension(kvp.Value),
                    kvp => kvp.Value
                );

            // Values of file keys are rewritten with the same hash-plus-extension name used as the
            // input file key above, so the parameters refer to inputs by those names. Other keys
            // pass through unchanged.
            foreach (var key in @params.Keys.ToList())
            {
                @params[key] = key.StartsWith("file") ? GetHash(@params[key]) + Path.GetExtension(@params[key]) : @params[key];
            }
            
            // Queue is ray_trace when ray tracing was requested, otherwise default. Environment
            // comes from the CurrentEnvironment setting, and the timestamp is seconds since the
            // Unix epoch.
            var offloaded = await _offloadService.OffloadAsync(new OffloadJob
            {
                CompanyId = companyId,
                UserId = userId,
                JobName = jobName,
                Description = description,
                UnixTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                InputFiles = inputFiles,
                Params = JsonConvert.SerializeObject(@params),
                Environment = _configuration.GetValue<string>("CurrentEnvironment"),
                Queue = enableRayTrace ? "ray_trace" : "default"
            });
            // A false result only produces a pipe message; nothing is thrown, so the Hangfire job
            // still succeeds.
            if(!offloaded)
            {
                Communication.NamedPipes.SendMessage($"Error occurred while enqueuing {description} in DraraRa. Collect your logs and contact support.");
            }
            else
            {
                Communication.NamedPipes.SendMessage($"Job was successfully sent to DraraRa. You will be notified after your request has been processed.");
            }
        }
        
        /// <summary>
        /// Handles a render already produced on this machine. It post-processes the files in
        /// outputPath, writes params.json, uploads everything under tmp/headless/{unixTimestamp}/,
        /// then chains the remote call and the deletion of outputPath. Parameter building mirrors
        /// Generate3DRender, except that no file keys or storage paths are added.
        /// </summary>
        public async Task Local(string outputPath,  string userId, Dictionary<string, string> inputParams, JObject wizardParams, string callbackUrl)
        {
            try
            {
                var companyId = _profileLookupService.GetCompany(userId, _configuration.GetValue<string>("CompanyDomain")).Id;

                // Grab user and company details
                var user = _profileLookupService.GetUser(userId);
                var imageId = Guid.NewGuid();

                // One timestamp per call names the upload folder and is passed to the call step,
                // so both refer to the same folder.
                var unixTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                var settings = new Settings(_configuration)
                {
                    user = new Model.User { Id = userId }
                };

                JToken enableRayTrace = null;
                var wizardEnableRayTrace = wizardParams?.TryGetValue("enableRayTrace", out enableRayTrace);
                var enableRayBool = wizardEnableRayTrace == true && (bool)enableRayTrace;

                // Core keys go in first, inputParams fill only missing keys, and the wizard values
                // below overwrite either.
                var @params = new Dictionary<string, string>()
                {
                    { "CompanyId", companyId },
                    { "UserId", userId },
                    { "User", JsonConvert.SerializeObject(user) },
                    {
                        "Callback",
                        $"{settings.PAPIUrl}api/{_configuration.GetValue<string>("CompanyDomain")}/{callbackUrl.TrimStart('/')}"
                    }
                };

                foreach (var entry in inputParams)
                {
                    if (!@params.ContainsKey(entry.Key))
                    {
                        @params[entry.Key] = entry.Value;
                    }
                }

                @params["snapshot"] = wizardParams["snapshot"].ToString();
                @params["includeAvatar"] = wizardParams["includeAvatar"].ToString();
                @params["numberOfImages"] = wizardParams["numberOfImages"].ToString();
                @params["png"] = wizardParams["png"]?.ToString().ToLower() ?? "true";
                @params["webp"] = wizardParams["webp"]?.ToString().ToLower() ?? "false";
                @params["glb"] = wizardParams["glb"]?.ToString().ToLower() ?? "false";
                @params["enableRayTrace"] = wizardParams["enableRayTrace"]?.ToString() ?? "false";

                if (wizardParams.ContainsKey("colorwaysWithParameters"))
                {
                    var colorwaysWithParameters = wizardParams["colorwaysWithParameters"]
                        .AsJEnumerable()
                        .Select(t =>
                        {
                            var colorwayParameter = t as JObject;
                            return new
                            {
                                id = colorwayParameter["id"].ToString(),
                                values = new
                                {
                                    name = colorwayParameter["name"].ToString(),
                                    exposure = colorwayParameter["exposure"].ToObject<decimal>(),
                                    rotationAngle = colorwayParameter["rotationAngle"].ToObject<decimal>()
                                },
                                action = colorwayParameter["action"].ToString()
                            };
                        })
                        .Where(p => p.action != "SKIP");

                    @params["colorwaysWithParameters"] = JsonConvert.SerializeObject(colorwaysWithParameters);

                    @params["colorways"] = string.Join(',', colorwaysWithParameters.Select(c => c.id));
                }
                else
                {
                    @params["colorways"] = string.Join(',', wizardParams["colorways"].AsJEnumerable().Select(t => t.ToString()));
                }

                var cameraViews = new List<JObject>();
                // Only view names are recorded on this path; fileSource is not read.
                if (wizardParams.ContainsKey("cameraViewTurntable"))
                {
                    @params["cameraViewTurntable"] = ((wizardParams["cameraViewTurntable"]) as JObject)["name"].ToString();
                }

                if (wizardParams.ContainsKey("additionalCameraViews"))
                {
                    int i = 0;
                    foreach (var cameraView in wizardParams["additionalCameraViews"]
                                 .AsJEnumerable()
                                 .Select(t => t as JObject))
                    {
                        @params[$"cameraViewAdditional{i}"] = cameraView["name"].ToString();
                        i++;
                    }
                }

                @params["createNewVersion"] = wizardParams["createNewVersion"]?.ToString() ?? "true";
                @params["newVersionName"] = wizardParams["newVersionName"]?.ToString() ?? "";
                @params["wizardParams"] = JsonConvert.SerializeObject(wizardParams);

                // convert glb textures from png to webp
                var someGlbCouldntBeConverted = false;
                // Each .glb anywhere under outputPath has its PNG textures re-encoded to WebP at
                // quality 80. The result goes to a file of the same name in outputPath's parent
                // and replaces the original only if that file was written.
                foreach (var glbFile in Directory.GetFiles(outputPath, "*.glb", SearchOption.AllDirectories))
                {
                    try
                    {
                        // outputPath must have a parent directory; the temporary file sits outside
                        // outputPath, so it is neither enumerated nor uploaded.
                        var tmpFile = Path.Combine(Directory.GetParent(outputPath!).FullName, Path.GetFileName(glbFile));
                        Converter.CompressGlbTexturesPngToWebp(glbFile, tmpFile, true, new CompressionOptions { MaxDegreeOfParallelism = 1, Quality = 80 });
                        if (File.Exists(tmpFile))
                        {
                            File.Delete(glbFile);
                            File.Move(tmpFile, glbFile);
                        }
                    }
                    catch
                    {
                        // A failure leaves that .glb unchanged, and the loop moves on to the next
                        // one.
                        someGlbCouldntBeConverted = true;
                    }
                }
                
                // Written after the GLB step and before the file listing below, so params.json is
                // uploaded with the outputs.
                File.WriteAllText(Path.Combine(outputPath, "params.json"), JsonConvert.SerializeObject(@params));

                // Convert webpa to animated webp file and remove it
                var webpaDirs = Directory.GetDirectories(outputPath, "_convert_webpa_*", SearchOption.AllDirectories);
                // Each directory named _convert_webpa_<name> holds numbered PNG frames. They
                // become one animated <name>.webp in the directory's parent, and the frame
                // directory is then deleted so the frames are not uploaded.
                if (webpaDirs.Any())
                {
                    var simpleEncoder = new SimpleEncoder();
                    var simpleMux = new SimpleMux();
                    foreach (var webpaDir in webpaDirs)
                    {
                        foreach (var file in Directory.GetFiles(webpaDir, "*.png"))
                        {
                            // Each frame is written next to its PNG with the .webp extension at
                            // quality 80; the using declarations close both streams at the end of
                            // each iteration.
                            var newWebpLocation = Path.Combine(Path.GetDirectoryName(file),
                                Path.GetFileNameWithoutExtension(file) + ".webp");
                            using Stream output = File.Open(newWebpLocation, FileMode.Create);
                            using Stream input = File.Open(file, FileMode.Open);
                            simpleEncoder.Encode(input, output, 80);
                        }

                        // Frame names must parse as integers; numeric order puts 2 before 10,
                        // which string order would not.
                        var images = Directory.GetFiles(webpaDir, "*.webp")
                            .OrderBy(a => int.Parse(Path.GetFileNameWithoutExtension(a))).ToList();
                        // A fixed 7000 is split over the frame count, so 35 frames give 200 each;
                        // integer division drops any remainder.
                        simpleMux.CreateAnimation(
                            images,
                            Path.Combine(Directory.GetParent(webpaDir).FullName,
                                new DirectoryInfo(webpaDir).Name.Replace("_convert_webpa_", "") + ".webp"),
                            7000 / images.Count());
                        Directory.Delete(webpaDir, true);
                    }
                }

                var files = new List<(string, string)>();
                // Every remaining file under outputPath is listed with a destination path relative
                // to it.
                foreach (var file in Directory.GetFiles(outputPath, "*.*", SearchOption.AllDirectories))
                {
                    var destFileName = file.Replace(outputPath, "");
                    // Example: outputPath C:\out and file C:\out\img\a.png give \img\a.png, then
                    // /img/a.png, then tmp/headless/{unixTimestamp}/img/a.png once separators are
                    // switched to / and trimmed.
                    var destinationPath = $"tmp/headless/{unixTimestamp}/" + destFileName.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Trim(Path.AltDirectorySeparatorChar);

                    files.Add((file, destinationPath));
                }

                // All files go in one UploadAll call with an empty record id. The returned job id
                // gates the OffloadService call, which receives the same tmp/headless folder, and
                // deletion of outputPath is chained after that call.
                var jobId = _uploadService.UploadAll(files.Select(f => new FileUploadParams() {DBRecordId = Guid.Empty, UserId = userId, FileName = f.Item1, UploadPath = f.Item2}));

                // Call 3D service (make sure origin is uploaded before)
                jobId = BackgroundJob.ContinueJobWith<OffloadService>(jobId, _ => 
                    _.CallHeadlessCyrivia($"tmp/headless/{unixTimestamp}/", "render", "3D style render",  userId)
                    , JobContinuationOptions.OnlyOnSucceededState);

                // Delete temporary folder with all files
                BackgroundJob.ContinueJobWith(jobId, () => Directory.Delete(outputPath, true));
            }
            catch (Exception e)
            {
                // Unlike the other entry points, this one rethrows after logging and notifying, so
                // the caller sees the failure.
                _logger.LogError(e, "Error happened while uploading locally processed files : {ctx}", $"user id: {userId} , file: {outputPath} ");
                Communication.NamedPipes.SendMessage("ERROR! Error while sending local 3d render to DraraRa. Collect your logs and contact support.");
                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        public async Task OffloadTechpack(string storageFilePath, string userId, string companyId, Dictionary<string, string> @params)
        {
            @params["bwFile"] = Path.GetFileName(storageFilePath);
            
            var job = new OffloadJob
            {
                CompanyId = companyId,
                UserId = userId,
                JobName = "techpack",
                Description = "Techpack",
                UnixTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                InputFiles = new Dictionary<string, string>()
                {
                    { Path.GetFileName(storageFilePath), storageFilePath }
                },
                Params = JsonConvert.SerializeObject(@params)
            };

            var offloaded = await _offloadService.OffloadAsync(job);
            
            // The outcome reaches the user through the pipe; a false result is not thrown.
            if(!offloaded)
                Communication.NamedPipes.SendMessage("Error occurred while enqueuing Techpack generation task in DraraRa. Collect your logs and contact support.");
            else
            {
                Communication.NamedPipes.SendMessage("File was successfully sent to DraraRa. You will be notified after your file has been processed.");
            }
        }

        /// <summary>
        /// Wraps a single-file origin upload in UploadAll and returns its job id; passing jobId
        /// ties the new upload to an earlier job so callers can build a chain. Failures are logged,
        /// reported through the pipe and rethrown.
        /// </summary>
        [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
        public string UploadOrigin(string absolutFilePath, string userId, string storageFileName, Guid imageId, int fileVersion =1, string jobId = null)
        {
            // Context string shared by the start, completion and error log entries.
            string logCtx = $"user id: {userId} , file: {absolutFilePath} , image id: {imageId} ";
            try
            {

                _logger.LogInformation("Starting ORIGIN upload : {ctx}", logCtx);
                var job = _uploadService.UploadAll(new[]
                {
                    _uploadService.UploadOrigin(Guid.Empty, userId, absolutFilePath, imageId, fileVersion, storageFileName: storageFileName)
                }, jobId);
                _logger.LogInformation("ORIGIN upload completed: {ctx}", logCtx);

                return job;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error happened while uploading ORIGIN : {ctx}", logCtx);
                Communication.NamedPipes.SendMessage("ERROR! Error while sending " + Path.GetFileName(storageFileName) + " to DraraRa. Collect your logs and contact support.");

                throw e;
            }
        }

        /// <summary>
        /// Uploads text content as a file by wrapping its UTF-8 bytes in a memory stream; null
        /// content uploads an empty file.
        /// </summary>
        [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
        public async Task UploadOriginFromString(string content, string userId, string storageFileName, Guid imageId, int fileVersion = 1)
        {
            // The content itself is part of the log context, so it appears in every log entry for
            // this upload.
            string logCtx = $"user id: {userId} , file: {content} , image id: {imageId} ";
            using var s = new MemoryStream(Encoding.UTF8.GetBytes(content ?? ""));
            // Awaited inside the using scope, so the stream stays open until the upload finishes.
            await UploadOrigin(s, userId, storageFileName, imageId, fileVersion, logCtx);
        }

        /// <summary>
        /// Posts a stream to the Sync/UploadOrigin endpoint as a multipart form, authenticated with
        /// an access token refreshed from the user's stored refresh token.
        /// </summary>
        [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
        public async Task UploadOrigin(Stream srcStream, string userId, string storageFileName, Guid imageId, int fileVersion = 1, string logContext= null)
        {
            string logCtx = logContext ?? $"user id: {userId} , image id: {imageId} ";

            _logger.LogInformation("Starting ORIGIN upload : {ctx}", logCtx);
            try
            {
                var settings = new Settings(_configuration)
                {
                    user = new Model.User { Id = userId }
                };

                // Without a stored refresh token, the method returns without uploading and without
                // raising an error.
                var refreshToken = settings.Get("refresh_token");
                if (string.IsNullOrEmpty(refreshToken))
                    return;

                //Refresh token
                var _identityServerConfig = _configuration.GetSection("IdentityServer");
                var accessToken = Auth.RefreshAccessToken(
                    _identityServerConfig.GetValue<string>("Authority"),
                    _identityServerConfig.GetValue<string>("ClientId"),
                    _identityServerConfig.GetValue<string>("ClientSecret"),
                    refreshToken, true);
                // A failed refresh clears the stored token, so later uploads also return early
                // until a new token is stored, and this call returns without uploading.
                if (accessToken == null)
                {
                    settings.Set("refresh_token", string.Empty);
                    return;
                }

                var client = new HttpClient();
                // Timeout is raised to one hour from HttpClient's 100-second default.
                client.Timeout = TimeSpan.FromHours(1);
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
                var form = new MultipartFormDataContent();

                // The form field is named file, and the upload name is passed through
                // ToStorageFilename again.
                form.Add(new StreamContent(srcStream), "file", ToStorageFilename(Path.GetFileName(storageFileName)));

                // Send to cloud
                _logger.LogInformation("Starting ORIGIN upload of the file with the size of {size} bytes: {ctx}", srcStream.Length, logCtx);
                // imageId and fileVersion go in the query string, so the same imageId with version
                // 1 lines up with the storage paths the callers build.
                var response = await client.PostAsync($"{settings.PAPIUrl}api/{_configuration.GetValue<string>("CompanyDomain")}/Sync/UploadOrigin?imageId={imageId.ToString()}&version={fileVersion}", form);

                // Any status other than 200, including other 2xx codes, becomes an exception
                // carrying the response body.
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new Exception($"Server responded with status {response.StatusCode} and message {await response.Content.ReadAsStringAsync()}");

                _logger.LogInformation("ORIGIN upload completed: {ctx}", logCtx);
            }
            catch (Exception e)
            {
                // Logged and reported through the pipe, then rethrown so the Hangfire job fails.
                _logger.LogError(e, "Error happened while uploading ORIGIN : {ctx}", logCtx);
                Communication.NamedPipes.SendMessage("ERROR! Error while sending " + Path.GetFileName(storageFileName) + " to DraraRa. Collect your logs and contact support.");

                throw e;
            }
        }

        /// <summary>
        /// Replaces every character other than ASCII letters, digits, underscore, space, hyphen and
        /// dot with a hyphen, then lowercases; "Coat(v2)ä.zprj" becomes "coat-v2--.zprj".
        /// </summary>
        public string ToStorageFilename(string filename)
        {
            return new Regex("[^a-zA-Z0-9_ \\-\\.]").Replace(filename, "-").ToLower();
        }
        
        /// <summary>
        /// Returns the lowercase hex MD5 of the input's UTF-8 bytes, two digits per byte, so always
        /// 32 characters. HeadlessCustomJob applies it to path strings, not file contents, to get
        /// stable names.
        /// </summary>
        private static string GetHash(string input)
        {
            StringBuilder Sb = new StringBuilder();

            using (var hash = System.Security.Cryptography.MD5.Create())
            {
                Byte[] result = hash.ComputeHash(Encoding.UTF8.GetBytes(input));

                foreach (Byte b in result)
                    Sb.Append(b.ToString("x2"));
            }

            return Sb.ToString();
        }
    }
}
