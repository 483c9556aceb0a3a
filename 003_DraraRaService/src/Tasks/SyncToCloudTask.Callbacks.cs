/*
 * Notifies a remote API once uploads finish. Callback and CallbackTurntable each read the user's
 * stored refresh token, exchange it for an access token at the configured IdentityServer, and
 * build a URL on settings.PAPIUrl carrying header, company and metadata query parameters. They
 * then POST a JSON body synchronously. A missing token or a failed refresh returns Unauthorized
 * instead of throwing. Any non-OK response or other exception marks the upload record FAILED at
 * 100 percent through UpdateStatus and is rethrown. CheckHeaderExists repeats the same token steps
 * to ask whether a named header exists, while HasImageSubfolders only inspects the local disk.
 */
using DraraRa.Service.Helpers;
using DraraRa.Service.Model;
using DraraRa.Service.Services;
using Dapper.FluentMap.Mapping;
using Hangfire;
using Microsoft.Extensions.Hosting;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using RestSharp;
using System.Collections.Concurrent;
using System.Data;
using System.Dynamic;
using System.IO.Compression;
using System.Net;
using Cyrivia.Core.Domain;
using Cyrivia.Core.Domain.Storage;
using Directory = System.IO.Directory;
using File = System.IO.File;
using Path = System.IO.Path;
using Task = System.Threading.Tasks.Task;

