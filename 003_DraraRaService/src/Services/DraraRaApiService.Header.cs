/*
 * Retrieves one header record for a user from a remote API and maps the JSON reply into a
 * DraraRaHeader. The user's stored refresh token is exchanged for an access token using the
 * IdentityServer configuration section, and that token is passed to
 * DraraRaApiSyncService.GetOneHeader. Every failure returns (false, null), and only an
 * authorization failure also clears the stored refresh token.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using DraraRa.Service.Helpers;
using Newtonsoft.Json;
using RestSharp;
using System.Net;

namespace DraraRa.Service.Services
{
    /// <summary>
    /// API Service calls
    /// </summary>
    public partial class DraraRaApiService
    {
        /// <summary>
        /// Gets header information.
        /// </summary>
        /// <param name="headerId">Style id</param>
        /// <param name="masterFolder">Master folder</param>
        /// <param name="userId">User Id</param>
        public (bool, Model.DraraRa.DraraRaHeader) GetHeader(string headerId, string masterFolder, string userId)
        {
            _logger.LogInformation("Getting {masterfolder} information for header:{styleid} and user:{userid}", masterFolder, headerId, userId);

            var settings = new Settings(_configuration) { user = new Model.User() { Id = userId } };

            var previousRefreshToken = settings.Get("refresh_token");
            // A missing or empty token ends the call before the identity server or the API is
            // contacted.
            if (string.IsNullOrEmpty(previousRefreshToken))
            {
                _logger.LogError("Refresh token is not found. User must login first.");
                return (false, null);
            }

            _logger.LogInformation("Acquiring Access Token.");
            var apiService = new DraraRa.Service.Services.DraraRaApiSyncService(settings.PAPIUrl, _configuration.GetValue<string>("CompanyDomain"));
            var identityServerSettings = _configuration.GetSection("IdentityServer");
            var accessToken = DraraRa.Service.Helpers.Auth.RefreshAccessToken(identityServerSettings.GetValue<string>("Authority"),
                identityServerSettings.GetValue<string>("ClientId"),
                identityServerSettings.GetValue<string>("ClientSecret"),
                previousRefreshToken, true);

            dynamic result;
            // Because of short-circuiting, a null access token skips the API call, and both cases
            // are handled as declined authorization.
            if (accessToken == null || !apiService.GetOneHeader(accessToken, out RestResponse response, headerId, masterFolder))
            {
                _logger.LogError("API declined authorization. Performing user logoff.");
                // Blanking the stored token makes every later call stop at the empty-token check
                // until the user logs in again.
                settings.Set("refresh_token", string.Empty);
                return (false, null);
            }

            // An authorized but non-OK reply, such as 404, fails without touching the stored
            // token.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                _logger.LogError("Style Get API response code does not indicate success code:{code}, content:{content}", response.StatusCode, response.Content);
                return (false, null);
            }
            else
            {
                result = JsonConvert.DeserializeObject(response.Content);
                _logger.LogInformation("Successfully received style info: {style}", response.Content);
                // Fields are read from the dynamic JSON object, so an empty or missing headerName
                // becomes "Unnamed". A reply without headerData or frontImage gives a null Origin.
                var header = new Model.DraraRa.DraraRaHeader {
                    HeaderId = result["id"],
                    HeaderName = string.IsNullOrEmpty(result["headerName"]?.ToString()) ? "Unnamed" : result["headerName"],
                    HeaderNumber = result["headerNumber"],
                    Origin = result["headerData"]?["frontImage"]?["origin"],
                    };

                return (true, header);
            }
        }
    }
}
