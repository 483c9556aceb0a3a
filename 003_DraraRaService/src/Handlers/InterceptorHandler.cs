/*
 * ASP.NET Core middleware that forwards any request whose path starts with /papi/ to the
 * configured PAPIUrl through ProxyHandler, along with an access token obtained by exchanging the
 * stored refresh token. All other requests go to the next middleware. Invoke first tries with a
 * token that may come from a cache. On a 401 it forces a fresh exchange and resends once, then
 * copies whichever response it holds back to the caller. The user whose refresh token is used is
 * looked up from currentUserId each time the settings property is read.
 */
using DraraRa.Service.Helpers;
using DraraRa.Service.Helpers.Extensions;
using DraraRa.Service.Model;
using DraraRa.Service.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Serilog;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace DraraRa.Service.Handlers
{
    public class InterceptorHandler
    {
        private readonly RequestDelegate _next;
        private readonly IConfiguration config;
        private readonly Settings companySettings;
        // One client for every proxied request, so sockets are reused and not left behind.
        private static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Built fresh on each access and scoped to the user id that companySettings holds at that
        /// moment, so a changed currentUserId takes effect on the next read.
        /// </summary>
        private Settings settings
        {
            get
            {
                return new Settings(config) { user = new User() { Id = userId } };
            }
        }

        private string userId
        {
            get
            {
                // Falls back to Guid.Empty, the same id companySettings itself is bound to, when
                // no current user is stored.
                return this.companySettings.Get("currentUserId") ?? Guid.Empty.ToString();
            }
        }

        public InterceptorHandler(RequestDelegate next, IConfiguration config)
        {
            _next = next;
            this.config = config;
            // Bound to Guid.Empty and used only to look up currentUserId, which then scopes the
            // per-user settings property.
            this.companySettings = new Settings(config) { user = new User() { Id = Guid.Empty.ToString() } };
        }

        /// <summary>
        /// Exchanges the stored refresh token at the IdentityServer authority; the last argument
        /// lets Auth reuse a cached token unless skipCache is true. Returns null when no refresh
        /// token is stored or the exchange fails. On a failed exchange the stored refresh token is
        /// blanked, so later calls return null at once until a new one is saved.
        /// </summary>
        public string GetAccessToken(bool skipCache = false)
        {
            var refreshToken = this.settings.Get("refresh_token");
            if (string.IsNullOrEmpty(refreshToken))
                return null;
            var identityConfigSection = config.GetSection("IdentityServer");
            var newAccessToken = Auth.RefreshAccessToken(
                                    identityConfigSection.GetValue<string>("Authority"),
                                    identityConfigSection.GetValue<string>("ClientId"),
                                    identityConfigSection.GetValue<string>("ClientSecret"),
                                    refreshToken,
                                    !skipCache);
            if (newAccessToken == null)
            {
                this.settings.Set("refresh_token", string.Empty);
                return null;
            }
            else
                return newAccessToken;
        }

        private async Task<HttpResponseMessage> _doRequest(HttpContext context, string accessToken)
        {
            var logger = Log.Logger;
            // A new request message is built on every call because HttpClient refuses to send the
            // same HttpRequestMessage twice, and Invoke may send this request a second time.
            var requestMessage = ProxyHandler.CreateProxyHttpRequest(context, new Uri(settings.PAPIUrl), accessToken, config.GetValue<string>("CompanyDomain"));
            logger.Debug("Sending request to " + requestMessage.RequestUri.ToString());
            // Authorization and Cookie headers are left out so tokens and session data are not
            // written to the debug log.
            logger.Debug("Request headers: " + string.Join(Environment.NewLine, requestMessage.Headers
                .Where(h => !h.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase) && !h.Key.Equals("Cookie", StringComparison.OrdinalIgnoreCase))
                .Select(h => $"{h.Key}: {string.Join(", ", h.Value)}")));

            // ResponseHeadersRead returns as soon as headers arrive, leaving the body to be
            // streamed by CopyProxyHttpResponse; RequestAborted cancels the upstream call if the
            // client goes away.
            var responseMessage = await httpClient.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted);
            logger.Debug("Response headers: " + responseMessage.Headers.ToString());

            return responseMessage;
        }

        public async Task Invoke(HttpContext context)
        {
            if (context.Request.Path.Value?.StartsWith("/papi/") ?? false)
            {
                var accessToken = GetAccessToken();
                var responseMessage = await _doRequest(context, accessToken);
                // Only one retry is made: if the forced refresh still yields a rejected or null
                // token, the second 401 response is passed through to the caller.
                if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    var logger = Log.Logger;
                    logger.Debug("Access token is invalid, force refreshing");
                    accessToken = GetAccessToken(skipCache: true);
                    responseMessage = await _doRequest(context, accessToken);
                }
                await ProxyHandler.CopyProxyHttpResponse(context, responseMessage);
            }
            else
            {
                await _next(context);
            }
        }
    }
}