namespace DraraRa.Service.Tasks
{
    public partial class SyncToCloudTask
    {
        /// <summary>
        /// Hangfire makes no retries here, so the rethrow in the catch block moves the job straight
        /// to the failed state.
        /// </summary>
        [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
        public async Task<HttpStatusCode> Callback(Guid dbrecordId, string masterFolder, string companyId, List<FilePreview> files, string metadata, string headerId, Cyrivia.Core.Domain.Profile.User user, bool notifyFrontend, Dictionary<string, string> fileMetadata, string methodName= "MetadataImageUploadCallback")
        {
            // Settings receives only the caller's id, copied from the domain user, and the token
            // reads and writes below go through it.
            var settings = new Settings(_configuration)
            {
                user = new Model.User() { Id = user.Id }
            };
            // The same context string tags every log line of this call, so start, payload, success
            // and error entries can be matched up.
            var ctx = $"header id : {headerId} , user id: {user.Id} , username: {user.UserName} ";
            _logger.LogInformation("Starting Image upload CALLBACK call for {ctx}", ctx);
            try
            {
                var token = settings.Get("refresh_token");
                // Returning Unauthorized here does not throw, so no FAILED status is written and
                // Hangfire records the job as succeeded.
                if (String.IsNullOrEmpty(token))
                    return HttpStatusCode.Unauthorized;
                var identityConfig = _configuration.GetSection("IdentityServer");
                var accessToken = Helpers.Auth.RefreshAccessToken(identityConfig.GetValue<string>("Authority"), identityConfig.GetValue<string>("ClientId"),
                       identityConfig.GetValue<string>("ClientSecret"), token);
                if (accessToken==null)
                {
                    // A refresh that yields no access token clears the stored refresh token before
                    // returning Unauthorized.
                    settings.Set("refresh_token", string.Empty);
                    return HttpStatusCode.Unauthorized;
                }
                // The text "api/" is appended directly to PAPIUrl, so that value must end with a
                // slash. headerId, companyId and masterFolder go in unescaped. Only this variant
                // adds failOnError=true.
                var url = $"{settings.PAPIUrl}api/{_configuration.GetValue<string>("CompanyDomain")}/{masterFolder}/{methodName}?headerId={headerId}&c={companyId}&failOnError=true";
                if (notifyFrontend)
                    url += "&notify=true";
                // Metadata keys and values are added to the query string URL-encoded. A null
                // fileMetadata adds no parameters.
                foreach (var item in fileMetadata ?? new Dictionary<string, string>())
                {
                    // For example, key "a b" with a null value appends "&a%20b=".
                    url += "&" + Uri.EscapeDataString(item.Key) + "=" + Uri.EscapeDataString(item.Value ?? "");
                }
                var client = new DraraRaRestClient(url, _logger);
                client.AddDefaultHeader("Authorization", "Bearer " + accessToken);
                var request = new RestRequest(string.Empty, Method.Post);
                // The anonymous object is serialized with the property names Files, CompanyId,
                // User and Metadata. Here metadata is passed through as an already-built string.
                var requestBody = new
                {
                    Files = files,
                    CompanyId = companyId,
                    User = user,
                    Metadata = metadata,
                };
                request.AddJsonBody(requestBody);
                // The whole payload, including the user object, is written to the log.
                _logger.LogInformation("Performing CALLBACK call to url: {url} with payload {payload} for {ctx}", url,
                      JsonConvert.SerializeObject(requestBody), ctx);
                // The request runs synchronously even though the method is async.
                var response = client.ExecuteSync(request);
                // Only 200 counts as success, so 201 or 204 also throw. The message joins the
                // transport error text with the response body.
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new Exception(response.ErrorMessage + response.Content);
                _logger.LogInformation("CALLBACK call successfully completed for {ctx}", ctx);
                return response.StatusCode;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during Image upload CALLBACK call for {ctx}", ctx);
                // UpdateStatus is awaited before the rethrow. If it throws, that exception escapes
                // instead of the original.
                await UpdateStatus(uploadId: dbrecordId, "FAILED", percent: 100, userId: user.Id, description: $"Error while calling DraraRa attributes update. {ex}");
                throw ex;
            }
        }

        
        /// <summary>
        /// Unlike Callback, this targets the fixed TurntableUploadCallback action, sends no
        /// failOnError flag and drops the "fileinfo" metadata key from the URL. It also builds
        /// Metadata itself from fileMetadata.
        /// </summary>
        [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
        public async Task<HttpStatusCode> CallbackTurntable(Guid dbrecordId, string masterFolder, string companyId, Dictionary<string, List<FilePreview>> files, string headerId, Cyrivia.Core.Domain.Profile.User user, bool notifyFrontend, Dictionary<string, string> fileMetadata)
        {
            var ctx = $"header id : {headerId} , user id: {user.Id} , username: {user.UserName} ";
            _logger.LogInformation("Starting TURNTABLE CALLBACK call for {ctx}", ctx);
            try
            {
                // Here Settings is created inside the try, so a failure while constructing it also
                // marks the upload FAILED.
                var settings = new Settings(_configuration)
                {
                    user = new Model.User() { Id = user.Id }
                };
                var token = settings.Get("refresh_token");
                if (String.IsNullOrEmpty(token))
                    return HttpStatusCode.Unauthorized;
                var identityConfig = _configuration.GetSection("IdentityServer");
                var accessToken = Helpers.Auth.RefreshAccessToken(identityConfig.GetValue<string>("Authority"), identityConfig.GetValue<string>("ClientId"),
                       identityConfig.GetValue<string>("ClientSecret"), token);
                if (accessToken == null)
                {
                    settings.Set("refresh_token", string.Empty);
                    return HttpStatusCode.Unauthorized;
                }
                var url = $"{settings.PAPIUrl}api/{_configuration.GetValue<string>("CompanyDomain")}/{masterFolder}/TurntableUploadCallback?headerId={headerId}&c={companyId}";
                if (notifyFrontend)
                    url += "&notify=true";
                foreach (var item in fileMetadata ?? new Dictionary<string, string>())
                {
                    // The match is exact and case-sensitive, so "FileInfo" would still be added.
                    // The skipped key remains inside the Metadata JSON body.
                    if(!new[] { "fileinfo" }.Contains(item.Key))
                        url += "&" + Uri.EscapeDataString(item.Key) + "=" + Uri.EscapeDataString(item.Value ?? "");
                }
                var client = new DraraRaRestClient(url, _logger);
                client.AddDefaultHeader("Authorization", "Bearer " + accessToken);
                var request = new RestRequest(string.Empty, Method.Post);
                // Copying into an ExpandoObject makes each dictionary key a JSON property of
                // Files. For example, {"front": [a, b]} becomes "Files": {"front": [a, b]}.
                var filesPayload = new ExpandoObject();
                var dataAsDict = (IDictionary<string, object>)filesPayload;
                foreach (var kvp in files)
                {
                   dataAsDict[kvp.Key] = kvp.Value;
                }
                var requestBody = new
                {
                    Files = filesPayload,
                    CompanyId = companyId,
                    User = user,
                    Metadata = JsonConvert.SerializeObject(fileMetadata),
                };
                request.AddJsonBody(requestBody);
                _logger.LogInformation("Performing TURNTABLE CALLBACK call to url: {url} with payload {payload} for {ctx}", url,
                    JsonConvert.SerializeObject(requestBody), ctx);
                var response = client.ExecuteSync(request);
                // As in Callback, any status other than 200 is treated as an error.
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new Exception(response.ErrorMessage + response.Content);
                _logger.LogInformation("TURNTABLE CALLBACK call successfully completed for {ctx}", ctx);
                return response.StatusCode;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during TURNTABLE CALLBACK call for {ctx}", ctx);
                // The description names the turntable update, which tells these failures apart
                // from image callback failures.
                await UpdateStatus(uploadId: dbrecordId, "FAILED", percent: 100, userId: user.Id, description: $"Error while calling DraraRa turntable update. {ex}");
                throw ex;
            }
        }



        /// <summary>
        /// This returns true when at least one direct subfolder of folder holds a .jpg or .png file at
        /// its top level. The extension check ignores case, so "A.JPG" counts. Deeper files and
        /// files directly in folder are not checked. A folder that is missing or unreadable throws.
        /// </summary>
        internal static bool HasImageSubfolders(string folder)
        {
            return Directory.GetDirectories(folder).Any(subfolder => Directory.GetFiles(subfolder, "*.*", SearchOption.TopDirectoryOnly).Any(file => file.ToLower().EndsWith(".jpg") || file.ToLower().EndsWith(".png")));
        }

        /// <summary>
        /// A missing or unrefreshable token yields (false, null, null), the same tuple as a header
        /// that does not exist, so callers cannot tell the two apart.
        /// </summary>
        private async Task<(bool headerFound, string bpHeaderId, string bpMasterFolder)> CheckHeaderExists(Guid dbrecordId, 
            string userId, string filePath, string name, string masterFolder)
        {
            var settings = new Settings(_configuration)
            {
                user = new Model.User() { Id = userId }
            };
            var token = settings.Get("refresh_token");
            if (String.IsNullOrEmpty(token))
                return (false, null, null);
            var identityConfig = _configuration.GetSection("IdentityServer");
            // The token exchange matches the callbacks, including clearing the stored refresh
            // token when no access token comes back.
            var accessToken = Auth.RefreshAccessToken(
                 identityConfig.GetValue<string>("Authority"), identityConfig.GetValue<string>("ClientId"), identityConfig.GetValue<string>("ClientSecret"), token);
            if (accessToken == null)
            {
                settings.Set("refresh_token", string.Empty);
                return (false, null, null);
            }
            // A new HttpClient is created on each call.
            var client = new HttpClient();
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
            // name is URL-encoded but masterFolder is inserted as is.
            var response = await client.GetAsync(settings.PAPIUrl +
                 $"api/{_configuration.GetValue<string>("CompanyDomain")}/Sync/Header/CheckIfExists?name={System.Web.HttpUtility.UrlEncode(name)}&masterFolder={masterFolder}");

            // A non-OK response throws with its status and body. Unlike the callbacks, no upload
            // status is updated here.
            if (response.StatusCode != HttpStatusCode.OK)
                throw new Exception(string.Format("Server responded with status {0} and message {1}", response.StatusCode, await response.Content.ReadAsStringAsync()));
            var result = await response.Content.ReadAsStringAsync();
            // The response must contain a boolean headerFound; the cast throws if it is missing or
            // null.
            dynamic data = JsonConvert.DeserializeObject<dynamic>(result);
            if (!(bool)data.headerFound)
                return (false, null, null);
            // headerId and masterFolder are read only when a header was found; a missing field
            // then casts to null.
            return (true, (string)data.headerId, (string)data.masterFolder);
        }
    }

}
