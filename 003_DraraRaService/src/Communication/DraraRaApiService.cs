/*
 * Calls a remote sync API and an identity server for the signed-in user, and turns their JSON
 * replies into user, server-list, change, style, material and BOM objects. Each method follows the
 * same steps: read the stored refresh token from SettingsService, exchange it for an access token
 * with Auth.RefreshAccessToken, make one call with it, check the HTTP status and parse the body.
 * The stored refresh token is the state they share. When it is empty, a method returns a null,
 * false or empty result before any call. When the token exchange or the request call fails, the
 * token is cleared, so later calls also stop until a new token is saved. Failures come back as
 * null, false or empty results, and only GetItemsToSyncAsync catches exceptions thrown while
 * parsing.
 */
using DraraRa.Service.Helpers;
using DraraRa.Service.Model.DraraRa;
using DraraRa.Service.Model.Profile;
using DraraRa.Service.Model.SyncFiles;
using DraraRa.Service.Services;
using DraraRa.Service.Tasks.SyncStyle;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OAuth2.Helpers;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace DraraRa.Service.Communication
{
    public class DraraRaApiService
    {

        /// <summary>
        /// Unlike the other methods, this one asks the identity server's userinfo endpoint directly
        /// with RestClient instead of going through SyncRequest.
        /// </summary>
        public static User UserInfo()
        {
            var refreshToken = SettingsService.Get("refresh_token");
            if (string.IsNullOrEmpty(refreshToken)) return null;

            var request = new SyncRequest(SettingsService.apiServerName, SettingsService.companyName);

            var accessToken = Auth.RefreshAccessToken(SettingsService.authUrl, SettingsService.clientId,
                SettingsService.clientSecret, refreshToken);
            // A refresh token that can no longer be exchanged is cleared, so every method here
            // then returns early until a new one is stored.
            if (accessToken == null)
            {
                SettingsService.Set("refresh_token", string.Empty);
                return null;
            }

            // Keeps only the scheme, host and port of authUrl and drops its path. Uri.Port
            // supplies the scheme's default port when none is written, for example 443 for https,
            // so the port always appears in the base address.
            Uri myUri = new Uri(SettingsService.authUrl);
            string host = myUri.Scheme + Uri.SchemeDelimiter + myUri.Host + ":" + myUri.Port;
            var client = new RestClient(host);
            var rr = new RestRequest("/ids/connect/userinfo");
            rr.AddHeader("Authorization", "Bearer " + accessToken);
            var res = client.Execute(rr);
            // A 401 means the fresh access token was rejected, and this is treated like a failed
            // exchange by clearing the refresh token.
            if (res.StatusCode == HttpStatusCode.Unauthorized)
            {
                SettingsService.Set("refresh_token", string.Empty);
                return null;
            }
            // The user data sits under a "userinfo" property of the reply. It is turned back into
            // a JSON string and then deserialized into User.
            if (res.StatusCode == HttpStatusCode.OK)
            {
                return JsonConvert.DeserializeObject<User>(JsonConvert.DeserializeObject<dynamic>(res.Content).userinfo.ToString());
            }
            // Any other status returns null but keeps the refresh token, unlike the 401 case.
            return null;
        }

        /// <summary>
        /// Returns the reply body as dynamically parsed JSON without mapping it to a type. The
        /// request's own success flag is the only check made.
        /// </summary>
        public static object GetSyncServers()
        {
            var refreshToken = SettingsService.Get("refresh_token");
            if (string.IsNullOrEmpty(refreshToken)) return null;

            var request = new SyncRequest(SettingsService.apiServerName, SettingsService.companyName);

            var accessToken = Auth.RefreshAccessToken(SettingsService.authUrl, SettingsService.clientId,
                SettingsService.clientSecret, refreshToken);
            // Because of short-circuit evaluation, GetSyncServerList is not called when the
            // exchange returned null. A false result from it also clears the refresh token.
            if (accessToken == null || !request.GetSyncServerList(accessToken, out var res))
            {
                SettingsService.Set("refresh_token", string.Empty);
                return null;
            }
            dynamic servers = JsonConvert.DeserializeObject(res.Content);
            return servers;
        }
        public Changes GetChangeList(DateTime since)
        {
            // Starting with an empty dictionary means the early exits give callers an empty change
            // set instead of null.
            var changes = new Changes() { changes = new Dictionary<string, string>() };

            var refreshToken = SettingsService.Get("refresh_token");
            if (string.IsNullOrEmpty(refreshToken)) return changes;

            var request = new SyncRequest(SettingsService.apiServerName, SettingsService.companyName);
            var accessToken = Auth.RefreshAccessToken(SettingsService.authUrl, SettingsService.clientId,
                SettingsService.clientSecret, refreshToken);
            if (accessToken == null || !request.GetChangeList(accessToken, out var res, since))
            {
                SettingsService.Set("refresh_token", string.Empty);
                return changes;
            }

            // A non-OK status returns the empty set but keeps the refresh token. Only a failed
            // request call clears it.
            if (res.StatusCode != HttpStatusCode.OK)
                return changes;

            changes = JsonConvert.DeserializeObject<Changes>(res.Content);
            return changes;
        }
        /// <summary>
        /// Returns one entry per BOM, each holding its name and its materials, sorted by BOM name.
        /// The flag is false on any auth or status failure.
        /// </summary>
        public (bool IsSuccessfully, List<(string bomName, List<BomMaterial>)> Boms) GetStyleBomMaterials(string styleId)
        {
            var refreshToken = SettingsService.Get("refresh_token");
            if (string.IsNullOrEmpty(refreshToken)) return (false, null);

            var request = new SyncRequest(SettingsService.apiServerName, SettingsService.companyName);
            var accessToken = Auth.RefreshAccessToken(SettingsService.authUrl, SettingsService.clientId,
                SettingsService.clientSecret, refreshToken);
            if (accessToken == null || !request.GetStyleBomMaterials(accessToken, out var res, styleId))
            {
                SettingsService.Set("refresh_token", string.Empty);
                return (false, null);
            }

            if (res.StatusCode != HttpStatusCode.OK)
                return (false, null);

            // The body is expected to be a JSON array of BOM objects, each with a "bomMaterials"
            // array. A material's "downloadUrl" becomes its Origin.
            var boms = JsonConvert.DeserializeObject(res.Content) as JArray;

            return (true, boms.Select(bom => (bomName: bom["bomName"]?.ToString(), boms: (bom["bomMaterials"] as JArray).Select(m => new BomMaterial
            {
                MaterialNumber = m["materialNumber"]?.ToString(),
                MaterialName = m["materialName"]?.ToString(),
                Origin = m["downloadUrl"]?.ToString(),
                Preview = m["preview"].ToString(),
                BrowzwearType = m["browzwearType"].ToString()
            }).ToList())).OrderBy(b => b.bomName).ToList());
        }

        /// <summary>
        /// Returns true only when SyncRequest.ReUploadMetadata reports success and the status is
        /// OK. The file path, master folder and header id are passed straight through.
        /// </summary>
        public bool ReUploadMetadata(string headerId, string masterFolder, string filePath)
        {
            var refreshToken = SettingsService.Get("refresh_token");
            if (string.IsNullOrEmpty(refreshToken)) return false;

            var request = new SyncRequest(SettingsService.apiServerName, SettingsService.companyName);

            var accessToken = Auth.RefreshAccessToken(SettingsService.authUrl, SettingsService.clientId,
                SettingsService.clientSecret, refreshToken);
            if (accessToken == null || !request.ReUploadMetadata(accessToken, filePath, out var res, masterFolder, headerId))
            {
                SettingsService.Set("refresh_token", string.Empty);
                return false;
            }
            if (res.StatusCode != HttpStatusCode.OK)
                return false;



            return true;
        }

        public (bool, DraraRaStyle) GetStyle(string id)
        {
            var refreshToken = SettingsService.Get("refresh_token");
            if (string.IsNullOrEmpty(refreshToken)) return (false, null);

            var request = new SyncRequest(SettingsService.apiServerName, SettingsService.companyName);
            var accessToken = Auth.RefreshAccessToken(SettingsService.authUrl, SettingsService.clientId,
                SettingsService.clientSecret, refreshToken);
            // Here as in the other methods, a false result from the SyncRequest call clears the
            // stored refresh token, while a non-OK status only returns failure.
            if (accessToken == null || !request.GetOneStyle(accessToken, out var res, id))
            {
                SettingsService.Set("refresh_token", string.Empty);
                return (false, null);
            }

            if (res.StatusCode != HttpStatusCode.OK)
                return (false, null);

            dynamic item = JsonConvert.DeserializeObject(res.Content);
            // Fields are read through dynamic binding. Origin uses null-conditional steps, so it
            // ends up null when headerData, frontImage or origin is missing.
            var style = new DraraRaStyle()
            {
                HeaderId = item["id"],
                HeaderName = item["headerName"],
                HeaderNumber = item["headerNumber"],
                Origin = item["headerData"]?["frontImage"]?["origin"]
            };
            return (true, style);
        }

        /// <summary>
        /// Success with a null material means the reply had no "header" object. The false flag is
        /// kept for auth, request or status failures.
        /// </summary>
        public (bool, DraraRaMaterial) GetOne(string id)
        {
            var refreshToken = SettingsService.Get("refresh_token");
            if (string.IsNullOrEmpty(refreshToken)) return (false, null);

            var request = new SyncRequest(SettingsService.apiServerName, SettingsService.companyName);

            var accessToken = Auth.RefreshAccessToken(SettingsService.authUrl, SettingsService.clientId,
                SettingsService.clientSecret, refreshToken);
            if (accessToken == null || !request.GetOneMaterial(accessToken, out var res, id))
            {
                SettingsService.Set("refresh_token", string.Empty);
                return (false, null);
            }

            if (res.StatusCode != HttpStatusCode.OK)
                return (false, null);


            dynamic item = JsonConvert.DeserializeObject(res.Content);
            var header = item["header"];

            if (header == null)
                return (true, null);
            // A top-level "origin" takes precedence. When it is null or empty, the header's
            // mainImage origin is used, and that path must exist.
            var origin = item["origin"]?.ToString();

            // UpdatedAt comes from the first tag's tagDate. It stays DateTime.MinValue when there
            // are no tags or the date does not parse, and the material is still returned.
            DateTime updatedAt = DateTime.MinValue;
            if (((JArray)header["tags"]).Any())
                DateTime.TryParse(header["tags"]?[0]?["tagDate"]?.ToString(), out updatedAt);

            var material = new DraraRaMaterial()
            {
                Origin = string.IsNullOrEmpty(origin) ? header["headerData"]["mainImage"]["origin"].ToString() : origin,
                UpdatedAt = updatedAt,
                FolderId = header["folder"]["id"].ToString(),
                FolderName = header["folder"]["name"].ToString(),
                HeaderId = header["id"].ToString(),
                HeaderName = header["headerName"].ToString(),
                HeaderNumber = header["headerNumber"].ToString(),
                Preview = header["headerData"]["mainImage"]?["preview"]?.ToString(),
                Tags = new List<Tag>()
            };
            // Every tag on the header is copied as an id and name pair. The empty-array fallback
            // handles a null tags token.
            foreach (var tag in header["tags"] ?? new object[] { })
                material.Tags.Add(new Tag { TagId = tag["id"].ToString(), TagName = tag["name"].ToString() });
            return (true, material);
        }

        /// <summary>
        /// Collects materials from the latest-changes reply. The method does no awaiting, so all
        /// the work, network call included, runs before the returned task completes.
        /// </summary>
        public async System.Threading.Tasks.Task<IEnumerable<DraraRaMaterial>> GetItemsToSyncAsync()
        {
            var list = new List<DraraRaMaterial>();

            var refreshToken = SettingsService.Get("refresh_token");
            if (string.IsNullOrEmpty(refreshToken)) return list;

            var request = new SyncRequest(SettingsService.apiServerName, SettingsService.companyName);

            var accessToken = Auth.RefreshAccessToken(SettingsService.authUrl, SettingsService.clientId,
                SettingsService.clientSecret, refreshToken);
            if (accessToken == null || !request.TryGetLatestChanges(accessToken, out var res, 0, DateTime.MinValue, null, 999999))
            {
                SettingsService.Set("refresh_token", string.Empty);
                return list;
            }

            if (res.StatusCode != HttpStatusCode.OK)
                return list;


            dynamic result = JsonConvert.DeserializeObject(res.Content);
            try
            {
                // Entries are read from the "result" array of the reply. If the outer try catches
                // an error here, the loop stops and whatever materials were already collected are
                // returned.
                foreach (var entry in result["result"])
                {
                    // The inner try skips just the one entry whose header lacks a required field,
                    // so the rest of the list is still built.
                    try
                    {
                        var header = entry["header"];
                        var origin = entry["origin"]?.ToString();

                        DateTime updatedAt = DateTime.MinValue;
                        // Unlike GetOne, an entry is included only when its first tag has a
                        // tagDate that parses. Untagged or undated entries are left out.
                        if (DateTime.TryParse(header["tags"]?[0]?["tagDate"]?.ToString(), out updatedAt))
                        {
                            var material = new DraraRaMaterial
                            {
                                Origin = string.IsNullOrEmpty(origin) ? header["headerData"]["mainImage"]["origin"].ToString() : origin,
                                UpdatedAt = updatedAt,
                                FolderId = header["folder"]["id"].ToString(),
                                FolderName = header["folder"]["name"].ToString(),
                                HeaderId = header["id"].ToString(),
                                HeaderName = header["headerName"].ToString(),
                                HeaderNumber = header["headerNumber"].ToString(),
                                Preview = header["headerData"]["mainImage"]?["preview"]?.ToString(),
                                Tags = new List<Tag>(),
                            };
                            foreach (var tag in header["tags"] ?? new object[] { })
                                material.Tags.Add(new Tag
                                {
                                    TagId = tag["id"].ToString(),
                                    TagName = tag["name"].ToString()
                                });
                            list.Add(material);
                        }

                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            // The list can be empty for many reasons, such as no token, a failed call, a non-OK
            // status or no qualifying entries, and callers cannot tell which one occurred.
            return list;
        }
    }
}
