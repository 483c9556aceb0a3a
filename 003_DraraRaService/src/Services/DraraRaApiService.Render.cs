/*
 * Fetches and pushes 3D render lights and camera views for one user through a remote sync client.
 * Each method follows the same steps: build Settings from configuration with the user's id, create
 * a new DraraRaApiSyncService from the settings' PAPIUrl and the "CompanyDomain" value, get an
 * access token for that user, then call the matching get or sync operation. The get methods parse
 * the response body as JSON lists, while the sync methods report success as a bool.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using DraraRa.Service.Model;
using DraraRa.Service.Model.Render;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace DraraRa.Service.Services
{
    public partial class DraraRaApiService
    {
        /// <summary>
        /// Returns null, not an empty list, when no token is available or the remote call reports
        /// failure; callers must check for null.
        /// </summary>
        public IEnumerable<RenderLight> Get3DRenderLights(string userId)
        {
            var settings = new Settings(_configuration)
            {
                user = new User { Id = userId }
            };

            // A new sync client is created on every call, so nothing carries over between calls
            // except through configuration.
            var papiSync = new DraraRaApiSyncService(settings.PAPIUrl,_configuration.GetValue<string>("CompanyDomain"));

            var token = GetAccessToken(userId);
            // The || short-circuits, so the remote call is made only once a token exists, and
            // result is read below only after that call succeeded.
            if (token == null ||
                !papiSync.Get3DRenderLights(token, out RestSharp.RestResponse result))
                return null;

            return JsonConvert.DeserializeObject<List<RenderLight>>(result.Content);
        }

        /// <summary>
        /// A false result covers both a missing token and a failed sync, so the caller cannot tell
        /// which one happened.
        /// </summary>
        public bool Sync3DRenderLights(string userId, IEnumerable<RenderLight> lights)
        {

            var settings = new Settings(_configuration)
            {
                user = new User { Id = userId }
            };

            var papiSync = new DraraRaApiSyncService(settings.PAPIUrl,_configuration.GetValue<string>("CompanyDomain"));

            var token = GetAccessToken(userId);
            if (token == null ||
                !papiSync.Sync3DRenderLights(token, lights))
                return false;

            return true;
        }

        /// <summary>
        /// Works like Get3DRenderLights, but for camera views, and also returns null on a missing
        /// token or failed call.
        /// </summary>
        public IEnumerable<RenderCameraView> Get3DRenderCameraViews(string userId)
        {

            var settings = new Settings(_configuration)
            {
                user = new User { Id = userId }
            };

            var papiSync = new DraraRaApiSyncService(settings.PAPIUrl,_configuration.GetValue<string>("CompanyDomain"));

            var token = GetAccessToken(userId);
            if (token == null ||
                !papiSync.Get3DRenderCameraViews(token, out RestSharp.RestResponse result))
                return null;

            return JsonConvert.DeserializeObject<List<RenderCameraView>>(result.Content);
        }
        /// <summary>
        /// Works like Sync3DRenderLights, but sends camera views, and returns false on either kind
        /// of failure.
        /// </summary>
        public bool Sync3DRender3DCameraViews(string userId, IEnumerable<RenderCameraView> cameraViews)
        {
            var settings = new Settings(_configuration)
            {
                user = new User { Id = userId }
            };

            var papiSync = new DraraRaApiSyncService(settings.PAPIUrl, _configuration.GetValue<string>("CompanyDomain"));

            var token = GetAccessToken(userId);
            if (token == null ||
                !papiSync.Sync3DRenderCameraViews(token, cameraViews))
                return false;

            return true;
        }
    }
}
