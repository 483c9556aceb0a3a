/*
 * Fetches a user's changed materials from the sync API and turns the JSON result into
 * DraraRaMaterial objects. It reads the user's stored refresh token through Settings and exchanges
 * it for an access token using the IdentityServer configuration section. It then asks
 * DraraRaApiSyncService for the latest changes and maps each result entry's header into a material
 * with its tags. Every early exit returns a list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DraraRa.Service.Model.DraraRa;
using Newtonsoft.Json;
using System.Net;
using DraraRa.Service.Model.FileDownload;
using System.Net.Http;
using CsvHelper;
using System.IdentityModel.Tokens.Jwt;
using DraraRa.Service.Helpers;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.UserSecrets;
using Newtonsoft.Json.Linq;
using RestSharp;
using static System.String;

namespace DraraRa.Service.Services
{
	public partial class DraraRaApiService
	{
		public async Task<IEnumerable<DraraRaMaterial>> GetItemsToSyncAsync(string userId)
		{
			var updatedAt = DateTime.MinValue;
			var settings = new Settings(_configuration)
			{
				user = new Model.User
				{
					Id = userId
				}
			};
			var items = new List<DraraRaMaterial>();
			var refreshToken = settings.Get("refresh_token");
			if (IsNullOrEmpty(refreshToken))
			{
				//Should not be here
				return items;
			}
			var papiService = new DraraRaApiSyncService(settings.PAPIUrl, _configuration.GetValue<string>("CompanyDomain"));
			var idSection = _configuration.GetSection("IdentityServer");
			var accessToken = Auth.RefreshAccessToken(idSection.GetValue<string>("Authority"), idSection.GetValue<string>("ClientId"),
				idSection.GetValue<string>("ClientSecret"), refreshToken, true);
			RestResponse restResponse;
			// Clears the stored refresh token only when the refresh or the request fails; a
			// response with a non-OK status keeps the token and still returns an empty list.
			if (accessToken == null ||
				!papiService.TryGetLatestChanges(accessToken, out restResponse, 0, DateTime.MinValue, null, 999999)) {
				settings.Set("refresh_token", "");
				return items;
			}
			if (restResponse.StatusCode != HttpStatusCode.OK)
			{
				return items;
			}
			// Because body is dynamic, a missing "result" or a wrongly shaped body throws at
			// runtime, and the outer catch returns the entries gathered before the failure.
			dynamic body = JsonConvert.DeserializeObject(restResponse.Content);
			try
			{
				foreach (var entry in body["result"])
				{
					try
					{
						var header = entry["header"];
						var origin = entry["origin"]?.ToString();
						// Only entries whose first tag carries a parseable tagDate are kept, and
						// that date becomes UpdatedAt.
						if (!DateTime.TryParse(header["tags"]?[0]?["tagDate"]?.ToString(), out updatedAt))
							continue;
						// An empty entry origin falls back to the main image's origin. Any missing
						// required field throws here, and the inner catch drops just that entry.
						var bpMaterial = new DraraRaMaterial
						{
							Origin = !String.IsNullOrEmpty(origin) ? origin : header["headerData"]["mainImage"]["origin"].ToString(),
							UpdatedAt = updatedAt,
							FolderId = header["folder"]["id"].ToString(),
							FolderName = header["folder"]["name"].ToString(),
							HeaderId = header["id"].ToString(),
							HeaderName = header["headerName"].ToString(),
							HeaderNumber = header["headerNumber"].ToString(),
							Preview = header["headerData"]["mainImage"]?["preview"]?.ToString(),
							Tags = new List<Tag>()
						};
						// A header with no tags yields an empty Tags list.
						foreach (var tag in header["tags"] ?? new object[] { })
						{
							bpMaterial.Tags.Add(new Tag()
							{
								TagId = tag["id"].ToString(),
								TagName = tag["name"].ToString()
							});
						}
						items.Add(bpMaterial);
					}
					catch (Exception)
					{
					}
				}
			}
			catch (Exception)
			{
			}
			return items;
		}
	}
}
