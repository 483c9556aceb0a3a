/*
 * Calls a remote product API and an identity server on behalf of one stored user. Each API method
 * builds a Settings scoped to the user id, reads that user's stored refresh token, and exchanges
 * it for an access token through Auth.RefreshAccessToken using the IdentityServer configuration
 * section. Most methods then call one endpoint through DraraRaApiSyncService; UserInfo calls the
 * identity server's userinfo route through DraraRaRestClient. A missing token returns a failure
 * value before any network call. A failed exchange or a false result from the sync client writes
 * an empty string over the stored refresh token, so later calls for that user stop at the empty
 * check until a new token is stored. The instance holds only the configuration and logger, so
 * calls share no other state and need no particular order.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Cyrivia.Core.Domain.Profile;
using DraraRa.Service.Helpers;
using System.Net;
using DraraRa.Service.Model.FileDownload;

namespace DraraRa.Service.Services
{
    public partial class DraraRaApiService
    {
        /// <summary>
        /// Read by every method for the IdentityServer section and CompanyDomain, and passed into
        /// each new Settings instance.
        /// </summary>
        private readonly IConfiguration _configuration;
        private readonly ILogger _logger;

        /// <summary>
        /// The logger arrives typed for Program but is kept as the non-generic interface so it can
        /// be handed on to DraraRaRestClient.
        /// </summary>
        public DraraRaApiService(IConfiguration configuration, ILogger<Program> logger)
        {
            _configuration = configuration;
            _logger = logger;
        }

        /// <summary>
        /// Returns the new access token string, or null when no token is available or the exchange
        /// fails. A caller-supplied refresh_token takes priority over the stored one.
        /// </summary>
        public string? GetAccessToken(string userId = null, string refresh_token = null)
        {
            // userId may be null; Settings is given a user with that Id and resolves the stored
            // token from it.
            var useSettings = new Settings(_configuration) { user = new Model.User { Id = userId } };

            // The ?? operator only replaces null, so an explicitly passed empty string is kept
            // here and then rejected by the IsNullOrEmpty check below.
            string? storedRefreshToken = refresh_token ?? useSettings.Get("refresh_token");

            if (string.IsNullOrEmpty(storedRefreshToken))
                return null;

            var identityServer = _configuration.GetSection("IdentityServer");

            // Authority, ClientId and ClientSecret come from configuration on every call; nothing
            // is cached, so each call makes a fresh exchange.
            var response = Auth.RefreshAccessToken(
                identityServer.GetValue<string>("Authority"),
                identityServer.GetValue<string>("ClientId"),
                identityServer.GetValue<string>("ClientSecret"),
                storedRefreshToken,
                true);

            if (response == null)
            {
                // Even when the failing token was passed in by the caller, it is the stored token
                // for userId that gets cleared.
                useSettings.Set("refresh_token", String.Empty);
                return null;
            }

            return response!;
        }

        /// <summary>
        /// Repeats the token steps of GetAccessToken, then sends the resulting bearer token to the
        /// identity server's userinfo route and maps the reply to a User.
        /// </summary>
        public Cyrivia.Core.Domain.Profile.User? UserInfo(string userId = null, string refresh_token = null)
        {
            var useSettings = new Settings(_configuration) { user = new Model.User { Id = userId } };

            string? storedRefreshToken = refresh_token ?? useSettings.Get("refresh_token");

            if (string.IsNullOrEmpty(storedRefreshToken))
                return null;

            var identityServer = _configuration.GetSection("IdentityServer");

            var access_token = Auth.RefreshAccessToken(
                identityServer.GetValue<string>("Authority"),
                identityServer.GetValue<string>("ClientId"),
                identityServer.GetValue<string>("ClientSecret"),
                storedRefreshToken,
                true);

            if (access_token == null)
            {
                useSettings.Set("refresh_token", String.Empty);
                return null;
            }

            // Only the scheme, host and port of the Authority are kept. Any path on it is dropped,
            // and the port is always written out, even a default one. That is why the request path
            // below carries the full route.
            var authUri = new Uri(identityServer.GetValue<string>("Authority"));
            string baseUrl = $"{authUri.Scheme}{Uri.SchemeDelimiter}{authUri.Host}:{authUri.Port}";

            var restClient = new DraraRaRestClient(baseUrl, _logger);
            var request = new RestRequest("/ids/connect/userinfo");
            request.AddHeader("Authorization", "Bearer " + access_token);
            // The request is synchronous; the method blocks until the identity server answers.
            var response = restClient.ExecuteSync(request);

            //If the refresh token cannot be used, stop any future requests and tell the user they must reauthenticate
            //the application before updates can commence.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                useSettings.Set("refresh_token", String.Empty);
                return null;
            }

            // The body is parsed twice: first dynamically to reach its userinfo member, then that
            // member's JSON text is deserialized into the User type.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return JsonConvert.DeserializeObject<Cyrivia.Core.Domain.Profile.User>(JsonConvert.DeserializeObject<dynamic>(response.Content).userinfo.ToString());
            }

            // Statuses other than 200 and 401 return null but leave the stored token in place.
            return null;
        }

        /// <summary>
        /// Uses only the stored token for userId. On every failure path it returns a Changes whose
        /// dictionary is empty rather than null, so callers can iterate the result without a null
        /// check.
        /// </summary>
        public Changes GetChangeList(DateTime since, string userId)
        {
            var useSettings = new Settings(_configuration) { user = new Model.User { Id = userId } };

            var changes = new Changes { changes = new Dictionary<string, string>() };

            string? storedRefreshToken = useSettings.Get("refresh_token");

            //Download the changes since
            if (string.IsNullOrEmpty(storedRefreshToken))
                return changes;

            // The sync client targets the per-user PAPIUrl from Settings plus the configured
            // CompanyDomain; it is created before the token exchange even though the exchange may
            // fail.
            var restClient = new DraraRaApiSyncService(useSettings.PAPIUrl, _configuration.GetValue<string>("CompanyDomain"));

            var identityServer = _configuration.GetSection("IdentityServer");

            var access_token = Auth.RefreshAccessToken(
                identityServer.GetValue<string>("Authority"),
                identityServer.GetValue<string>("ClientId"),
                identityServer.GetValue<string>("ClientSecret"),
                storedRefreshToken,
                true);

            //If the refresh token cannot be used, stop any future requests and tell the user they must reauthenticate
            //the application before updates can commence.
            if (access_token == null || !restClient.GetChangeList(access_token, out var response, since))
            {
                // Reached both when the exchange fails and when the sync client reports failure;
                // the out response is only read after both checks pass.
                useSettings.Set("refresh_token", String.Empty);
                return changes;
            }

            // A reply that is not 200 keeps the stored token, since the call itself got through.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return changes;
            }

            // On success the deserialized object replaces the default, so the dictionary then
            // comes from the reply body.
            return JsonConvert.DeserializeObject<Changes>(response.Content);
        }

        /// <summary>
        /// Retrieve the styles BOM materials
        /// </summary>
        /// <param name="styleId"></param>
        /// <returns></returns>
        public (bool, List<JObject>) GetStyleBomMaterials(string styleId, string userId)
        {
            // Returns a success flag with the list; on any failure the list is null.
            var useSettings = new Settings(_configuration) { user = new Model.User { Id = userId } };
            var refreshToken = useSettings.Get("refresh_token");

            if (string.IsNullOrEmpty(refreshToken))
                return (false, null);

            var restClient = new DraraRaApiSyncService(useSettings.PAPIUrl, _configuration.GetValue<string>("CompanyDomain"));

            var identityServer = _configuration.GetSection("IdentityServer");
            var access_token = Auth.RefreshAccessToken(
                identityServer.GetValue<string>("Authority"),
                identityServer.GetValue<string>("ClientId"),
                identityServer.GetValue<string>("ClientSecret"),
                refreshToken,
                true);

            //If the refresh token cannot be used, stop any future requests and tell the user they must reauthenticate
            //the application before updates can commence.
            if (access_token == null || !restClient.GetStyleBomMaterials(access_token, out var response, styleId))
            {
                useSettings.Set("refresh_token", String.Empty);
                return (false, null);
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                return (false, null);
            }

            // The body is expected to be a JSON array of BOM entries; the as cast yields null for
            // any other shape.
            var bomsObj = JsonConvert.DeserializeObject(response.Content) as JArray;

            try
            {
                // Each BOM entry is expanded over its colorPitch array, giving one object per
                // color. For example, two entries with 3 and 2 colors yield 5 objects. Each object
                // repeats the same values under two sets of names. ToList forces the lazy query to
                // run inside the try, so cast errors and a null array surface here rather than
                // later in the caller.
                var result = bomsObj.SelectMany(bom => ((JArray)bom["colorPitch"])
                .Select(col => JObject.FromObject(new
                {
                    //Metadata for the FileProcessor
                    materialId = bom["materialId"],
                    materialNumber = bom["materialNumber"],
                    materialName = bom["materialName"],
                    isGroupMaterial = col["isGroupMaterial"],
                    browzwearType = col["browzwearType"],
                    materialColorId = col["materialColorId"],
                    // The plug-in routes read every entry of materials by these names.
                    id = bom["materialId"],
                    materialColorwayId = col["materialColorId"],
                    headerName = bom["materialName"],
                    headerNumber = bom["materialNumber"],
                    materialColorwayName = col["colorName"],
                    colorName = col["colorName"],
                    origin = col["origin"],
                    preview = col["preview"],
                }))).ToList();

                return (true, result);
            }
            catch
            {
                // A malformed body reports failure but does not clear the refresh token.
                return (false, null);
            }
        }

        /// <summary>
        /// Retrieve the style's development materials
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="styleId"></param>
        /// <param name="versionId"></param>
        /// <returns></returns>
        public (bool, object?) GetStyle3DDevelopmentMaterials(string userId, string styleId, string versionId)
        {
            // Returns the 3D materials object with the BOM color materials appended to its
            // materials array, or (false, null) on failure.
            var useSettings = new Settings(_configuration) { user = new Model.User { Id = userId } };
            var refreshToken = useSettings.Get("refresh_token");

            if (string.IsNullOrEmpty(refreshToken))
                return (false, null);

            var restClient = new DraraRaApiSyncService(useSettings.PAPIUrl, _configuration.GetValue<string>("CompanyDomain"));

            var identityServer = _configuration.GetSection("IdentityServer");
            var access_token = Auth.RefreshAccessToken(
                identityServer.GetValue<string>("Authority"),
                identityServer.GetValue<string>("ClientId"),
                identityServer.GetValue<string>("ClientSecret"),
                refreshToken,
                true);

            // The interpolated string contains no expressions; its doubled braces become single
            // ones, leaving structured-log placeholders. The third argument is a fixed label, not
            // a URL.
            _logger.LogInformation($"Getting the list of 3D materials from style {{styleid}} and version {{version}} from {{url}}", styleId, versionId, "Get3DDevelopmentMaterials");

            //If the refresh token cannot be used, stop any future requests and tell the user they must reauthenticate
            //the application before updates can commence.
            if (access_token == null || !restClient.GetStyle3DDevelopmentMaterials(access_token, out var response, styleId, versionId))
            {
                // The logged reason names the token even when the sync client's call was what
                // failed.
                useSettings.Set("refresh_token", String.Empty);
                _logger.LogError("Failed while getting the list of 3D materials. Refresh token is invalid");
                return (false, null);
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                _logger.LogError("Failed while getting the list of 3D materials. Refresh token is invalid. Response code doesnt indicate success {code}. Response content: {content}", response.StatusCode.ToString(), response.Content);
                return (false, null);

            }

            // The body is expected to be a JSON object with a materials array.
            var mats3D = JsonConvert.DeserializeObject(response.Content) as JObject;
            // This nested call repeats the whole token exchange and request, and it can clear the
            // stored token on its own failure. When it fails, an empty array is merged, so
            // materials stays unchanged. Merge edits mats3D in place, and that same object is
            // returned.
            var getStyleBomMaterials = GetStyleBomMaterials(styleId, userId);
            ((mats3D["materials"] as JArray)).Merge(
                getStyleBomMaterials.Item1 ?
                JArray.FromObject(getStyleBomMaterials.Item2)
                : new JArray());

            // The full merged object is serialized into the log on each success.
            _logger.LogInformation("Succenssfully received 3D materials from style {styleid} and version {version}. Materials: {materials}", styleId, versionId, JsonConvert.SerializeObject(mats3D));
            return (true, mats3D);
        }


        /// <summary>
        /// Retrieve the style's development colors
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="styleId"></param>
        /// <param name="versionId"></param>
        /// <returns></returns>
        public (bool, object?) GetStyle3DDevelopmentColors(string userId, string styleId, string versionId)
        {
            // Same token and failure handling as the materials method, but the colors reply is
            // returned as-is without merging.
            var useSettings = new Settings(_configuration) { user = new Model.User { Id = userId } };
            var refreshToken = useSettings.Get("refresh_token");

            if (string.IsNullOrEmpty(refreshToken))
                return (false, null);

            var restClient = new DraraRaApiSyncService(useSettings.PAPIUrl, _configuration.GetValue<string>("CompanyDomain"));

            var identityServer = _configuration.GetSection("IdentityServer");
            var access_token = Auth.RefreshAccessToken(
                identityServer.GetValue<string>("Authority"),
                identityServer.GetValue<string>("ClientId"),
                identityServer.GetValue<string>("ClientSecret"),
                refreshToken,
                true);
            //If the refresh token cannot be used, stop any future requests and tell the user they must reauthenticate
            //the application before updates can commence.
            if (access_token == null || !restClient.GetStyle3DDevelopmentColors(access_token, out var response, styleId, versionId))
            {
                useSettings.Set("refresh_token", String.Empty);
                return (false, null);

            }
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return (false, null);

            }

            // The as cast yields null when the body is not an array, yet the flag is still true in
            // that case.
            var colorArray = JsonConvert.DeserializeObject(response.Content) as JArray;
            return (true, colorArray);
        }

        /// <summary>
        /// Re-upload the 3D image after processing
        /// </summary>
        /// <param name="headerId"></param>
        /// <param name="masterFolder"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool ReUploadMetadata(string userId, string headerId, string masterFolder, string filePath)
        {
            // Uploads the file at filePath through UploadStyleImage, tagged with masterFolder and
            // headerId. It returns true only for a 200 reply.
            var useSettings = new Settings(_configuration) { user = new Model.User { Id = userId } };
            var refreshToken = useSettings.Get("refresh_token");
            if (string.IsNullOrEmpty(refreshToken)) return false;
            var restClient = new DraraRaApiSyncService(useSettings.PAPIUrl, _configuration.GetValue<string>("CompanyDomain"));
            var identityServer = _configuration.GetSection("IdentityServer");
            var access_token = Auth.RefreshAccessToken(
                identityServer.GetValue<string>("Authority"),
                identityServer.GetValue<string>("ClientId"),
                identityServer.GetValue<string>("ClientSecret"),
                refreshToken,
                true);

            //If the refresh token cannot be used, stop any future requests and tell the user they must reauthenticate
            //the application before updates can commence.
            if (access_token == null || !restClient.UploadStyleImage(access_token, filePath, out var response, masterFolder, headerId))
            {
                useSettings.Set("refresh_token", String.Empty);
                return false;
            }
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return false;
            }
            return true;
        }

        public string GetLastUsedCurrentUserEnvironment(string userId)
        {
            // The fallback returned from every path that fails or finds no environment value.
            string result = "UNKNOWN";
            var useSettings = new Settings(_configuration) { user = new Model.User { Id = userId } };
            var refreshToken = useSettings.Get("refresh_token");
            if (string.IsNullOrEmpty(refreshToken)) return result;
            // Built from the same per-user PAPIUrl and CompanyDomain as the other sync calls.
            var restClient = new DraraRaApiSyncService(useSettings.PAPIUrl, _configuration.GetValue<string>("CompanyDomain"));
            var identityServer = _configuration.GetSection("IdentityServer");
            var access_token = Auth.RefreshAccessToken(
                identityServer.GetValue<string>("Authority"),
                identityServer.GetValue<string>("ClientId"),
                identityServer.GetValue<string>("ClientSecret"),
                refreshToken,
                true);

            //If the refresh token cannot be used, stop any future requests and tell the user they must reauthenticate
            //the application before updates can commence.
            if (access_token == null || !restClient.GetLastCurrentUserEnvironment(access_token, out var response))
            {
                // Token is cleared as in the other methods, and the caller still gets the fallback
                // string rather than an error.
                useSettings.Set("refresh_token", String.Empty);
                return result;
            }
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return result;
            }

            // Parsed dynamically because only one member, environment, is read from the profile
            // reply.
            dynamic profileObj = JsonConvert.DeserializeObject(response.Content);
            try
            {
                // A missing or empty environment keeps the fallback. If the parsed value is not an
                // object, the runtime binder throws and the empty catch keeps the fallback too.
                result = string.IsNullOrEmpty(profileObj.environment?.ToString()) ? result : profileObj.environment.ToString();
            }
            catch { }
            return result;
        }
    }
}
