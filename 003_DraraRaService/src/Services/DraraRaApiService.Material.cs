/*
 * Fetches one material for a user and maps it to a DraraRaMaterial. The user's stored refresh
 * token is exchanged for an access token through the IdentityServer settings, and the sync service
 * built from PAPIUrl and CompanyDomain makes the request. The JSON reply is then read into the
 * model. The tuple's success flag is false when the user has no token, authentication fails, the
 * request fails or the status is not OK.
 */
using System.Net;
using DraraRa.Service.Model;
using DraraRa.Service.Model.DraraRa;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using RestSharp;
using DraraRa.Service.Helpers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.UserSecrets;
using Cyrivia.Core.FileProcessor;
using System;
using System.IO.Compression;
using System.Collections.Generic;
using Cyrivia.WebP;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Serilog;
using TusDotNetClient;
using CsvHelper;
using Hangfire;
using Hangfire.Server;
using Hangfire.Storage;
using CsvHelper.Configuration;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using System.Linq;

namespace DraraRa.Service.Services
{
    public partial class DraraRaApiService
    {

        public (bool success, DraraRaMaterial material) GetOne(string materialId, string userId)
        {
            Settings settings = new Settings(_configuration);
            settings.user = new User() { Id = userId };
            string refreshToken = settings.Get("refresh_token");

            // Without a stored refresh token, no token exchange or request is made.
            if (string.IsNullOrEmpty(refreshToken))
            {
                return (false, null);
            }


            DraraRaApiSyncService apiSyncService = new DraraRaApiSyncService(settings.PAPIUrl, _configuration.GetValue<string>("CompanyDomain"));
            IConfigurationSection auth = _configuration.GetSection("IdentityServer");
            var accessToken = Auth.RefreshAccessToken(auth.GetValue<string>("Authority"), auth.GetValue<string>("ClientId"), auth.GetValue<string>("ClientSecret"), refreshToken, true);

            // If the token exchange gives null or the request fails, the stored refresh token is
            // set to empty before failing.
            if (accessToken == null || !apiSyncService.GetOneMaterial(accessToken, out RestResponse response, materialId))
            {
                settings.Set("refresh_token", string.Empty);
                return (false, null);
            }

            // A non-OK status fails but leaves the stored refresh token as it is.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return (false, null);
            }
            dynamic jObject = JsonConvert.DeserializeObject(response.Content);
            dynamic header = jObject["header"];
            // A missing header still counts as success but yields a null material, so callers must
            // check both values.
            if (header == null)
            {
                return (true, null);
            }

            dynamic origin = jObject["origin"]?.ToString();
            // UpdatedAt stays MinValue when there are no tags, and also when TryParse fails, since
            // it then writes default(DateTime).
            DateTime updatedAt = DateTime.MinValue;
            // A header without a "tags" array has no date here, as in the loop below.
            if ((header["tags"] as JArray)?.Any() == true)
            {
                // Only the first tag's tagDate is used.
                DateTime.TryParse(header["tags"]?[0]?["tagDate"]?.ToString(), out updatedAt);
            }
            // Origin prefers the top-level "origin" and falls back to headerData.mainImage.origin,
            // read without null-conditional access, unlike Preview.
            DraraRaMaterial draraRaMaterial = new DraraRaMaterial()
            {
                Origin = !string.IsNullOrEmpty(origin) ? origin : header["headerData"]["mainImage"]["origin"].ToString(),
                UpdatedAt = updatedAt,
                FolderId = header["folder"]["id"].ToString(),
                FolderName = header["folder"]["name"].ToString(),
                HeaderId = header["id"].ToString(),
                HeaderName = header["headerName"].ToString(),
                HeaderNumber = header["headerNumber"].ToString(),
                Preview = header["headerData"]["mainImage"]?["preview"]?.ToString(),
                Tags = new List<Model.FileDownload.Tag>()
            };


            // An absent "tags" node falls back to an empty array, leaving Tags empty.
            foreach (var tag in header["tags"] ?? new object[] { })
            {
                draraRaMaterial.Tags.Add(new Model.FileDownload.Tag()
                {
                    TagId = tag["id"].ToString(),
                    TagName = tag["name"].ToString(),
                });
            }

            return (true, draraRaMaterial);
        }

    }
}
