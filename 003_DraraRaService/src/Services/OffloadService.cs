/*
 * Sends jobs to the DraraRa API on behalf of a stored user. Both methods first bind Settings to
 * the user id and read that user's refresh token. They exchange it for an access token through
 * Auth.RefreshAccessToken using the IdentityServer section, then POST to an endpoint under the
 * CompanyDomain tenant with a bearer header. CallHeadlessCyrivia reports every failure by logging,
 * messaging the named pipe and rethrowing. OffloadAsync reports failure by returning false
 * instead.
 */
using DraraRa.Service.Helpers;
using DraraRa.Service.Services.Communication;
using Hangfire;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Net;
using System.Threading.Tasks;

namespace DraraRa.Service.Services
{
    public class OffloadService
    {
        private readonly IConfiguration _configuration;
        private readonly ILogger _logger;

        public OffloadService(IConfiguration configuration, ILogger<Program> logger)
        {
            _configuration = configuration;
            _logger = logger;
        }

        /// <summary>
        /// With zero attempts Hangfire does not retry, and the rethrow below makes the job end in
        /// the failed state.
        /// </summary>
        [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
        public async Task CallHeadlessCyrivia(string location, string jobName, string jobDescription, string userId)
        {
            try
            {
                Settings settings = new Settings(_configuration);
                // The user carries only the id, which is set before the token lookup so that
                // lookup is made for this user.
                settings.user = new Model.User();
                settings.user.Id = userId;
                // If CompanyDomain is unset, the empty default yields the route
                // "api//Sync/ProxyCyriviaHeadless".
                var draraRaTenant = _configuration.GetValue("CompanyDomain", string.Empty);

                var refreshToken = settings.Get("refresh_token");
                if (string.IsNullOrEmpty(refreshToken))
                {
                    throw new Exception("Cannot get refresh token");
                }
                var identityServerIoConfig = _configuration.GetSection("IdentityServer");
                var accessToken = Auth.RefreshAccessToken(
                    identityServerIoConfig.GetValue<string>("Authority"),
                    identityServerIoConfig.GetValue<string>("ClientId"),
                    identityServerIoConfig.GetValue<string>("ClientSecret"),
                    refreshToken, true);

                if (accessToken == null)
                {
                    throw new Exception("Cannot get access token");
                }

                var client = new DraraRaRestClient(settings.PAPIUrl, _logger);
                var request = new RestRequest($"api/{draraRaTenant}/Sync/ProxyCyriviaHeadless", Method.Post);
                // The arguments are serialized twice. The body is an object whose models field is
                // itself a JSON string, e.g. {"models":"{\"location\":...}"}.
                request.AddJsonBody(new
                {
                    models = JsonConvert.SerializeObject(new
                    {
                        location,
                        jobName,
                        jobDescription,
                        userId
                    })
                });
                request.RequestFormat = DataFormat.Json;
                request.AddHeader("Authorization", "Bearer " + accessToken);
                request.RequestFormat = DataFormat.Json;
                var response = await client.ExecuteAsync(request);
                // Only 200 counts as success. Any other status, such as 201 or 204, is turned into
                // an exception.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new Exception($"Callaback error /Sync/CyriviaHeadlessJob with code {response.StatusCode} and message : {response.Content}");
                }
            }
            catch (Exception e)
            {
                // This also catches the exceptions thrown above for missing tokens and bad status
                // codes. The plain throw keeps the original stack trace for Hangfire.
                string context = $"user id: {userId} , callback: /Sync/CyriviaHeadlessJob ";
                _logger.LogError(e, "Error happened while doing local render callback locally processed files : {ctx}", context);
                NamedPipes.SendMessage("ERROR! Error while sending local 3d render to DraraRa. Collect your logs and contact support.");
                throw;
            }
        }

        /// <summary>
        /// Missing refresh or access tokens return false without logging. Exceptions from the token
        /// refresh or the HTTP call are not caught and reach the caller.
        /// </summary>
        public async Task<bool> OffloadAsync(Model.OffloadService.OffloadJob job)
        {
            Settings settings = new Settings(_configuration);
            settings.user = new Model.User();
            settings.user.Id = job.UserId;
            var draraRaTenant = _configuration.GetValue("CompanyDomain", string.Empty);

            var refreshToken = settings.Get("refresh_token");
            if (string.IsNullOrEmpty(refreshToken))
            {
                return false;
            }
            var identityServerIoConfig = _configuration.GetSection("IdentityServer");
            var accessToken = Auth.RefreshAccessToken(
                identityServerIoConfig.GetValue<string>("Authority"),
                identityServerIoConfig.GetValue<string>("ClientId"),
                identityServerIoConfig.GetValue<string>("ClientSecret"),
                refreshToken, true);

            if (accessToken == null)
            {
                return false;
            }

            var client = new DraraRaRestClient(settings.PAPIUrl, _logger);
            var request = new RestRequest($"api/{draraRaTenant}/Sync/OffloadJob", Method.Post);
            // The full URL and serialized job are logged before sending, so the request can be
            // traced even if the call fails.
            _logger.LogInformation("Calling {url} with payload {payload}.", client.BuildUri(request).ToString(), JsonConvert.SerializeObject(job));
            // Unlike the headless call, the job object becomes the JSON body directly.
            request.AddJsonBody(job);
            request.AddHeader("Authorization", "Bearer " + accessToken);
            request.RequestFormat = DataFormat.Json;
            var response = await client.ExecuteAsync(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                _logger.LogError("Error occured while sending offload turntable job. Status code {code} and {response}", response.StatusCode, response.Content);
                return false;
            }
            return true;
        }
    }
}
