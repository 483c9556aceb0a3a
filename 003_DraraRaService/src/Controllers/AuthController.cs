/*
 * Completes an OAuth authorization-code login and ends it on logout. Callback checks the returned
 * state against the one stored in the service-wide settings slot, which is keyed to the Guid.Empty
 * user. It then exchanges the code for a refresh token, resolves the user and stores the token
 * under that user's settings. It records that user as current, fills a missing company domain in
 * settings.json and queues background jobs. Logoff reads the current user id from the same slot,
 * blanks that user's token and sends the browser to the authority's logout page.
 */
using DraraRa.Service.Helpers;
using DraraRa.Service.Model;
using DraraRa.Service.Services;
using DraraRa.Service.Tasks;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DraraRa.Service.Controllers
{
    /// <summary>
    /// No authentication is required here, because both actions work from stored settings rather
    /// than from the request's identity.
    /// </summary>
    [AllowAnonymous]
    public class AuthController : Controller
    {
        private readonly IConfiguration _configuration;
        private readonly ProfileLookupService _companyLookup;
        private readonly ILogger<Program> _logger;

        public AuthController(IConfiguration configuration, ProfileLookupService companyLookup, ILogger<Program> logger)
        {
            _configuration = configuration;
            _companyLookup = companyLookup;
            _logger = logger;
        }

        [HttpGet]
        public IActionResult Callback([FromQuery] string code, [FromQuery] string state)
        {
            // Without a code there is nothing to exchange, so the request is refused before any
            // settings are read.
            if (string.IsNullOrEmpty(code)) return new ForbidResult();
            // Only a callback carrying the state of an authorize URL this service handed out is taken.
            var currentUserSettings = new Services.Settings(_configuration) { user = new User { Id = Guid.Empty.ToString() } };
            if (string.IsNullOrEmpty(state) || state != currentUserSettings.Get("login_state")) return new ForbidResult();

            var identity = _configuration.GetSection("IdentityServer");
            // The redirect URI must equal the one sent in the authorize request built by
            // HasRefreshAttibute, because the authority checks that they match when it exchanges
            // the code.
            var refreshToken = Auth.GetRefreshToken(
                code,
                identity.GetValue<string>("Authority"),
                identity.GetValue<string>("ClientId"),
                identity.GetValue<string>("ClientSecret"),
                _configuration.GetValue<string>("SelfAddress") + "/Auth/Callback")
                ?.RefreshToken;

            // Both a null exchange result and a result without a token end up here through the ?.
            // operator.
            if (string.IsNullOrEmpty(refreshToken))
            {
                _logger.LogError("Autrorization callback error. Could not exchange code for refresh token.");
                return StatusCode(403, Json("Error happened during authorization process while receiving refresh token. Please contact support."));
            }

            var api = new DraraRaApiService(_configuration, _logger);

            var user = api.UserInfo(null, refreshToken);

            if (user is null)
            {
                _logger.LogError("Autrorization callback error. Could not get user info");
                return StatusCode(403, Json("Error happened during authorization process while receiving refresh token. Please contact support."));
            }

            // The token goes into the user's own settings, while the current-user id and state
            // stay in the shared slot, where Logoff reads them back.
            var settings = new Services.Settings(_configuration) { user = new User { Id = user.Id } };
            settings.Set("refresh_token", refreshToken);
            currentUserSettings.Set("currentUserId", user.Id);
            // Clearing the stored state makes a replay of this same callback fail the state check
            // above.
            currentUserSettings.Set("login_state", "");
            AddCompaniesToSettingsFile(user.Id);

            // Hangfire runs these jobs later, so the response does not wait for them.
            BackgroundJob.Enqueue<SignalrTask>(x => x.JoinGroups());
            BackgroundJob.Enqueue<EnvironmentAutoswitch>(x => x.AutoSwitchEnvironment());
            
            _logger.LogInformation("User with id: {user} successfully logged in.", user.Id);
            return View("CanClose");
        }

        [HttpGet("Logout")]
        public IActionResult Logoff()
        {
            var currentUserSettings = new Services.Settings(_configuration) { user = new User { Id = Guid.Empty.ToString() } };

            var currentUsrId = currentUserSettings.Get("currentUserId");
            // When no user is logged in there is nothing to clear, so the action returns a plain
            // 200.
            if (string.IsNullOrEmpty(currentUsrId) || currentUsrId == Guid.Empty.ToString())
            {
                return Ok();
            }
            var settings = new Services.Settings(_configuration) { user = new User { Id = currentUsrId } };
            // Only the token is blanked and currentUserId stays set, so the next filtered request
            // gets the login URL again.
            settings.Set("refresh_token", "");

            var identity = _configuration.GetSection("IdentityServer");
            var authority = identity.GetValue<string>("Authority");
            var authorityUrl = $"{authority}/logout";
            return Redirect(authorityUrl);
        }
        /// <summary>
        /// This only acts when CompanyDomain is empty: it picks the first company returned for the
        /// user and rewrites the whole file.
        /// </summary>
        private void AddCompaniesToSettingsFile(string userId)
        {
            var filePath = Path.Combine(Program.appDataPath, ".config", "settings.json");
            var json = System.IO.File.ReadAllText(filePath);
            // Loading comments keeps the comments already in the file, so they are written back
            // out.
            var jsonObj = JObject.Parse(json, new JsonLoadSettings() { CommentHandling = CommentHandling.Load });
            //yield update if someone use an old version of .config/settings.json file
            if (string.IsNullOrEmpty(jsonObj.Value<string>("CompanyDomain")))
            {
                var userCompanies = _companyLookup.GetCompanies(userId);
                // First() throws when the lookup returns no companies; by then the refresh token
                // and current user are already saved.
                var firstCompany = userCompanies.First();
                jsonObj["CompanyDomain"] = firstCompany.Domain;
                // Passing false truncates and overwrites the file instead of appending to it.
                using (var writer = new StreamWriter(filePath, false))
                using (var jsonWriter = new JsonTextWriterWithPropertyComments(writer, new Dictionary<string, string>()
                {
                    ["CompanyDomain"] = " Available Companies: " + string.Join(", ", userCompanies.Select(t => t.Domain)) + " "
                }) { Formatting = Formatting.Indented })
                {
                    jsonObj.WriteTo(jsonWriter);
                }
            }
        }

        private class JsonTextWriterWithPropertyComments : JsonTextWriter
        {
            private readonly IReadOnlyDictionary<string, string> _propertyComments;

            public JsonTextWriterWithPropertyComments(TextWriter textWriter, IReadOnlyDictionary<string, string> propertyComments)
                : base(textWriter)
            {
                _propertyComments = propertyComments ?? throw new ArgumentNullException(nameof(propertyComments));
            }
            public override void WriteValue(string value)
            {
                if (this.WriteState == WriteState.Property && _propertyComments.TryGetValue(Path, out var commentString))
                {
                    base.WriteValue(value);
                    this.WriteComment(commentString);
                    return;
                }
                base.WriteValue(value);
            }
        }

    }
}
