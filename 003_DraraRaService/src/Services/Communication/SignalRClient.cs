/*
 * Connects the service to a SignalR hub over WebSockets and turns each incoming "message" payload
 * into a background job or a local action. The constructor builds the connection without starting
 * it and wires two handlers: Closed waits five seconds and calls ReConnect, and the message
 * handler deserializes a SignalRMessage, aligns the stored company domain with the message, then
 * dispatches on MethodName to named-pipe notices, Hangfire sync jobs or opening a folder in the
 * file manager. ReConnect loops until StartAsync and JoinGroups both succeed, and a flag guarded
 * by a lock keeps overlapping calls from running two loops. NotifyUsers sends outbound messages
 * through the same connection.
 */
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using DraraRa.Service.Model.Communication;
using DraraRa.Service.Model.Communication.Sync;
using DraraRa.Service.Tasks;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Cyrivia.Core.Domain.Profile;
using Hangfire;
using System;
using DraraRa.Service.Model.Task;
using Serilog.Core;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using DraraRa.Service.Helpers;
using Directory = System.IO.Directory;

namespace DraraRa.Service.Services.Communication
{
    public class SignalRClient
    {
        /// <summary>
        /// True while a ReConnect loop runs; it is read and written only inside _conn_lock, so a
        /// second caller returns at once instead of starting a parallel retry loop.
        /// </summary>
        private bool _reconnecting = false;
        private object _conn_lock = new object();
        /// <summary>
        /// The hub URL, also used as the token audience in GenerateAccessToken.
        /// </summary>
        private readonly string _signalrServerName;
        /// <summary>
        /// Secret for HMAC signing of access tokens; its UTF-8 bytes become the symmetric key.
        /// </summary>
        private readonly string _signalrAccessKey;
        private readonly DownloadDbService _downloadDbService;
        private readonly ProfileLookupService _companyLookup;

        private readonly HubConnection _connection;
        private readonly Settings _settings;
        private readonly ILogger _logger;

        /// <summary>
        /// One handler instance is shared by every token this class creates.
        /// </summary>
        private static readonly JwtSecurityTokenHandler _jwtTokenHandler = new JwtSecurityTokenHandler();
        
        /// <summary>
        /// Builds and serializes a compact JWT; with a null or empty signingKey the credentials
        /// stay null and the token is written without a signature.
        /// </summary>
        private static string GenerateJwtBearer(

            string issuer,
            string audience,
            ClaimsIdentity subject,
            DateTime? expires,
            string signingKey)
        {
            var signingCredentials = default(SigningCredentials);

            if (!string.IsNullOrEmpty(signingKey))
            {
                var symmetricKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(signingKey));
                signingCredentials = new SigningCredentials(symmetricKey, SecurityAlgorithms.HmacSha256);
            }
            var token = _jwtTokenHandler.CreateJwtSecurityToken(issuer: issuer, audience: audience, subject: subject, expires: expires, signingCredentials: signingCredentials);
            return _jwtTokenHandler.WriteToken(token);
        }

