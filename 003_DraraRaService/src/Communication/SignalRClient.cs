/*
 * Keeps one static SignalR hub connection over WebSockets, and turns hub "message" events into
 * Hangfire background jobs. When a signalr access key is configured, each connection is authorised
 * with a short-lived HMAC-SHA256 JWT built here. A close caused by an error schedules ReConnect.
 * ReConnect retries until the hub is started and the user's groups are joined. The reconnecting
 * flag and conn_lock make sure that only one retry loop runs at a time.
 */
using Microsoft.AspNetCore.SignalR.Client;
using System.Threading.Tasks;
using System;
using System.Text;
using System.Security.Claims;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using DraraRa.Service.Services;
using DraraRa.Service.Tasks;
using Hangfire;
using Hangfire.Common;
using DraraRa.Service.Model.Communication;
using Newtonsoft.Json;
using System.Collections.Generic;
using DraraRa.Service.Helpers;
using System.IO;
using System.Runtime.InteropServices;

namespace DraraRa.Service.Communication
{
    public static class SignalRClient
    {
        //check this https://github.com/aspnet/SignalR-samples/blob/master/RaspberryPiCarController/UsingSignalRClient/Program.cs
        public static bool reconnecting = false;
        /// <summary>
        /// Guards reconnecting so that ReConnect's check-and-set is atomic.
        /// </summary>
        static object conn_lock = new object();
        /// <summary>
        /// Static field initializers run before the static constructor, so the handlers registered
        /// there attach to this instance.
        /// </summary>
        public static HubConnection connection = new HubConnectionBuilder()
            .WithUrl(SettingsService.signalrServerName, options => {
                options.Transports = Microsoft.AspNetCore.Http.Connections.HttpTransportType.WebSockets;
                // With no key, no token provider is set and connections carry no token; otherwise
                // the client asks the provider whenever it needs a token, so each token is freshly
                // generated.
                if (!string.IsNullOrEmpty(SettingsService.signalrAccessKey))
                {
                    options.AccessTokenProvider = () => {
                        return Task.FromResult(GenerateAccessToken());
                    };
                }
            })
            .Build();
        private static readonly JwtSecurityTokenHandler jwtTokenHandler = new JwtSecurityTokenHandler();
        private static string GenerateJwtBearer(
            string issuer,
            string audience,
            ClaimsIdentity subject,
            DateTime? expires,
            string signingKey)
        {
            SigningCredentials signingCredentials = null;
            // An empty key leaves signingCredentials null, so the token is written without a
            // signature; otherwise the key string's UTF-8 bytes become the HMAC-SHA256 key.
            if (!string.IsNullOrEmpty(signingKey))
            {
                var securityKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(signingKey));
                signingCredentials = new SigningCredentials(securityKey, SecurityAlgorithms.HmacSha256);
            }
            var JwtSecurityToken = jwtTokenHandler.CreateJwtSecurityToken(issuer, audience, subject, expires: expires, signingCredentials: signingCredentials);
            return jwtTokenHandler.WriteToken(JwtSecurityToken);
        }


        /// <summary>
        /// Issuer and subject are left null, the audience is the hub URL, and the token expires 30
        /// minutes after it is created, in UTC.
        /// </summary>
        public static string GenerateAccessToken()
        {
            return GenerateJwtBearer(
                null,
                SettingsService.signalrServerName,
                null,
                DateTime.UtcNow.AddMinutes(30),
                SettingsService.signalrAccessKey);
        }

        static SignalRClient()
        {
            connection.Closed += async (error) =>
            {
                // A close without an error (such as the StopAsync inside ReConnect) returns here,
                // which keeps ReConnect from triggering itself.
                if (error == null) return;
                await Task.Delay(5000);
                await ReConnect();
            };

            connection.On<string>("message", (message) =>
            {
                // The payload is a JSON string; MethodName selects the job, and names not listed
                // are ignored.
                var msg = JsonConvert.DeserializeObject<Message>(message);
                switch (msg.MethodName)
                {
                    case "sync":
                        BgJob.dlClient.Enqueue<SyncMaterials>(_ => _.Sync());
                        break;
                    case "open":
                        // A single-style sync is queued only when the SyncServerAddress setting is
                        // null or empty.
                        if (string.IsNullOrEmpty(SettingsService.Get("SyncServerAddress")))
                            BgJob.dlClient.Enqueue<SyncStyle>(_ => _.SyncOne(msg.Data["headerId"]));
                        break;
                }
            });
        }

        public static async Task ReConnect()
        {
            // A second caller that arrives while a retry loop is running returns at once, without
            // waiting for the connection to come back.
            lock (conn_lock)
            {
                if (reconnecting)
                    return;
                reconnecting = true;
            }

            //do reconnect
            if (connection != null)
            {
                // Stop failures are swallowed so that a broken connection cannot block the
                // restart.
                try { await connection.StopAsync(); } catch { }
            }
            //re-connect
            while (true)
            {
                // Retries every 5 seconds with no limit; JoinGroups swallows its own errors, so
                // only StartAsync failures cause a retry.
                try
                {
                    await connection.StartAsync();
                    await JoinGroups();
                    break;
                }
                catch (Exception)
                {
                    await Task.Delay(5000);
                }
            }

            lock (conn_lock)
            {
                // Clearing the flag lets a later error close start a new reconnect.
                reconnecting = false;
            }
        }

        public static async Task JoinGroups()
        {
            // With no user info, the connection stays up without joining any group.
            var userInfo = DraraRaApiService.UserInfo();
            if (userInfo == null)
                return;
            try
            {
                //join group
                await connection.InvokeAsync("JoinAsync", new List<string>() { userInfo.Id, $"Sync-Client-{userInfo.Id}" });
            }
            catch (Exception)
            {
            }
        }
    }
}
