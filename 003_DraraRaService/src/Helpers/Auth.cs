/*
 * Obtains and renews OAuth access tokens from a token endpoint and keeps the login state value.
 * GetRefreshToken trades an authorization code for a refresh token and an access token.
 * RefreshAccessToken later trades the refresh token for a new access token. It first looks in a
 * memory cache shared by the whole process, and checks any cached token's exp claim through
 * IsTokenValid and GetTokenExpirationTime. LoginState stores a random state value through the
 * settings service.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Caching.Memory;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;
using Serilog;

namespace DraraRa.Service.Helpers;

public static class Auth
{
    /// <summary>
    /// Reads the token without checking its signature and returns its first exp claim as a number.
    /// It throws if the token is malformed, has no exp claim, or the claim is not an integer;
    /// RefreshAccessToken catches these.
    /// </summary>
    private static long GetTokenExpirationTime(string token)
    {
        var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
        var jwtToken = handler.ReadJwtToken(token);

        var tokenExp = jwtToken.Claims.First(claim => claim.Type.Equals("exp")).Value;
        var ticks = long.Parse(tokenExp);
        return ticks;
    }

    private static bool IsTokenValid(string token)
    {
        var tokenTicks = GetTokenExpirationTime(token);
        // The exp value is read as Unix seconds, and a token that expires at exactly the current
        // instant still counts as valid.
        var tokenDate = DateTimeOffset.FromUnixTimeSeconds(tokenTicks).UtcDateTime;

        var now = DateTime.UtcNow;

        var valid = tokenDate >= now;

        return valid;
    }


    /// <summary>
    /// The state sent with every authorize URL and checked by /Auth/Callback: a random value kept
    /// in the global settings rows until a login completes, so a code obtained elsewhere is refused.
    /// </summary>
    public static string LoginState(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        var settings = new Services.Settings(configuration) { user = new Model.User { Id = Guid.Empty.ToString() } };
        var state = settings.Get("login_state");
        // A new value is made only when none is stored yet. 16 random bytes give a 32-character
        // hex string, and later calls return that string unchanged.
        if (string.IsNullOrEmpty(state))
            settings.Set("login_state", state = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)));
        return state;
    }

    /// <summary>
    /// Uses the authorization_code grant. callbackUrl has to match the redirect URI sent on the
    /// authorize request. Any status other than 200 gives null rather than an exception.
    /// </summary>
    public static Token GetRefreshToken(string authorizationCode,
        string authEndpointUrl, string clientId, string clientSecret, string callbackUrl)
    {
        var client = new RestClient(authEndpointUrl, configureSerialization: s => s.UseNewtonsoftJson());
        var request = new RestRequest("connect/token", Method.Post);
        request.AddParameter("grant_type", "authorization_code");
        request.AddParameter("code", authorizationCode);
        request.AddParameter("client_id", clientId);
        request.AddParameter("client_secret", clientSecret);
        request.AddParameter("redirect_uri", callbackUrl);

        var response = client.Execute<dynamic>(request);
        if(response.StatusCode == HttpStatusCode.OK)
        {
            return new Token()
            {
                RefreshToken = response.Data["refresh_token"],
                AccessToken = response.Data["access_token"],
            };
        }

        return null;
    }

    
    /// <summary>
    /// One cache for all callers. The key is endpoint, client id, secret and refresh token joined
    /// with no separator, so each such combination gets its own entry.
    /// </summary>
    static MemoryCache _cache = new MemoryCache(new MemoryCacheOptions());
    static ManualResetEvent resetEvent = new ManualResetEvent(false);
    public static string RefreshAccessToken(string authEndpointUrl, 
        string clientId, string clientSecret, string refreshToken, bool useCached = true)
    {
        Serilog.ILogger logger = Log.Logger;
        logger.Debug("Refreshing access token");

        if (useCached)
        {
            logger.Debug("Checking cache for access token");
            // A cached token is checked against its own exp claim even while the cache entry is
            // alive. An expired or unreadable token falls through to a new refresh request.
            if (_cache.TryGetValue(authEndpointUrl+ clientId + clientSecret + refreshToken, out string accessTokenCached))
            {
                logger.Debug("Access token found in cache");
                try
                {
                    if(IsTokenValid(accessTokenCached))
                    {
                        logger.Debug("Access token is valid");
                        return accessTokenCached;
                    }
                    else
                    {
                        logger.Debug("Access token is not valid");
                    }
                }
                catch
                {
                    logger.Debug("Access token is not in valid format");
                }
            }
        }
        else
        {
            // With caching off only the lookup is skipped; the fresh token below is still written
            // to the cache.
            logger.Debug("Cache is disabled");
        }

        var client = new RestClient(authEndpointUrl, configureSerialization: s => s.UseNewtonsoftJson());
        var request = new RestRequest("/connect/token", Method.Post);
        request.AddParameter("grant_type", "refresh_token");
        request.AddParameter("client_id", clientId);
        request.AddParameter("client_secret", clientSecret);
        request.AddParameter("refresh_token", refreshToken);

        var response = client.Execute<dynamic>(request);

        if(response.StatusCode == HttpStatusCode.OK)
        {
            logger.Debug("Caching access token");
            // The entry expires 60 seconds before the lifetime the server reports. For example,
            // expires_in 3600 keeps the token for 3540 seconds, so a cached token is not handed
            // out just as it lapses.
            DateTimeOffset cacheEntryDuration = DateTimeOffset.Now + TimeSpan.FromSeconds((long)response.Data["expires_in"] - 60);
            logger.Debug($"Access token cache expires at {cacheEntryDuration.ToString()}");
            // An empty or missing access_token is returned without being cached.
            if (!string.IsNullOrEmpty((string)response.Data["access_token"]))
            {
                var newAccessToken = _cache.Set(authEndpointUrl + clientId + clientSecret + refreshToken, 
                    (string)response.Data["access_token"], cacheEntryDuration);
                return newAccessToken;
            }
            else {
                logger.Debug(response.Data["access_token"]);

                return response.Data["access_token"];
            }
        }
        else if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.BadRequest)
        {
            return null;
        }
        else
        {
            throw new Exception("Unexpected Error when refreshing token " + response.StatusCode.ToString() + " " + response.Content);
        }
    }
}