        /// <summary>
        /// Reads the hub URL and key from configuration and builds the connection, but does not
        /// start it; StartAsync is called only in ReConnect.
        /// </summary>
        public SignalRClient(IConfiguration configuration, DownloadDbService downloadDbService, Microsoft.Extensions.Logging.ILogger<Program> logger, ProfileLookupService companyLookup)
        {
            _signalrAccessKey = configuration.GetValue<string>("SignalrAccessKey");
            _signalrServerName = configuration.GetValue<string>("SignalrServerName");
            _settings = new Settings(configuration);
            _downloadDbService = downloadDbService;
            _companyLookup = companyLookup;
            _logger = logger;

            _connection = new HubConnectionBuilder()
                .WithUrl(_signalrServerName, options =>
                {
                    // WebSockets only, so there is no fallback to server-sent events or long
                    // polling.
                    options.Transports = HttpTransportType.WebSockets;
                })
                .Build();

            // If ReConnect's own StopAsync raises this event, the nested ReConnect call finds
            // _reconnecting set and returns at once.
            _connection.Closed += async (error) =>
            {
                _logger.LogError(error, "SignalR connection closed.");
                await Task.Delay(5000);
                await this.ReConnect();
            };

            // The payload arrives as a JSON string; any exception thrown while handling it is
            // logged by the outer catch rather than escaping the handler.
            _connection.On<string>("message", async (message) =>
            {
                try
                {
                    var msg = JsonConvert.DeserializeObject<SignalRMessage>(message);
                    _logger.LogInformation("Received Signlar SignalRMessage type of type {type} and payload {message}", msg.MethodName, message);


                    // With no logged-in user the message is dropped before dispatch, whatever its
                    // MethodName.
                    var users = _downloadDbService.GetLoggedInUsers();
                    if (users.Count() == 0)
                        return;
                    // The company switch runs before dispatch and uses only the first logged-in
                    // user; when it rewrites the settings file it adds a three-second wait before
                    // the message is handled.
                    await SwitchCompanyInSettings(users.First().ToString(), msg.CompanyDomain);


                    switch (msg.MethodName)
                    {
                        case "notify":
                            NamedPipes.SendMessage(msg.Data["message"]);
                            break;
                        case "sync":
                            // The tagged-material mirror is kept per user.
                            foreach (var user in users)
                                BackgroundJob.Enqueue<Sync3DMaterials>(x => x.Sync(user.ToString()));
                            break;
                        case "customOpen":
                            var activeUsers = _settings.GetActiveUsers();
                            // Acts only when SyncOptions.UserId matches an active user other than
                            // the empty-Guid entry; a null SyncOptions gives a null UserId, which
                            // matches nothing.
                            if (activeUsers.Any(u => !u.Equals(Guid.Empty.ToString()) && u.Equals(msg.SyncOptions?.UserId)))
                            {
                                //start process
                                string downloadId = msg.Data?.GetValueOrDefault("downloadId");
                                // downloadId may be null when the message carries no such key.
                                BackgroundJob.Enqueue<SyncToClientTask>(x => x.CustomSync(msg.SyncOptions.UserId, downloadId, msg.SyncOptions));
                            }
                            break;
                        case "open":
                            // userIds is a JSON array sent as a string; only its first element is
                            // used, so "[\"a\",\"b\"]" targets user "a" alone.
                            var userIds = JsonConvert.DeserializeObject<List<string>>(msg.Data["userIds"]);
                            string userId = userIds?.FirstOrDefault();

                            if (userId != null)
                            {
                                // "attributes" maps to HeaderEdit and "block3D" to Block3D; a
                                // missing or unknown app value falls back to App3DDevelopmemt.
                                var type = msg.Data.ContainsKey("app") ?
                                    msg.Data["app"] switch
                                    {
                                        "attributes" => TaskType.HeaderEdit,
                                        "block3D" => TaskType.Block3D,
                                        _ => TaskType.App3DDevelopmemt
                                    }
                                    : TaskType.App3DDevelopmemt;

                                var additionalFiles = msg.Data.ContainsKey("additionalFiles") ?
                                    JsonConvert.DeserializeObject<List<dynamic>>(msg.Data["additionalFiles"])
                                    .Select(a => new SyncToClientTask.FileToDownload
                                    {
                                        Url = $"{msg.Data["storageUrl"].TrimEnd('/')}/{a.url}",
                                        FileName = a.filename.ToString()
                                    })
                                    : null;


                                switch (type)
                                {
                                    case TaskType.App3DDevelopmemt:
                                        _logger.LogInformation($"Enqueuing 3D Development sync");
                                        // skipHeaderUpdate turns the update flag off only for the
                                        // exact string "true". The metadata dictionary keeps keys
                                        // starting with "meta" plus versionId in any case, so
                                        // metaColor, VersionId and headerId yield metaColor and
                                        // VersionId. useDifferentOrigin is joined to storageUrl
                                        // with exactly one slash.
                                        BackgroundJob.Enqueue<SyncToClientTask>(x => x.Sync3DDevelopment(
                                                                userId,
                                                                msg.Data["headerId"],
                                                                msg.Data.GetValueOrDefault("downloadId"),
                                                                msg.Data.ContainsKey("versionId") ? msg.Data["versionId"] : null,
                                                                msg.Data.ContainsKey("useDifferentOrigin") && !string.IsNullOrEmpty(msg.Data["useDifferentOrigin"]) ? $"{msg.Data["storageUrl"].TrimEnd('/')}/{msg.Data["useDifferentOrigin"].TrimStart('/')}" : null,
                                                                !(msg.Data.ContainsKey("skipHeaderUpdate") && msg.Data["skipHeaderUpdate"] == "true"),
                                                                msg.Data.Where(_ => _.Key.StartsWith("meta") || _.Key.Equals("versionId", StringComparison.OrdinalIgnoreCase)).ToDictionary(_ => _.Key, _ => _.Value),
                                                                additionalFiles,
                                                                msg.Data
                                                                )
                                            );
                                        break;
                                    case TaskType.Block3D:
                                        _logger.LogInformation($"Enqueuing block 3d sync");
                                        // Same origin and metadata rules as the 3D development
                                        // case, but without versionId, the header-update flag or
                                        // the raw Data.
                                        BackgroundJob.Enqueue<SyncToClientTask>(x => x.SyncBlock3d(
                                                                userId,
                                                                msg.Data["headerId"],
                                                                msg.Data.GetValueOrDefault("downloadId"),
                                                                msg.Data.ContainsKey("useDifferentOrigin") && !string.IsNullOrEmpty(msg.Data["useDifferentOrigin"]) ? $"{msg.Data["storageUrl"].TrimEnd('/')}/{msg.Data["useDifferentOrigin"].TrimStart('/')}" : null,
                                                                msg.Data.Where(_ => _.Key.StartsWith("meta") || _.Key.Equals("versionId", StringComparison.OrdinalIgnoreCase)).ToDictionary(_ => _.Key, _ => _.Value),
                                                                additionalFiles
                                                            )
                                        );
                                        break;
                                    case TaskType.HeaderEdit:
                                        _logger.LogInformation($"Enqueuing header sync");
                                        // masterFolder defaults to "Style" when the message omits
                                        // it.
                                        BackgroundJob.Enqueue<SyncToClientTask>(x => x.SyncAttributes(
                                                                userId,
                                                                msg.Data["headerId"],
                                                                msg.Data.ContainsKey("masterFolder") ? msg.Data["masterFolder"] : "Style",
                                                                msg.Data.GetValueOrDefault("downloadId"),
                                                                msg.Data.ContainsKey("useDifferentOrigin") && !string.IsNullOrEmpty(msg.Data["useDifferentOrigin"]) ? $"{msg.Data["storageUrl"].TrimEnd('/')}/{msg.Data["useDifferentOrigin"].TrimStart('/')}" : null,
                                                                additionalFiles
                                                              )
                                        );

                                        break;
                                }


                            }
                            else
                                _logger.LogInformation("SignalR message User ID is not found {userid}", userId);

                            break;
                        // Opens a folder only when this machine's configured sync server matches
                        // the message; every failure in this branch is swallowed by the empty
                        // catch, so it never reaches the outer error log.
                        case "open_filemanager":
                            try
                            {
                                // Settings are read under the empty-Guid user id, the same id
                                // excluded from the customOpen match.
                                var globalSettings = new Settings(configuration) { user = new Model.User { Id = Guid.Empty.ToString() } };
                                //check local sync server address, if not then don't do anything.
                                var currentSyncServer = globalSettings.Get("SyncServerAddress");
                                // The return statements in this branch leave the whole message
                                // handler, not just the switch.
                                if (currentSyncServer == null || !Uri.IsWellFormedUriString(currentSyncServer, UriKind.RelativeOrAbsolute))
                                    return;
                                //check if current sync server
                                var currentSyncServerHost = new Uri(currentSyncServer).Host;
                                if (msg.Data["syncServer"] != currentSyncServerHost)
                                    return;
                                //local path
                                var sharedStoragePath = globalSettings.Get("SyncServerSharedStorage");
                                string folder = null;
                                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                                {
                                    if (sharedStoragePath?.StartsWith("smb://") == true)
                                    {
                                        folder = sharedStoragePath;
                                    }
                                    else
                                    {
                                        // GetFullPath resolves "..", so a base of "/Volumes/share"
                                        // with "../etc" becomes "/Volumes/etc", which
                                        // IsUnderFolder rejects.
                                        folder = Path.GetFullPath(Path.Combine(sharedStoragePath, msg.Data["relativePath"]));
                                        if (!IsUnderFolder(sharedStoragePath, folder))
                                            return;
                                    }
                                } else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                                    folder = Path.GetFullPath(Path.Combine(sharedStoragePath, msg.Data["relativePath"]));
                                    if (!IsUnderFolder(sharedStoragePath, folder))
                                        return;
                                } else {
                                    // Platforms other than macOS and Windows do nothing.
                                    return;
                                }
                                // The resolved folder is captured as the job argument and opened
                                // later by the Hangfire worker.
                                BackgroundJob.Enqueue(() => OSHelper.OpenPathInFileManager(folder));
                            }
                            catch { }
                            break;
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError(e, $"Error while processing SignalR message");
                }
            });
        }

