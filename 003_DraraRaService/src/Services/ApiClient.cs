using DraraRa.Service.Helpers;
using DraraRa.Service.Model;
using Microsoft.Extensions.Configuration;
using RestSharp;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace DraraRa.Service.Services
{
    /// <summary>
    /// ApiClient wraps RestClient to provide access token management.
    /// It automatically handles access token refresh and retries requests if authentication fails.
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// One instance keeps its token across calls, so a refreshed token is reused until the API
        /// rejects it.
        /// </summary>
        private readonly IRestClient _restClient;
        private string _accessToken;
        private readonly Func<string> accessTokenProvider;

        /// <summary>
        /// ApiClient constructor that takes an IRestClient and a access token provider.
        /// </summary>
        private ApiClient(IRestClient restClient, Func<string> accessTokenProvider)
        {
            _restClient = restClient;
            this.accessTokenProvider = accessTokenProvider;
        }

        /// <summary>
        /// This method executes a RestRequest synchronously and has the flow of:
        /// The method checks if an access token is available; if not, it retrieves a new one using the access token provider.
        /// 
        /// It adds the access token to the request headers and executes the request using the underlying IRestClient.
        /// If the response returns a 401 Unauthorized status, indicating that the access token may have expired,
        /// it retrieves a new access token and retries the request with the updated token.
        /// 
        /// This approach ensures that requests are authenticated properly while handling
        /// token expiration seamlessly.
        /// </summary>
        /// <param name="request">The RestRequest to execute.</param>  
        public RestResponse? Execute(RestRequest request)
        {
            // When there is no cached token, one is fetched. A null return means no token could be
            // obtained, which is different from an HTTP failure.
            if (string.IsNullOrEmpty(_accessToken))
            {
                _accessToken = accessTokenProvider();
                if (string.IsNullOrEmpty(_accessToken))
                {
                    return null;
                }
            }
            request.AddHeader("Authorization", $"Bearer {_accessToken}");
            var response = _restClient.Execute(request);
            // A 401 triggers exactly one refresh and one retry. If the second attempt also returns
            // 401, that response is returned as is.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                _accessToken = accessTokenProvider();
                if (string.IsNullOrEmpty(_accessToken))
                {
                    return null;
                }
                // The retry carries only the new Authorization header, replacing the rejected one.
                request.AddOrUpdateHeader("Authorization", $"Bearer {_accessToken}");
                response = _restClient.Execute(request);
            }
            return response;
        }

        /// <summary>
        /// Asynchronous method to execute a RestRequest with access token management.
        /// This method has the flow of:
        /// 
        /// The method checks if an access token is available; if not, it retrieves a new one using the access token provider.
        /// 
        /// It adds the access token to the request headers and executes the request using the underlying IRestClient.
        /// If the response returns a 401 Unauthorized status, indicating that the access token may have expired,
        /// it retrieves a new access token and retries the request with the updated token.
        /// 
        /// This approach ensures that requests are authenticated properly while handling
        /// token expiration seamlessly.
        /// </summary>
        public async Task<RestResponse?> ExecuteAsync(RestRequest request, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(_accessToken))
            {
                _accessToken = accessTokenProvider();
                if (string.IsNullOrEmpty(_accessToken))
                {
                    return null;
                }
            }
            request.AddHeader("Authorization", $"Bearer {_accessToken}");
            var response = await _restClient.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
            // Follows the same single-retry rule on 401 as Execute, and the cancellation token is
            // passed to both attempts.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                _accessToken = accessTokenProvider();
                if (string.IsNullOrEmpty(_accessToken))
                {
                    return null;
                }
                // As in Execute, the retried request holds only the new Authorization header.
                request.AddOrUpdateHeader("Authorization", $"Bearer {_accessToken}");
                response = await _restClient.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
            }
            return response;
        }

        /// <summary>
        /// Factory method to create an ApiClient instance configured with access token management.
        /// </summary>
        /// <param name="configuration"> application configuration </param>
        public static ApiClient CreatePublicApiClient(IConfiguration configuration, string userId)
        {
            var settings = new Settings(configuration) { user = new User() { Id = userId } };
            var identityConfig = configuration.GetSection("IdentityServer");

            // The base URL is the configured PAPIUrl with any trailing slash removed, plus "/api/"
            // and the CompanyDomain value. If PAPIUrl is null, it starts with "/api/".
            var restClient = new DraraRaRestClient(settings.PAPIUrl?.TrimEnd('/') + "/api/" + configuration.GetValue<string>("CompanyDomain"));

            var apiClient = new ApiClient(
                restClient,
                () =>
                {
                    // The refresh token is read from the per-user settings on every call, so a
                    // token stored later is picked up. With no refresh token the provider returns
                    // an empty string, and Execute then returns null.
                    var refreshToken = settings.Get("refresh_token");
                    if (!string.IsNullOrEmpty(refreshToken))
                        return Auth.RefreshAccessToken(identityConfig.GetValue<string>("Authority"), identityConfig.GetValue<string>("ClientId"), identityConfig.GetValue<string>("ClientSecret"), refreshToken);
                    else
                        return string.Empty;
                }
            );

            return apiClient;
        }
    }
}
