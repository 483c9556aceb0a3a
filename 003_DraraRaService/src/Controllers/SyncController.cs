/*
 * Accepts local HTTP requests that name a file in the logged-in user's work directory and turns
 * each one into a Hangfire background job, such as an upload, push, render or techpack job, or
 * into wizard parameters cached for a browser UI. Most file endpoints follow the same path. They
 * require a login (_userSettings not null), resolve the query path with
 * CheckIfFileExistsAndReturnAbsolutePath, classify it with GetUploadTaskTypeFromPath against the
 * user's WorkDir, and then choose a job by task type and job name. Sync endpoints first write an
 * "UPLOADING" record to UploadDbService under a new Guid and pass that Guid to the job. Wizard
 * endpoints store JSON in IMemoryCache for 24 hours under a token that the UI reads back through
 * wizard-schema.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;

using DraraRa.Service.Helpers;
using DraraRa.Service.Helpers.Extensions;
using DraraRa.Service.Model;
using DraraRa.Service.Model.DraraRa;
using DraraRa.Service.Model.Render;
using DraraRa.Service.Model.Task;
using DraraRa.Service.Services;

using Hangfire;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Communication = DraraRa.Service.Services.Communication;
using Download = DraraRa.Service.Services.Download;

namespace DraraRa.Service.Controllers
{
    /// <summary>
    /// AllowAnonymous turns off ASP.NET Core authentication for every route here. Access is
    /// controlled instead by the login check on _userSettings that the file endpoints run first;
    /// the env settings, wizard-schema and download progress routes skip that check.
    /// </summary>
    [Route ( "api/sync" )]
    [ApiController]
    [AllowAnonymous]
    public class SyncController : ControllerBase
    {
        private readonly IConfiguration _configuration;
        private readonly IMemoryCache _cache;
        private readonly UploadDbService _uploadDbService;
        private readonly Settings _companySettings;
        /// <summary>
        /// Stays null when no current user id is stored, and every file endpoint treats null as
        /// "not logged in". Because it is Lazy, the user's Settings is only built when an endpoint
        /// first reads Value, for example to get WorkDir.
        /// </summary>
        private readonly Lazy<Settings> _userSettings;
        private readonly ILogger _logger;
        private readonly Download.DownloadProgressStorage _downloadProgress;
        private readonly DraraRaApiService _apiService;
        /// <summary>
        /// Read on every access through the company settings, so it reflects whatever
        /// "currentUserId" holds at that moment. When the key is missing it falls back to the empty
        /// Guid string, which the constructor treats as no login.
        /// </summary>
        private string UserId => _companySettings.Get ( "currentUserId" ) ?? Guid.Empty.ToString ();

        /// <summary>
        /// ASP.NET Core creates a controller per request by default, so the login state is taken
        /// from settings fresh for each call rather than once at startup.
        /// </summary>
        public SyncController ( IConfiguration configuration, UploadDbService uploadDbService, IMemoryCache cache, ILogger<Program> logger, Download.DownloadProgressStorage downloadProgress, DraraRaApiService drararaApiService )
        {
            _configuration = configuration;
            _uploadDbService = uploadDbService;
            // These settings are created with the empty Guid as user id and serve only to read
            // "currentUserId" through the UserId property.
            _companySettings = new Settings ( configuration ) { user = new Model.User () { Id = Guid.Empty.ToString () } };
            _logger = logger;
            _downloadProgress = downloadProgress;
            _cache = cache;
            _apiService = drararaApiService;

            // The user-scoped Settings is created only for a real user id. When the id is the
            // empty Guid, _userSettings stays null and the endpoints answer 401.
            if ( UserId != Guid.Empty.ToString () )
            {
                _userSettings = new Lazy<Settings> ( () => new Settings ( configuration ) { user = new Model.User () { Id = UserId } } );
            }
        }

        /// <summary>
        /// Reports how the given path would be classified, returning JSON with the TaskType name.
        /// It answers 401 without a login and 404 when the path cannot be resolved to an existing
        /// file.
        /// </summary>
        [HttpGet]
        [Route ( "checkifknown" )]
        public IActionResult CheckIfKnown ( string f )
        {
            // Check if user is authorized and has logged in properly.
            var userData = new { isUnknown = false, taskType = TaskType.Unknown.ToString () };

            if ( _userSettings == null )
            {
                return Unauthorized ();
            }

            // A null result means the path could not be resolved to an existing file, so every
            // endpoint answers 404 in that case.
            var filePath = f.CheckIfFileExistsAndReturnAbsolutePath ();

            if ( filePath == null )
            {
                return NotFound ();
            }

            // Classification is relative to the user's WorkDir, so the same file can get a
            // different TaskType for a user with a different work directory.
            var taskType = filePath.GetUploadTaskTypeFromPath ( _userSettings.Value.WorkDir, out var parameters );

            userData = new
            {
                isUnknown = taskType != TaskType.Unknown,
                taskType = taskType.ToString (),
            };

            return new JsonResult ( userData );
        }

        /// <summary>
        /// Accepts only the job name "bwfile", and any other value answers 404. The JSON body is
        /// forwarded to OffloadTask.Push, and a 200 means the job was queued, not that the push
        /// finished.
        /// </summary>
        [HttpPost]
        [Route ( "justpush/{job}" )]
        public IActionResult JustPush ( string job, [FromQuery] string f, [FromBody] JsonElement bwFileInfo )
        {
            // Check if user is authorized and has logged in properly.
            if ( _userSettings == null )
            {
                // Besides the 401, the error text is also sent as a named-pipe message so a
                // listening local client can show it.
                Communication.NamedPipes.SendMessage ( $"ERROR!. User is not logged in." );
                _logger.LogError ( "User is not authorized. Returning Unauthorized on Headless Wizard request {url}", Request.GetDisplayUrl () );
                return Unauthorized ();
            }

            _logger.LogInformation ( "Received Headless wizard request with Url:{url}", Request.GetDisplayUrl () );

            // check if the file is in right location
            var filePath = f.CheckIfFileExistsAndReturnAbsolutePath ();

            if ( filePath == null )
            {
                _logger.LogError ( "Requested file could not be found. Returning NotFound result on Headless Wizard  request {url}", Request.GetDisplayUrl () );
                return NotFound ();
            }

            var settings = new Settings ( _configuration ) { user = new Model.User ()
            {
                Id = UserId,
            } };

            var taskType = filePath.GetUploadTaskTypeFromPath ( _userSettings.Value.WorkDir, out var parameters );

            // when file is located in 3dblock "block" folder and message is file push
            if ( job == "bwfile" )
            {
                _logger.LogInformation ( "Requested file push for {url}", Request.GetDisplayUrl () );

                // A missing body deserializes to an Undefined element, and that case is rejected
                // here together with arrays and primitives; only a JSON object goes on to the job.
                if ( bwFileInfo.ValueKind != JsonValueKind.Object )
                {
                    Communication.NamedPipes.SendMessage ( $"ERROR!. Could not get the list of snapshots and colorways from {Path.GetFileName ( filePath )} ." );
                    _logger.LogError ( "File info is empty.", Request.GetDisplayUrl () );
                    return NotFound ();
                }

                // The System.Text.Json element is re-parsed into a Newtonsoft JObject through its
                // raw text so it can be edited by key. Hangfire serializes the job arguments at
                // enqueue time, so the captured object and path values are fixed at this point.
                var browzwearFileInfo = JsonConvert.DeserializeObject<JObject> ( bwFileInfo.GetRawText () );
                browzwearFileInfo [ "fileType" ] = job;

                BackgroundJob.Enqueue<Tasks.OffloadTask> ( _ => _.Push ( filePath, UserId, browzwearFileInfo ) );
            }
            else
            {
                return NotFound ();
            }

            return Ok ();
        }

        /// <summary>
        /// Prepares a "turntable" wizard for a file inside the work directory. The wizard
        /// parameters are built from the body, a header, the file path, the job name and the render
        /// lights, then cached under a token. The browser UI is opened at #/wizard/{job}/{token},
        /// and the token is returned as JSON.
        /// </summary>
        [HttpPost]
        [Route ( "wizard/{job}" )]
        public IActionResult HeadlessWizard ( string job, [FromQuery] string f, [FromBody] JsonElement bwFileInfo )
        {
            // Check if user is authorized and has logged in properly.
            if ( _userSettings == null )
            {
                Communication.NamedPipes.SendMessage ( $"ERROR!. User is not logged in." );
                _logger.LogError ( "User is not authorized. Returning Unauthorized on Headless Wizard request {url}", Request.GetDisplayUrl () );
                return Unauthorized ();
            }

            _logger.LogInformation ( "Received Headless wizard request with Url:{url}", Request.GetDisplayUrl () );

            // check if the file is in right location
            var filePath = f.CheckIfFileExistsAndReturnAbsolutePath ();

            if ( filePath == null )
            {
                _logger.LogError ( "Requested file could not be found. Returning NotFound result on Headless Wizard  request {url}", Request.GetDisplayUrl () );
                return NotFound ();
            }

            // Used only for its WebUIUrl when the browser is opened below.
            var settings = new Settings ( _configuration ) { user = new Model.User ()
            {
                Id = UserId,
            } };

            DraraRaHeader header = null;
            // The header's source depends on the classification. App3DDevelopmemt reads a local
            // .header file, Universal builds one from options.json, and every other type leaves it
            // null, which makes turntable answer 404.
            var taskType = filePath.GetUploadTaskTypeFromPath ( _userSettings.Value.WorkDir, out var parameters );
            switch ( taskType )
            {
                case TaskType.App3DDevelopmemt:
                    {
                        // Keeps the part of the headerId before the first underscore. For example
                        // "H42_v3" gives "H42", and an id without an underscore is used whole.
                        var headerIdFor3dDev = ( ( string ) parameters [ "headerId" ] ).Split ( '_' ) [ 0 ];
                        var headerPath = Path.Combine ( Path.GetDirectoryName ( filePath ), ".config", $"{headerIdFor3dDev}.header" );
                        // The header file is looked up in the .config folder next to the file.
                        // When that file is missing the header stays null and the turntable branch
                        // below answers 404.
                        header = System.IO.File.Exists ( headerPath ) ? JsonConvert.DeserializeObject<DraraRaHeader> ( System.IO.File.ReadAllText ( headerPath ) ) : null;
                    }
                    break;

                case TaskType.Universal:

                    // For a Universal path, options.json is read from the .config folder under the
                    // classified basePath. Only its Name is carried into the header.
                    var optionsPath = Path.Combine ( parameters [ "basePath" ].ToString (), ".config", "options.json" );
                    var startSyncMessage = System.IO.File.Exists ( optionsPath ) ? JsonConvert.DeserializeObject<Model.Communication.Sync.StartSyncMessage> ( System.IO.File.ReadAllText ( optionsPath ) ) : null;

                    header = new DraraRaHeader ()
                    {
                        HeaderName = startSyncMessage.Name
                    };
                    break;

            }

            // when file is located in  3d dev "style" or any folder and 
            // message is turntable.
            // this is for 3d dev app only. Not for tech pack or 3d block.
            if ( job == "turntable" )
            {
                // This check also covers any task type that the switch above does not handle.
                if ( header == null )
                {
                    return NotFound ();
                }

                _logger.LogInformation ( "Requested turntable render offload of 3D Dev app using wizard. Enqueuing offload for {url}", Request.GetDisplayUrl () );

                if ( bwFileInfo.ValueKind != JsonValueKind.Object )
                {
                    Communication.NamedPipes.SendMessage ( $"ERROR!. Could not get the list of snapshots and colorways from {Path.GetFileName ( filePath )} ." );
                    _logger.LogError ( "File info is empty.", Request.GetDisplayUrl () );
                    return NotFound ();
                }

                // The wizard parameters start as a copy of the body and then gain four keys:
                // drararaInfo holding the header, the file path, the wizard job name and the
                // lights. Any body keys with the same names are overwritten.
                var wizardParams = JsonConvert.DeserializeObject<JObject> ( bwFileInfo.GetRawText () );
                wizardParams [ "drararaInfo" ] = JObject.FromObject ( header );
                wizardParams [ "filePath" ] = filePath;
                wizardParams [ "wizard" ] = job;

                // Load Lights and generate jpg.
                wizardParams [ "lights" ] = JArray.FromObject ( _apiService.Get3DRenderLights ( UserId )?.ToList () );

                // The token is the name of the file's parent folder; for example
                // C:\work\X123\a.zfab gives "X123". Two files in the same folder therefore share
                // one cache entry, and the later request replaces the earlier parameters.
                var invalidationToken = Directory.GetParent ( filePath ).Name;
                // The entry expires 24 hours after it is set, whether or not it is read; after
                // that wizard-schema answers 404 for this token.
                _cache.Set ( invalidationToken, JsonConvert.SerializeObject ( wizardParams ), TimeSpan.FromHours ( 24.0 ) );

                // The browser is launched only when a WebUIUrl section exists in configuration.
                // Otherwise the caller has to use the returned token itself.
                if ( _configuration.GetSection ( "WebUIUrl" ).Exists () )
                {
                    OSHelper.OpenUrlInBrowser ( $"{settings.WebUIUrl}#/wizard/{job}/{invalidationToken}" );
                }

                return new JsonResult ( new { invalidationToken } );
            }


            return NotFound ();
        }

        /// <summary>
        /// Works like HeadlessWizard, but the header is fetched from the API service by the
        /// headerId query value with type "Style". No local header file or folder classification is
        /// needed, and the token is derived from the full path rather than from the folder name.
        /// </summary>
        [HttpPost]
        [Route ( "wizardanyfilelocation/{job}" )]
        public IActionResult HeadlessWizardAnyFileLocation ( string job, [FromQuery] string f, [FromQuery] string headerId, [FromBody] JsonElement bwFileInfo )
        {
            // Check if user is authorized and has logged in properly.
            if ( _userSettings == null )
            {
                Communication.NamedPipes.SendMessage ( $"ERROR!. User is not logged in." );
                _logger.LogError ( "User is not authorized. Returning Unauthorized on Headless Wizard request {url}", Request.GetDisplayUrl () );
                return Unauthorized ();
            }

            _logger.LogInformation ( "Received Headless wizard request with Url:{url}", Request.GetDisplayUrl () );

            // check if the file is in right location
            var filePath = f.CheckIfFileExistsAndReturnAbsolutePath ();

            if ( filePath == null )
            {
                _logger.LogError ( "Requested file could not be found. Returning NotFound result on Headless Wizard  request {url}", Request.GetDisplayUrl () );
                return NotFound ();
            }

            var settings = new Settings ( _configuration ) { user = new Model.User ()
            {
                Id = UserId,
            } };

            // When the service call reports failure the request answers 404 before the job name is
            // checked.
            var ( success, header ) = _apiService.GetHeader ( headerId, "Style", UserId );

            if ( !success )
            {
                _logger.LogError ( "Requested Style no longer exists in DraraRa", Request.GetDisplayUrl () );
                return NotFound ();
            }

            // when file is located in  3d dev "style" or any folder and 
            // message is turntable.
            // this is for 3d dev app only. Not for tech pack or 3d block.
            if ( job == "turntable" )
            {
                if ( header == null )
                {
                    return NotFound ();
                }

                _logger.LogInformation ( "Requested turntable render offload of 3D Dev app using wizard. Enqueuing offload for {url}", Request.GetDisplayUrl () );

                if ( bwFileInfo.ValueKind != JsonValueKind.Object )
                {
                    Communication.NamedPipes.SendMessage ( $"ERROR!. Could not get the list of snapshots and colorways from {Path.GetFileName ( filePath )} ." );
                    _logger.LogError ( "File info is empty.", Request.GetDisplayUrl () );
                    return NotFound ();
                }

                var wizardParams = JsonConvert.DeserializeObject<JObject> ( bwFileInfo.GetRawText () );
                wizardParams [ "drararaInfo" ] = JObject.FromObject ( header );
                wizardParams [ "filePath" ] = filePath;
                wizardParams [ "wizard" ] = job;

                // Load Lights and generate jpg.
                wizardParams [ "lights" ] = JArray.FromObject ( _apiService.Get3DRenderLights ( UserId )?.ToList () );

                // Builds a URL-safe Base64 form of the UTF-8 path. For example "ab" encodes to
                // "YWI=" and becomes "YWI" once the padding is trimmed. The same path always gives
                // the same token, so a repeated request for one file replaces its cache entry.
                var invalidationToken = Convert.ToBase64String ( System.Text.Encoding.UTF8.GetBytes ( filePath ) )
                 .TrimEnd ( '=' ) // remove padding to avoid %3D in URLs/cache keys
                 .Replace ( '+', '-' ) // optional: make URL-safe
                 .Replace ( '/', '_' );

                _cache.Set ( invalidationToken, JsonConvert.SerializeObject ( wizardParams ), TimeSpan.FromHours ( 24.0 ) );

                if ( _configuration.GetSection ( "WebUIUrl" ).Exists () )
                {
                    OSHelper.OpenUrlInBrowser ( $"{settings.WebUIUrl}#/wizard/{job}/{invalidationToken}" );
                }

                return new JsonResult ( new { invalidationToken } );
            }


            return NotFound ();
        }

        /// <summary>
        /// Caches the posted settings under the single key "env_settings" for 24 hours and opens
        /// the settings page of the UI. For an object body, ToString yields its raw JSON text. Each
        /// POST overwrites the previous settings, and no login is required.
        /// </summary>
        [HttpPost]
        [Route ( "wizard/envsettings" )]
        public IActionResult EnvironmentSettings ( [FromBody] JsonElement environmentSettings )
        {
            var settings = new Settings ( _configuration ) { user = new Model.User ()
            {
                Id = UserId,
            } };

            _cache.Set ( "env_settings", environmentSettings.ToString (), TimeSpan.FromHours ( 24.0 ) );

            if ( _configuration.GetSection ( "WebUIUrl" ).Exists () )
            {
                OSHelper.OpenUrlInBrowser ( settings.WebUIUrl + "#/settings" );
            }

            return Ok ();
        }


        [HttpGet]
        [Route ( "wizard/envsettings" )]
        public IActionResult EnvironmentSettings ()
        {
            // Returns the text last posted to this route, labelled as JSON. It answers 404 before
            // the first POST and after the 24-hour expiry.
            if ( _cache.TryGetValue ( "env_settings", out string result ) )
            {
                return new ContentResult ()
                {
                    Content = result,
                    ContentType = "application/json",
                    StatusCode = 200
                };
            }

            return NotFound ();
        }

        /// <summary>
        /// Retuns the headless wizard schema
        /// </summary>
        [HttpGet ()]
        [Route ( "wizard-schema/{wizard}" )]
        public IActionResult HeadlessWizardSchema ( string wizard )
        {
            // The route value is used directly as the cache key, so it must be a token returned by
            // one of the wizard endpoints. The stored wizard parameters are returned as they were
            // cached.
            if ( _cache.TryGetValue ( wizard, out string result ) )
            {
                return new ContentResult ()
                {
                    Content = result,
                    ContentType = "application/json",
                    StatusCode = 200
                };
            }

            return NotFound ();
        }

        /// <summary>
        /// Older GET form of offload. It passes no wizard parameters, so _HeadlessOffload routes
        /// only by the folder classification.
        /// </summary>
        [Obsolete]
        [HttpGet]
        [Route ( "offload/{job}" )]
        public IActionResult HeadlessOffloadObsolete ( string job, [FromQuery] string f )
        {
            // Check if user is authorized and has logged in properly.
            if ( _userSettings == null )
            {
                Communication.NamedPipes.SendMessage ( $"ERROR!. User is not logged in." );
                _logger.LogWarning ( "User is not authorized. Returning Unauthorized on Offload request {url}", Request.GetDisplayUrl () );
                return Unauthorized ();
            }

            _logger.LogInformation ( "Received Offload request with Url:{url}", Request.GetDisplayUrl () );

            // check if the file is in right location
            var filePath = f.CheckIfFileExistsAndReturnAbsolutePath ();

            if ( filePath == null )
            {
                _logger.LogWarning ( "Requested file could not be found. Returning NotFound result on Offload  request {url}", Request.GetDisplayUrl () );
                return NotFound ();
            }

            return _HeadlessOffload ( job, filePath );
        }

        /// <summary>
        /// The path is taken from the "filePath" key of the posted wizard result, which the wizard
        /// endpoints stored. The whole result is then handed on as wizard parameters.
        /// </summary>
        [HttpPost]
        [Route ( "offload/{job}" )]
        public IActionResult HeadlessOffloadWizard ( string job, [FromBody] JsonElement wizardResult )
        {
            // Check if user is authorized and has logged in properly.
            if ( _userSettings == null )
            {
                Communication.NamedPipes.SendMessage ( $"ERROR!. User is not logged in." );
                _logger.LogError ( "User is not authorized. Returning Unauthorized on WIZARD Offload request {url}", Request.GetDisplayUrl () );
                return Unauthorized ();
            }

            _logger.LogInformation ( "Received Offload request with Url:{url}", Request.GetDisplayUrl () );

            var jsonWizardResult = JsonConvert.DeserializeObject<JObject> ( wizardResult.GetRawText () );

            // check if the file is in right location
            var filePath = jsonWizardResult [ "filePath" ].ToString ().CheckIfFileExistsAndReturnAbsolutePath ();

            if ( filePath == null )
            {
                _logger.LogError ( "Requested file could not be found. Returning NotFound result on WIZARD Offload  request {url}", wizardResult.GetRawText () );
                Communication.NamedPipes.SendMessage ( $"Error! Requested file could not be found." );
                return NotFound ();
            }

            return _HeadlessOffload ( job, filePath, jsonWizardResult );
        }

        /// <summary>
        /// Queues a local render. The body must hold a "wizard" object containing filePath and a
        /// top-level "path". Input values come from .config/input.json next to the wizard file;
        /// when that file is missing they come from wizard.metafiles.inputjson in the body.
        /// </summary>
        [HttpPost]
        [Route ( "localrender" )]
        public IActionResult LocalRender ( [FromBody] JsonElement parameters )
        {
            // Check if user is authorized and has logged in properly.
            if ( _userSettings == null )
            {
                Communication.NamedPipes.SendMessage ( $"ERROR!. User is not logged in." );
                _logger.LogError ( "User is not authorized. Returning Unauthorized on WIZARD Offload request {url}", Request.GetDisplayUrl () );
                return Unauthorized ();
            }

            _logger.LogInformation ( "Received Local Render request with Url:{url}", Request.GetDisplayUrl () );

            var jobParams = JsonConvert.DeserializeObject<JObject> ( parameters.GetRawText () );

            var wizardParams = ( JObject ) jobParams [ "wizard" ];
            Dictionary<string, string> inputJson = null;


            // try and load from file
            var filePathMetaFiles = Path.Combine ( Path.GetDirectoryName ( wizardParams [ "filePath" ].ToString () ), ".config", "input.json" );
            // The input.json file next to the file takes priority; the body's metafiles are read
            // only when that file does not exist.
            if ( System.IO.File.Exists ( filePathMetaFiles ) )
            {
                inputJson = JsonConvert.DeserializeObject<Dictionary<string, string>> ( System.IO.File.ReadAllText ( filePathMetaFiles ) );
            }
            else if ( wizardParams.ContainsKey ( "metafiles" ) )
            {
                // testing turntable
                inputJson = ( ( JObject ) wizardParams [ "metafiles" ] [ "inputjson" ] ).ToObject<Dictionary<string, string>> ();
                // The metafiles entry is removed once read, so it is not passed on to the job
                // inside the wizard parameters.
                wizardParams.Remove ( "metafiles" );
            }
            else
            {
                Communication.NamedPipes.SendMessage ( $"ERROR!. Cannot open the file!" );
                _logger.LogError ( $"Cannot get metafiles information for {JsonConvert.SerializeObject ( jobParams )}", Request.GetDisplayUrl () );
                // When no input source exists the error is reported only over the named pipe, and
                // the HTTP response is still 200.
                return Ok ();
            }


            // Background job for local render.
            BackgroundJob.Enqueue<Tasks.OffloadTask> ( _ => _.Local ( jobParams [ "path" ].ToString (), UserId, inputJson, wizardParams, "/style/RenderVstitcherCallback?notify=true&failOnError=true" ) );

            return Ok ();
        }


        /// <summary>
        /// Shared by both offload endpoints; it turns a task type and job name into one background
        /// job. App3DDevelopmemt supports turntable and techpack. Universal supports turntable only
        /// when options.json names a HeadlessTurntableCallback. Every other combination answers
        /// 404.
        /// </summary>
        private IActionResult _HeadlessOffload ( string job, string filePath, JObject wizardParams = null )
        {
            var userSettings = new Settings ( _configuration ) { user = new Model.User ()
            {
                Id = UserId,
            } };

            TaskType taskType;
            Dictionary<string, object> parameters;

            taskType = filePath.GetUploadTaskTypeFromPath ( _userSettings.Value.WorkDir, out parameters );

            Dictionary<string, string> metadataFile = null;
            Dictionary<string, string> inputJson = null;
            // this is for dev mode. See below java file for the path.
            // Study\Java\CommandLines\commandLines\src\main\java\com\commandlines\Utilities.java
            if ( wizardParams?.ContainsKey ( "metafiles" ) ?? false )
            {
                metadataFile = ( ( JObject ) wizardParams [ "metafiles" ] [ "metadata" ] ).ToObject<Dictionary<string, string>> ();
                inputJson = ( ( JObject ) wizardParams [ "metafiles" ] [ "inputjson" ] ).ToObject<Dictionary<string, string>> ();
                wizardParams.Remove ( "metafiles" );

                // Its assumed if json has metafiles then its Style app from Dev Mode or API.
                taskType = TaskType.App3DDevelopmemt;
                // The collection expression creates an empty dictionary when classification
                // returned no parameters, so the headerId can be stored below.
                parameters = parameters ?? [];

                // A headerId in inputjson replaces any value taken from the folder path.
                if ( inputJson.ContainsKey ( "headerId" ) )
                {
                    parameters [ "headerId" ] = inputJson [ "headerId" ];
                }
            }


            switch ( taskType )
            {
                case TaskType.App3DDevelopmemt:
                    {
                        // God knows why. 
                        var headerId = ( ( string ) parameters [ "headerId" ] ).Split ( '_' ) [ 0 ];

                        switch ( job )
                        {
                            // 3d dev turntable offload
                            case "turntable":
                                {
                                    _logger.LogInformation ( "Requested turntable render offload of 3D Dev app. Enqueuing offload for {url}", Request.GetDisplayUrl () );
                                    BackgroundJob.Enqueue<Tasks.OffloadTask> ( _ => _.GenerateTurntable3DStyle ( filePath, UserId, headerId, wizardParams, metadataFile, inputJson ) );
                                }
                                break;

                            case "techpack":
                                {
                                    _logger.LogInformation ( "Requested techpack generation offload of style. Enqueuing offload for {url}", Request.GetDisplayUrl () );
                                    BackgroundJob.Enqueue<Tasks.OffloadTask> ( _ => _.GenerateTechpack ( filePath, UserId, headerId, metadataFile ) );
                                }
                                break;

                            default:
                                return NotFound ();
                        }
                    }
                    break;

                case TaskType.Universal:
                    {

                        // found the meta file
                        var optionsPath = Path.Combine ( parameters [ "basePath" ].ToString (), ".config", "options.json" );
                        // options.json is optional at this point. When it is missing,
                        // startSyncMessage is null and the turntable case answers 404.
                        var startSyncMessage = System.IO.File.Exists ( optionsPath ) ? JsonConvert.DeserializeObject<Model.Communication.Sync.StartSyncMessage> ( System.IO.File.ReadAllText ( optionsPath ) ) : null;

                        switch ( job )
                        {
                            case "turntable":
                                {
                                    // The break inside this if leaves only the job switch, so
                                    // control reaches the final Ok. Without the callback key,
                                    // execution continues to the NotFound below.
                                    if ( startSyncMessage?.Custom?.ContainsKey ( "HeadlessTurntableCallback" ) ?? false )
                                    {

                                        _logger.LogInformation ( "Requested turntable render offload of 3D blcok app. Enqueuing offload for {url}", Request.GetDisplayUrl () );
                                        // The callback string is read from options.json at enqueue
                                        // time and passed into the job as a plain argument.
                                        BackgroundJob.Enqueue<Tasks.OffloadTask> ( _ => _.GenerateTurntableUniversal ( filePath, UserId, wizardParams, startSyncMessage.Custom [ "HeadlessTurntableCallback" ] ) );
                                        break;
                                    }
                                }

                                return NotFound ();


                            default:
                                return NotFound ();
                        }
                    }
                    break;

                default:
                    return NotFound ();
            }

            return Ok ();
        }

        /// <summary>
        /// The POST form may carry a JSON body with file information.
        /// </summary>
        [HttpPost]
        [Route ( "sync" )]
        [Route ( "sync/{masterFolder}" )]
        public IActionResult Sync ( string masterFolder, [FromQuery] string f, [FromBody] JsonElement info )
        {
            return _Sync ( masterFolder, f, info );
        }

        [HttpGet]
        [Route ( "sync" )]
        [Route ( "sync/{masterFolder}" )]
        public IActionResult Sync ( string masterFolder, [FromQuery] string f )
        {
            // The GET form passes a default JsonElement whose ValueKind is Undefined, so _Sync
            // adds no fileinfo metadata for it.
            return _Sync ( masterFolder, f, default );
        }

        /// <summary>
        /// Creates an "UPLOADING" record and queues the matching upload job for the file's task
        /// type. The masterFolder route value matters only for HeaderEdit and the default case.
        /// </summary>
        private IActionResult _Sync ( string masterFolder, [FromQuery] string f, [FromBody] JsonElement info )
        {
            _logger.LogInformation ( "Received SYNC request with Url:{url}", Request.GetDisplayUrl () );
            // Check if user is authorized and has logged in properly.
            if ( _userSettings == null )
            {
                Communication.NamedPipes.SendMessage ( $"ERROR!. User is not logged in." );
                _logger.LogWarning ( "User is not authorized. Returning Unauthorized on SYNC request {url}", Request.GetDisplayUrl () );
                return Unauthorized ();
            }

            // check if the file is in right location
            var filePath = f.CheckIfFileExistsAndReturnAbsolutePath ();

            if ( filePath == null )
            {
                _logger.LogWarning ( "Requested file could not be found. Returning NotFound result on SYNC  request {url}", Request.GetDisplayUrl () );
                return NotFound ();
            }

            // This id links the record written to UploadDbService with the background job that
            // later updates its progress.
            var dbrecordId = Guid.NewGuid ();

            Dictionary<string, object> parameters;
            string headerId = null;
            var userSettings = new Settings ( _configuration )
            {
                user = new Model.User ()
                {
                    Id = UserId,
                }
            };

            // Parse the file and collect parameters
            switch ( filePath.GetUploadTaskTypeFromPath ( _userSettings.Value.WorkDir, out parameters ) )
            {
                case TaskType.App3DDevelopmemt:
                {
                        _logger.LogInformation ( "Requested file sync is a 3D Dev app. Enqueuing 3D app sync for {url}", Request.GetDisplayUrl () );
                    // StartedOn and CompletedOn are both set to now, and PercentDone 1 marks the
                    // file as received and queued.
                    _uploadDbService.AddRecord ( UserId, new Model.FileUpload.FileUpload
                    {
                        Id = dbrecordId,
                        StartedOn = DateTime.UtcNow,
                        CompletedOn = DateTime.UtcNow,
                        FileName = Path.GetFileName ( filePath ),
                        Status = "UPLOADING",
                        PercentDone = 1,
                        FileSize = new FileInfo ( filePath ).Length,
                    } );
                    var uploadId = ( ( string ) parameters [ "headerId" ] ).Split ( '_' ) [ 0 ];
                        var additionalMetadata = new Dictionary<string, string> ();
                        // A default JsonElement's ToString returns an empty string, so GET
                        // requests add no "fileinfo" entry. An object body is stored as its raw
                        // JSON text.
                        if ( !string.IsNullOrEmpty ( info.ToString () ) )
                        {
                            additionalMetadata [ "fileinfo" ] = info.ToString ();
                        }
                        // The job receives the header prefix as the upload id, the type "Style",
                        // frontend notification, a one-day argument and a request to delete the
                        // source folder.
                        BackgroundJob.Enqueue<Tasks.SyncToCloudTask> ( @_ => @_.Upload3DFile ( dbrecordId, UserId, filePath, "Style", uploadId, notifyFrontend: true, TimeSpan.FromDays(1), deleteSourceFileDir: true, additionalMetadata: additionalMetadata ) );
                    break;
                }
                case TaskType.Universal:
                    {
                        _logger.LogInformation ( "Requested file sync is a universal sync. Enqueuing app sync for {url}", Request.GetDisplayUrl () );
                        // A Universal path may name a folder rather than a file. In that case the
                        // folder's name and a size of 0 are recorded.
                        _uploadDbService.AddRecord ( UserId, new Model.FileUpload.FileUpload
                        {
                            Id = dbrecordId,
                            StartedOn = DateTime.UtcNow,
                            CompletedOn = DateTime.UtcNow,
                            FileName = System.IO.File.Exists ( filePath ) ? Path.GetFileName ( filePath ) : new DirectoryInfo(filePath).Name,
                            Status = "UPLOADING",
                            PercentDone = 1,
                            FileSize = System.IO.File.Exists ( filePath ) ? new FileInfo ( filePath ).Length : 0,
                        } );

                        // found the meta file
                        var optionsPath = Path.Combine ( parameters [ "basePath" ].ToString (), ".config", "options.json" );
                        var startSyncMessage = System.IO.File.Exists ( optionsPath ) ? JsonConvert.DeserializeObject<Model.Communication.Sync.StartSyncMessage> ( System.IO.File.ReadAllText ( optionsPath ) ) : null;

                        // Syncs from the classified basePath with the parsed options, which are
                        // null when options.json is missing, and the record id.
                        BackgroundJob.Enqueue<Tasks.SyncToCloud> ( @_ => @_.SyncToDrarara ( filePath, parameters [ "basePath" ].ToString (), startSyncMessage, dbrecordId ) );
                    }
                    break;

                case TaskType.Block3D:
                    {
                        _logger.LogInformation ( "Requested file sync is a Block3D. Enqueuing 3D Block sync for {url}", Request.GetDisplayUrl () );
                        // PercentDone starts at 20 here and for CloVise, but at 1 for the other
                        // types.
                        _uploadDbService.AddRecord ( UserId, new Model.FileUpload.FileUpload
                        {
                            Id = dbrecordId,
                            StartedOn = DateTime.UtcNow,
                            CompletedOn = DateTime.UtcNow,
                            FileName = Path.GetFileName ( filePath ),
                            Status = "UPLOADING",
                            PercentDone = 20,
                            FileSize = new FileInfo ( filePath ).Length,
                        } );
                        var uploadId = ( ( string ) parameters [ "headerId" ] ).Split ( '_' ) [ 0 ];
                        BackgroundJob.Enqueue<Tasks.SyncToCloudTask> ( @_ => @_.Upload3DBlock ( dbrecordId, UserId, filePath, "Block", uploadId, notifyFrontend: true, TimeSpan.FromDays(1), deleteSourceFileDir: true ) );
                    }
                    break;

                case TaskType.CloVise:
                    {
                        _logger.LogInformation ( "Requested file sync is a CLO VISE. Enqueing for {url}", Request.GetDisplayUrl () );
                        _uploadDbService.AddRecord ( UserId, new Model.FileUpload.FileUpload
                        {
                            Id = dbrecordId,
                            StartedOn = DateTime.UtcNow,
                            CompletedOn = DateTime.UtcNow,
                            FileName = Path.GetFileName ( filePath ),
                            Status = "UPLOADING",
                            PercentDone = 20,
                            FileSize = new FileInfo ( filePath ).Length,
                        } );

                        var uploadId = ( ( string ) parameters [ "headerId" ] ).Split ( '_' ) [ 0 ];


                        // get the output file.
                        var cloViseJson = Path.Combine ( Path.GetDirectoryName ( filePath ), Constants.CLOVISEFILENAME );

                        var filePathMetaFiles = Path.Combine ( Path.GetDirectoryName ( filePath ), ".config", "input.json" );
                        // input.json is optional here; when it is missing the job gets an empty
                        // dictionary rather than null.
                        var inputJson = new Dictionary<string, string> ();
                        if ( System.IO.File.Exists ( filePathMetaFiles ) )
                        {
                            inputJson = JsonConvert.DeserializeObject<Dictionary<string, string>> ( System.IO.File.ReadAllText ( filePathMetaFiles ) );
                        }

                        BackgroundJob.Enqueue<Tasks.CloTask> ( @_ => @_.UploadCloViseTurntable ( dbrecordId, UserId, filePath, "Style", inputJson, System.IO.File.ReadAllText(cloViseJson) ,notifyFrontend: true, TimeSpan.FromDays(1), deleteSourceFileDir: true ) );
                    }
                    break;

                case TaskType.HeaderEdit:

                    // The null-coalescing operator binds tighter than ?:, so this reads "if
                    // parameters exist and contain headerId, take its prefix, else null".
                    headerId = parameters?.ContainsKey ( "headerId" ) ?? false ? ( ( string ) parameters [ "headerId" ] ).Split ( '_' ) [ 0 ] : null;

                    // At least one of the route masterFolder or the headerId is needed to
                    // continue.
                    if ( string.IsNullOrEmpty ( masterFolder ) && string.IsNullOrEmpty ( headerId ) )
                    {
                        _logger.LogWarning ( "Could't identify headerId and master folder when syncing Attributes for {url}", Request.GetDisplayUrl () );
                        return NotFound ();
                    }

                    var headerPath = Path.Combine ( Path.GetDirectoryName ( filePath ), ".config", $"{headerId}.header" );

                    var header = System.IO.File.Exists ( headerPath ) ? JsonConvert.DeserializeObject<DraraRaHeader> ( System.IO.File.ReadAllText ( headerPath ) ) : null;

                    if ( string.IsNullOrEmpty ( header?.MasterFolder ) )
                    {
                        _logger.LogWarning ( "Could't identify master folder when syncing Attributes from metainfo for {url}", Request.GetDisplayUrl () );
                    }
                    else
                    {
                        // The master folder stored in the local header file takes precedence over
                        // the route value.
                        masterFolder = header.MasterFolder;
                    }

                    // After both sources are tried, a master folder is still required before
                    // anything is recorded or queued.
                    if ( string.IsNullOrEmpty ( masterFolder ) )
                    {
                        return NotFound ();
                    }

                    _logger.LogInformation ( "Requested file sync is for Attributes app. Enqueuing Attributes sync for {url}", Request.GetDisplayUrl () );
                    _uploadDbService.AddRecord ( UserId, new Model.FileUpload.FileUpload
                    {
                        Id = dbrecordId,
                        StartedOn = DateTime.UtcNow,
                        CompletedOn = DateTime.UtcNow,
                        FileName = Path.GetFileName ( filePath ),
                        Status = "UPLOADING",
                        Description = "File is received for upload",
                        PercentDone = 1, // show user that file is receilved and queued for uploaded
                        FileSize = new FileInfo ( filePath ).Length,
                    } );

                    // The positional arguments after headerId are true, null, false and null;
                    // AiSync passes a preview list in the last position instead of null.
                    BackgroundJob.Enqueue<Tasks.SyncToCloudTask> ( @_ => @_.UploadAttributesFile ( dbrecordId, UserId, filePath, masterFolder, headerId, true, null, false, null ) );
                    break;

                // Any other task type, including Unknown, is uploaded as an Attributes file using
                // the route masterFolder as given and a null headerId.
                default:
                    _logger.LogInformation ( "Requested file sync is for Attributes app. Enqueuing Attributes sync for {url}", Request.GetDisplayUrl () );
                    _uploadDbService.AddRecord ( UserId, new Model.FileUpload.FileUpload
                    {
                        Id = dbrecordId,
                        StartedOn = DateTime.UtcNow,
                        CompletedOn = DateTime.UtcNow,
                        FileName = Path.GetFileName ( filePath ),
                        Status = "UPLOADING",
                        Description = "File is received for upload",
                        PercentDone = 1, // show user that file is receilved and queued for uploaded
                        FileSize = new FileInfo ( filePath ).Length,
                    } );

                    BackgroundJob.Enqueue<Tasks.SyncToCloudTask> ( @_ => @_.UploadAttributesFile ( dbrecordId, UserId, filePath, masterFolder, headerId, true, null, false, null ) );
                    break;
            }

            return Ok ();
        }

        /// <summary>
        /// Accepts only files that classify as App3DDevelopmemt. The body is stored whole as
        /// "fileinfo", and its optional createNewVersion and versionName properties are copied to
        /// "addVersion" and "versionName" for the CloTask upload.
        /// </summary>
        [HttpPost]
        [Route ( "sync-clo" )]
        public IActionResult SyncCLO ( [FromQuery] string f, [FromBody] JsonElement info )
        {
            _logger.LogInformation ( "Received SYNC CLO request with Url:{url}", Request.GetDisplayUrl () );
            // Check if user is authorized and has logged in properly.
            if ( _userSettings == null )
            {
                Communication.NamedPipes.SendMessage ( $"ERROR!. User is not logged in." );
                _logger.LogWarning ( "User is not authorized. Returning Unauthorized on SYNC request {url}", Request.GetDisplayUrl () );
                return Unauthorized ();
            }

            // check if the file is in right location
            var filePath = f.CheckIfFileExistsAndReturnAbsolutePath ();

            if ( filePath == null )
            {
                _logger.LogWarning ( "Requested file could not be found. Returning NotFound result on SYNC  request {url}", Request.GetDisplayUrl () );
                return NotFound ();
            }

            var dbrecordId = Guid.NewGuid ();

            Dictionary<string, object> parameters;
            var taskType = filePath.GetUploadTaskTypeFromPath ( _userSettings.Value.WorkDir, out parameters );
            if ( taskType != TaskType.App3DDevelopmemt )
            {
                _logger.LogWarning ( "File is not located in a appropriate folder {url}", Request.GetDisplayUrl () );
                return NotFound ();
            }

            var userSettings = new Settings ( _configuration )
            {
                user = new Model.User ()
                {
                    Id = UserId,
                }
            };

            _logger.LogInformation ( "Requested file sync is a 3D Dev app. Enqueuing 3D app sync for {url}", Request.GetDisplayUrl () );
            _uploadDbService.AddRecord ( UserId, new Model.FileUpload.FileUpload
            {
                Id = dbrecordId,
                StartedOn = DateTime.UtcNow,
                CompletedOn = DateTime.UtcNow,
                FileName = Path.GetFileName ( filePath ),
                Status = "UPLOADING",
                PercentDone = 1,
                FileSize = new FileInfo ( filePath ).Length,
            } );
            var uploadId = ( ( string ) parameters [ "headerId" ] ).Split ( '_' ) [ 0 ];

            Dictionary<string, string> additionalMetadata = new Dictionary<string, string> ();
            if ( !string.IsNullOrEmpty ( info.ToString () ) )
            {
                additionalMetadata [ "fileinfo" ] = info.ToString ();
            }
            // TryGetProperty throws InvalidOperationException unless the element is a JSON object,
            // so this endpoint needs an object body.
            if ( info.TryGetProperty ( "createNewVersion", out JsonElement versionAddElement ) )
            {
                additionalMetadata [ "addVersion" ] = versionAddElement.ToString ();
            }
            if ( info.TryGetProperty ( "versionName", out JsonElement versionNameElement ) )
            {
                additionalMetadata [ "versionName" ] = versionNameElement.ToString ();
            }
            BackgroundJob.Enqueue<Tasks.CloTask> ( @_ => @_.UploadCloTurntable ( dbrecordId, UserId, filePath, "Style", uploadId, notifyFrontend: true, TimeSpan.FromDays(1), deleteSourceFileDir: true, additionalMetadata: additionalMetadata ) );

            return Ok ();
        }

        /// <summary>
        /// Uploads an Attributes file together with file previews the caller has already converted.
        /// For HeaderEdit paths the headerId is required and a master folder in the header file
        /// replaces the masterFolder query value. For any other path the masterFolder query value
        /// is required.
        /// </summary>
        [HttpPost]
        [Route ( "ai" )]
        public IActionResult AiSync ( [FromQuery] string masterFolder, [FromQuery] string f, [FromBody] JsonElement info )
        {
            _logger.LogInformation ( "Received AI Sync request with Url:{url}", Request.GetDisplayUrl () );
            // Check if user is authorized and has logged in properly.
            if ( _userSettings == null )
            {
                Communication.NamedPipes.SendMessage ( $"ERROR!. User is not logged in." );
                _logger.LogWarning ( "User is not authorized. Returning Unauthorized on SYNC request {url}", Request.GetDisplayUrl () );
                return Unauthorized ();
            }

            // check if the file is in right location
            var filePath = f.CheckIfFileExistsAndReturnAbsolutePath ();

            if ( filePath == null )
            {
                _logger.LogWarning ( "Requested file could not be found. Returning NotFound result on SYNC  request {url}", Request.GetDisplayUrl () );
                return NotFound ();
            }

            var dbrecordId = Guid.NewGuid ();

            Dictionary<string, object> parameters;
            string headerId = null;
            var userSettings = new Settings ( _configuration )
            {
                user = new Model.User ()
                {
                    Id = UserId,
                }
            };

            if ( filePath.GetUploadTaskTypeFromPath ( _userSettings.Value.WorkDir, out parameters ) == TaskType.HeaderEdit )
            {
                headerId = parameters?.ContainsKey ( "headerId" ) ?? false ? ( ( string ) parameters [ "headerId" ] ).Split ( '_' ) [ 0 ] : null;

                if ( string.IsNullOrEmpty ( headerId ) )
                {
                    _logger.LogWarning ( "Could't identify headerId when syncing Attributes for {url}", Request.GetDisplayUrl () );
                    return NotFound ();
                }

                var headerPath = Path.Combine ( Path.GetDirectoryName ( filePath ), ".config", $"{headerId}.header" );

                var header = System.IO.File.Exists ( headerPath ) ? JsonConvert.DeserializeObject<DraraRaHeader> ( System.IO.File.ReadAllText ( headerPath ) ) : null;

                // A missing header file or master folder is only logged here, and the query
                // masterFolder, which may be null, is kept.
                if ( string.IsNullOrEmpty ( header?.MasterFolder ) )
                {
                    _logger.LogWarning ( "Could't identify master folder when syncing Attributes from metainfo for {url}", Request.GetDisplayUrl () );
                }
                else
                {
                    masterFolder = header.MasterFolder;
                }
            }
            else if(string.IsNullOrEmpty(masterFolder))
            {
                _logger.LogWarning ( "Could't identify master folder when syncing Attributes for {url}", Request.GetDisplayUrl () );
                return NotFound ();
            }

            _logger.LogInformation ( "Requested file sync is for Attributes app. Enqueuing Attributes sync for {url}", Request.GetDisplayUrl () );
            _uploadDbService.AddRecord ( UserId, new Model.FileUpload.FileUpload
            {
                Id = dbrecordId,
                StartedOn = DateTime.UtcNow,
                CompletedOn = DateTime.UtcNow,
                FileName = Path.GetFileName ( filePath ),
                Status = "UPLOADING",
                Description = "File is received for upload",
                PercentDone = 1, // show user that file is receilved and queued for uploaded
                FileSize = new FileInfo ( filePath ).Length,
            } );

            // Convert JsonElement to List<Dictionary<string, object>>
            var alreadyConvertedFilePreviews = new List<Dictionary<string, object>>();
            // The body must be a JSON array of objects; EnumerateArray and EnumerateObject throw
            // for other kinds. Each value becomes its string form, so [{"name":"a","size":3}]
            // yields one dictionary {name:"a", size:"3"}, and a nested object is kept as raw JSON
            // text.
            foreach (var element in info.EnumerateArray())
            {
                var dict = new Dictionary<string, object>();
                foreach (var property in element.EnumerateObject())
                {
                    dict[property.Name] = property.Value.ToString();
                }
                alreadyConvertedFilePreviews.Add(dict);
            }

            BackgroundJob.Enqueue<Tasks.SyncToCloudTask> ( @_ => @_.UploadAttributesFile ( dbrecordId, UserId, filePath, masterFolder, headerId, true, null, false, alreadyConvertedFilePreviews ) );

            return Ok ();
        }

        /// <summary>
        /// Requires .config/metadata.json next to the file and a folder that classifies as
        /// App3DDevelopmemt. It then records the upload and parses the metadata as dynamic JSON
        /// before answering 200.
        /// </summary>
        [HttpPost]
        [Route ( "sync-clovise" )]
        public IActionResult SyncCLOVise ( [FromQuery] string f )
        {
            _logger.LogInformation ( "Received SYNC CLO request with Url:{url}", Request.GetDisplayUrl () );
            // Check if user is authorized and has logged in properly.
            if ( _userSettings == null )
            {
                Communication.NamedPipes.SendMessage ( $"ERROR!. User is not logged in." );
                _logger.LogWarning ( "User is not authorized. Returning Unauthorized on SYNC request {url}", Request.GetDisplayUrl () );
                return Unauthorized ();
            }

            // check if the file is in right location
            var filePath = f.CheckIfFileExistsAndReturnAbsolutePath ();

            if ( filePath == null )
            {
                _logger.LogWarning ( "Requested file could not be found. Returning NotFound result on SYNC  request {url}", Request.GetDisplayUrl () );
                return NotFound ();
            }

            // The metadata check runs before classification, so a file without metadata answers
            // 404 whatever folder it is in.
            if ( !System.IO.File.Exists ( Path.Combine ( Path.GetDirectoryName ( filePath ), ".config", "metadata.json" ) ) )
            {
                _logger.LogWarning ( "Metadata file for requested file couldnt be found. Returning 404... " );
                return NotFound ();
            }

            var dbrecordId = Guid.NewGuid ();

            Dictionary<string, object> parameters;
            var taskType = filePath.GetUploadTaskTypeFromPath ( _userSettings.Value.WorkDir, out parameters );
            if ( taskType != TaskType.App3DDevelopmemt )
            {
                _logger.LogWarning ( "File is not located in a appropriate folder {url}", Request.GetDisplayUrl () );
                return NotFound ();
            }

            var userSettings = new Settings ( _configuration )
            {
                user = new Model.User ()
                {
                    Id = UserId,
                }
            };

            _logger.LogInformation ( "Requested file sync is a 3D Dev app. Enqueuing 3D app sync for {url}", Request.GetDisplayUrl () );
            _uploadDbService.AddRecord ( UserId, new Model.FileUpload.FileUpload
            {
                Id = dbrecordId,
                StartedOn = DateTime.UtcNow,
                CompletedOn = DateTime.UtcNow,
                FileName = Path.GetFileName ( filePath ),
                Status = "UPLOADING",
                PercentDone = 1,
                FileSize = new FileInfo ( filePath ).Length,
            } );
            var uploadId = ( ( string ) parameters [ "headerId" ] ).Split ( '_' ) [ 0 ];

            // get the metadatafile.
            var cloMetafilePath = Path.Combine ( Path.GetDirectoryName ( filePath ), ".config", "metadata.json" );

            var metadata = JsonConvert.DeserializeObject<dynamic> ( System.IO.File.ReadAllText ( cloMetafilePath ) );

            return Ok ();
        }


        /// <summary>
        /// Looks up a download's progress by id in the shared DownloadProgressStorage, answering
        /// 404 for an unknown id and otherwise returning the entry's display form. No login check
        /// applies.
        /// </summary>
        [HttpGet ( "download/{downloadId}/progress" )]
        public IActionResult DownloadProgress ( string downloadId )
        {
            var entry = _downloadProgress.Get ( downloadId );
            return entry is null ? NotFound () : Ok ( entry.ToDownloadProgressEntryDisplay () );
        }
    }
}