        /// <summary>
        /// Both paths get exactly one trailing separator before the prefix test, so "/data/share2"
        /// is not taken as under "/data/share", while the base folder itself counts as under. An
        /// empty base falls back to the current directory, and Windows compares without regard to
        /// case.
        /// </summary>
        private static bool IsUnderFolder(string baseFolder, string fullPath)
        {
            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? Directory.GetCurrentDirectory() : baseFolder)
                .TrimEnd(separators) + Path.DirectorySeparatorChar;
            var target = fullPath.TrimEnd(separators) + Path.DirectorySeparatorChar;
            var comparison = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            return target.StartsWith(root, comparison);
        }

        /// <summary>
        /// The token lasts 30 minutes from the UTC now, has the hub URL as audience and carries no
        /// issuer or subject claims.
        /// </summary>
        public string GenerateAccessToken()
        {
            var expiresAt = DateTime.UtcNow.AddMinutes(30);
            return GenerateJwtBearer(issuer: null, audience: _signalrServerName, subject: null, expires: expiresAt, signingKey: _signalrAccessKey);
        }

        public async Task ReConnect()
        {
            lock (_conn_lock)
            {
                if (_reconnecting)
                    return;
                _reconnecting = true;
            }

            // Errors from stopping are ignored, since the connection is usually already closed
            // when this runs.
            if (_connection != null)
            {
                try
                {
                    await _connection.StopAsync();
                }
                catch { }
            }

            int ConnectLogCounter = 0;
            while (true)
            {
                try
                {
                    // An already connected hub skips StartAsync and goes straight to JoinGroups; a
                    // JoinGroups failure also sends the loop round again.
                    if (_connection.State == HubConnectionState.Disconnected)
                        await _connection.StartAsync();
                    _logger.LogInformation("SignalR connection established.");
                    await JoinGroups();
                    break;
                }
                catch (Exception e)
                {
                    await Task.Delay(5000);
                    // The counter starts at 0, so the first failure is logged and then every
                    // sixtieth, about once per five minutes given the five-second delay.
                    if (ConnectLogCounter++ % 60 == 0)
                        _logger.LogError(e, $"SignalR connection failed. Will retry");
                }
            }

            // The flag is cleared only after a successful connect and join; until then the loop
            // has no other exit.
            lock (_conn_lock)
            {
                _reconnecting = false;
            }
        }

        /// <summary>
        /// Subscribes each logged-in user to two groups, their id and "Sync-Client-" plus the id,
        /// so user 42 joins "42" and "Sync-Client-42".
        /// </summary>
        public async Task JoinGroups()
        {
            var users = _downloadDbService.GetLoggedInUsers();
            // An empty user list returns without calling the hub.
            if (users != null && users.Count() < 1)
                return;

            var groupsToConnectTo = users.SelectMany(u => (new List<string> { u.ToString(), $"Sync-Client-{u}" }));

            var cts = new CancellationTokenSource();
            // The hub call is cancelled if it takes longer than 30 seconds, and ReConnect then
            // retries.
            cts.CancelAfter(millisecondsDelay: 30_000);

            _logger.LogInformation("Subscribing to the next SignalR groups: {groups}", groupsToConnectTo);
            await _connection.InvokeAsync("JoinAsync", groupsToConnectTo, cts.Token);
            _logger.LogInformation("Successfully subscribed to the next SignalR groups: {groups}", groupsToConnectTo);
        }

        public async Task NotifyUsers(List<string> recepients, SignalRMessage message)
        {
            // The message is serialized with Newtonsoft.Json, and the recipient list is passed to
            // the hub unchanged.
            await _connection.InvokeAsync("SendMessage", recepients, JsonConvert.SerializeObject(message));
        }


        /// <summary>
        /// Sets the settings.json CompanyDomain to the domain if it is not  already set
        /// </summary>
        private async Task SwitchCompanyInSettings(string userId, string domain)
        {
            if (string.IsNullOrEmpty(domain))
                return;

            var appSettingsPath = Path.Combine(Program.appDataPath, ".config", "settings.json");
            // Comments in the existing settings.json are kept while parsing rather than rejected.
            JObject settingsJson = JObject.Parse(System.IO.File.ReadAllText(appSettingsPath), new JsonLoadSettings { CommentHandling = CommentHandling.Load });

            // When the stored domain already matches, the file is not touched and no delay occurs.
            if (settingsJson["CompanyDomain"]?.ToString() == domain)
                return;

            var companies = _companyLookup.GetCompanies(userId);
            // The domain must match one of this user's companies exactly, with case counting.
            var company = companies.FirstOrDefault(t => t.Domain == domain);
            // A domain outside the user's company list leaves the settings as they are.
            if (company == null)
                return;

            settingsJson["CompanyDomain"] = company.Domain;

            // The file is overwritten, not appended to.
            using (var fw = new StreamWriter(appSettingsPath, false))
            {
                // The comment listing every available domain is written right after the
                // CompanyDomain value.
                using (JsonTextWriter writer = new JsonTextWriterWithPropertyComments(fw, new Dictionary<string, string>()
                {
                    //THIS MUST END WITH A SPACE OR THE COMMENT  WILL BE CONSUMED AS AN INVALID URI
                    ["CompanyDomain"] = " Available Companies: " + string.Join(", ", companies.Select(t => t.Domain)) + " "
                    }
                ) 
                { 
                    Formatting = Formatting.Indented 
                })
                    settingsJson.WriteTo(writer);
            }

            // This wait happens only after a write; the message handler awaits it before
            // dispatching.
            await Task.Delay(3000);
        }




        /// <summary>
        /// Used to add comments to properties
        /// https://stackoverflow.com/questions/37418212/json-net-overwrite-value/42683854#42683854
        /// </summary>
        private class JsonTextWriterWithPropertyComments : JsonTextWriter
        {
            /// <summary>
            /// Maps a JSON path to the comment text written after that property's value.
            /// </summary>
            private readonly IReadOnlyDictionary<string, string> _propertyComments;

            public JsonTextWriterWithPropertyComments(TextWriter textWriter, IReadOnlyDictionary<string, string> propertyComments) : base(textWriter)
            {
                _propertyComments = propertyComments ?? throw new ArgumentNullException(nameof(propertyComments));
            }

            /// <summary>
            /// WriteState.Property means a property name was just written, so Path names the
            /// property whose value this is; only string values whose Path matches a key, such as
            /// top-level "CompanyDomain", get a comment, giving "CompanyDomain": "x" followed by
            /// the comment.
            /// </summary>
            public override void WriteValue(string value)
            {
                string comment;
                if (WriteState == WriteState.Property && _propertyComments.TryGetValue(this.Path, out comment))
                {
                    base.WriteValue(value);
                    base.WriteComment(comment);
                    return;
                }
                base.WriteValue(value);
            }
        }
    }
}
