/*
 * Serves HTTP endpoints for a plugin client. Libraries, collections and assets come from one of
 * two sources. The first is tagged material records in the local database, backed by .u3ma
 * archives under the work directory. The second, for tags with the "__PROXY_ASSET_3DAPP_" prefix,
 * is materials that DraraRaApiService fetches for a header and version. Fetched materials are
 * cached in memory by version id and shared by Collections, Assets and the live-asset endpoints.
 * Other endpoints read .config files beside a given file, queue uploads and camera-view syncs as
 * Hangfire jobs, and pass lights, colors and tokens through the API service.
 */
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using DraraRa.Service.Helpers.Extensions;
using DraraRa.Service.Model;
using DraraRa.Service.Model.DraraRa;
using DraraRa.Service.Model.FileDownload;
using DraraRa.Service.Model.Task;
using DraraRa.Service.Services;
using DraraRa.Service.Services.Communication;
using DraraRa.Service.Tasks;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Cyrivia.Core.Domain.Profile;
using User = DraraRa.Service.Model.User;

namespace DraraRa.Service.Controllers;

/// <summary>
/// Every action answers under both api/bw and api/v{version}/bw. Because of AllowAnonymous, the
/// framework asks for no login. The user is taken from stored settings, not from the request.
/// </summary>
[Route("api/bw")]
[Route("api/v{version:apiVersion}/bw")]
[ApiController]
[ApiVersion("1.0")]
[ApiVersion("2.0")]
[AllowAnonymous]
public class BwPluginController : ControllerBase
{
    private readonly IConfiguration configuration;

    /// <summary>
    /// Assigned only when a current user id is stored, in the constructor below. Collections checks
    /// it for null before using the proxy branch.
    /// </summary>
    private readonly DraraRaApiService apiService;

    /// <summary>
    /// Keyed by version id alone. Each entry is the JObject returned for that version, holding
    /// "materials" and "stitches" arrays, and it lives for one day.
    /// </summary>
    private readonly Microsoft.Extensions.Caching.Memory.IMemoryCache cache;
    /// <summary>
    /// Settings for the empty-GUID user. They supply the stored currentUserId and the PAPI URL.
    /// </summary>
    private readonly Settings companySettings;
    private readonly DownloadDbService service;
    private readonly UploadDbService uploadDbService;
    private readonly ProfileLookupService profileService;
    /// <summary>
    /// Built only when a current user id exists, and created on first use of Value. Endpoints use
    /// it to get the user's WorkDir.
    /// </summary>
    private readonly Lazy<Settings> userSettings;

    /// <summary>
    /// Used only by SyncCameraViews to queue origin uploads.
    /// </summary>
    private readonly OffloadTask offloadTask;

    private Microsoft.Extensions.Logging.ILogger<Program> _logger;

    #region Ctor

    public BwPluginController(IConfiguration configuration, DownloadDbService service, UploadDbService uploadDbService, ProfileLookupService profileLookupService, Microsoft.Extensions.Caching.Memory.IMemoryCache cache, Microsoft.Extensions.Logging.ILogger<Program> logger, OffloadTask offloadTask)
    {
        this.configuration = configuration;
        profileService = profileLookupService;

        this.service = service;
        this.uploadDbService = uploadDbService;

        this.cache = cache;
        this.offloadTask = offloadTask;
        _logger = logger;

        // Must be assigned before the UserId check below, because UserId reads currentUserId
        // through these settings.
        companySettings = new Settings(configuration) { user = new User { Id = Guid.Empty.ToString() } };

        // With no stored user id, userSettings and apiService stay unassigned. Endpoints that use
        // them therefore need a current user.
        if (UserId != Guid.Empty.ToString())
        {
            userSettings = new Lazy<Settings>(() =>
            {
                return new Settings(configuration) { user = new User { Id = UserId } };
            });
            apiService = new DraraRaApiService(configuration, logger);
        }
    }

    /// <summary>
    /// Read again on every access. Falls back to the empty GUID string
    /// "00000000-0000-0000-0000-000000000000" when no user is stored.
    /// </summary>
    private string UserId => companySettings.Get("currentUserId") ?? Guid.Empty.ToString();
    #endregion

    #region Methods

    /// <summary>
    /// Builds one library entry per unique tag of the user in the configured company domain. A null
    /// tag becomes an empty name and id, and the entry's settings also carry the domain as server.
    /// </summary>
    [HttpGet]
    [Route("libraries")]
    public IActionResult Libraries()
    {
        var libraries = new List<object>();

        var domain = configuration.GetValue<string>("CompanyDomain");

        var tags = service.UniqueTags(UserId, domain);

        foreach (var tag in tags)
        {
            libraries.Add(new
            {
                name = tag ?? "",
                logo = "favicon.png",
                settings = new { version = "1.0.1", id = tag ?? "", server = domain },
                zip = new { name = "DraraRa", url = "https://www.vendor-portal.example", width = 1000, height = 800, capabilities = new { excludeByTag = true, excludeMissingPapiTags = true, rotateHorizontal = true, size = new { width = 1000, height = 800 } } },
                csv = new { name = "DraraRa Library", url = "https://www.vendor-portal.example/", width = 1000, height = 800, capabilities = new { excludeByTag = true, excludeMissingPapiTags = true, rotateHorizontal = true, size = new { width = 1000, height = 800 } } }
            });
        }

        return new JsonResult(libraries);
    }

    /// <summary>
    /// Returns at most one library. When both h and v are given, they are parsed as header and
    /// version GUIDs. Otherwise f is taken as a file path, and an empty list comes back if the file
    /// is missing, its path is not a 3D development task, or its .config folder has no .header
    /// file.
    /// </summary>
    [HttpGet, Route("getfilelibraries")]
    public IActionResult Libraries([FromQuery] string? f = null, [FromQuery] string? h = null, [FromQuery] string? v = null)
    {
        var libraries = new List<object>();
        if (!string.IsNullOrEmpty(h) && !string.IsNullOrEmpty(v))
        {
            // Item2 of the result holds the header, and its HeaderName becomes the library name.
            var headerTag = apiService.GetHeader(h, "Style", UserId).Item2.HeaderName;
            // The id packs "VER#", the header GUID and the version GUID, each GUID as 22 base64url
            // characters, then base64url-encodes the whole text. Collections and Assets decode it
            // back.
            libraries.Add(GetLibrary(headerTag, "__PROXY_ASSET_3DAPP_" + StringToBase64Url("VER#" + GuidToBase64UrlString(h) + "#" + GuidToBase64UrlString(v))));
        }
        else
        {
            // file
            var filePath = f.CheckIfFileExistsAndReturnAbsolutePath();
            if (string.IsNullOrEmpty(filePath) || filePath.GetUploadTaskTypeFromPath(userSettings.Value.WorkDir, out _) != TaskType.App3DDevelopmemt)
            {
                return new JsonResult(libraries);
            }

            var versionInfo = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(filePath), ".config"), "*.version", SearchOption.TopDirectoryOnly).FirstOrDefault();
            var headerInfo = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(filePath), ".config"), "*.header", SearchOption.TopDirectoryOnly).FirstOrDefault();
            if (headerInfo == null)
            {
                return new JsonResult(libraries);
            }

            var header = JsonConvert.DeserializeObject<DraraRaHeader>(System.IO.File.ReadAllText(headerInfo));
            // Takes the file's folder relative to the work directory and turns every backslash
            // into '/'. This matches the '/' split that Collections and Assets apply when they
            // rebuild the folder path from a "MAT#" tag.
            var materialTag = userSettings.Value.WorkDir.MakeRelativePath(Path.GetDirectoryName(filePath)).Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            libraries.Add(GetLibrary(header.HeaderName, "__PROXY_ASSET_3DAPP_" + StringToBase64Url("MAT#" + materialTag)));
        }

        return new JsonResult(libraries);
    }

    /// <summary>
    /// For proxy tags, loads the version's materials and groups them into collections. For other
    /// tags, groups the database folders tagged with that name.
    /// </summary>
    [HttpGet]
    [Route("collections/{tag}")]
    public IActionResult Collections(string tag)
    {
        var assets = new List<object>();

        // A proxy tag reaches this branch only when apiService was built, that is, when a current
        // user is stored.
        if (tag.StartsWith("__PROXY_ASSET_3DAPP_") && apiService != null)
        {
            // Strips the prefix and decodes the rest from base64url into UTF-8 text, such as
            // "VER#..." or "MAT#Edit/...".
            var input = StringFromBase64Url(tag.Replace("__PROXY_ASSET_3DAPP_", string.Empty));
            string headerId, versionId;
            if (input.StartsWith("VER#"))
            {
                // Expects two base64url GUIDs after "VER#", separated by '#'. Both come back as
                // lowercase GUID strings, matching the cache keys.
                var split = input.Replace("VER#", "").Split("#");
                headerId = GuidFromBase64UrlString(split[0]).ToString().ToLower();
                versionId = GuidFromBase64UrlString(split[1]).ToString().ToLower();
            }
            else
            {
                // Any other text must contain "Edit". Everything from there on is split on '/' and
                // placed under the work directory. For example, "MAT#Edit/u1/h1" becomes
                // WorkDir/Edit/u1/h1.
                var split = input.Substring(input.IndexOf("Edit")).Split(Path.AltDirectorySeparatorChar).ToList();
                split.Insert(0, userSettings.Value.WorkDir);
                var filePath = Path.Combine(split.ToArray());
                // The tag names a folder below the work directory and nothing outside it.
                if (!Path.GetFullPath(filePath).StartsWith(Path.GetFullPath(userSettings.Value.WorkDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
                    return new JsonResult(Array.Empty<object>());
                // The version id is the file name, without extension, of the first *.version file.
                // The header id is read from the first *.header file.
                var versionInfo = Directory.GetFiles(Path.Combine(filePath, ".config"), "*.version", SearchOption.TopDirectoryOnly).FirstOrDefault();
                var headerInfo = Directory.GetFiles(Path.Combine(filePath, ".config"), "*.header", SearchOption.TopDirectoryOnly).FirstOrDefault();
                if (headerInfo == null)
                {
                    return new JsonResult(Array.Empty<object>());
                }

                versionId = Path.GetFileNameWithoutExtension(versionInfo);
                headerId = JsonConvert.DeserializeObject<DraraRaHeader>(System.IO.File.ReadAllText(headerInfo)).HeaderId;
            }
            // Drops any cached entry first. Collections therefore always fetches fresh materials,
            // and the cache then serves the Assets and live-asset calls that follow for the same
            // version.
            cache.Remove(versionId);

            var data = GetCached3DMaterials(UserId, headerId, versionId);
            if (data != null)
            {
                var collections = data["materials"] as JArray;
                // Groups by material "id", so all colorways of one material form one collection.
                // The name and description come from the first entry. Two colorways of material X
                // give one collection with two distinct asset ids.
                var groups = collections.GroupBy(m => ((JObject)m)["id"].ToString(),
                    m => (JObject)m,
                    (id, m) => new
                    {
                        name = m.First()["headerName"].ToString(),
                        description = $"{m.First()["headerNumber"]} - {m.First()["headerName"]}",
                        assetIds = m.Select(a => "__PROXY_ASSET_3DAPP_" + GetMaterialId(a)).Distinct()
                    });

                assets.AddRange(groups);
            }

            return new JsonResult(assets);
        }

        // Non-proxy tags list database folders. Each FolderId becomes one collection named by that
        // id, described by the first row's folder name, and holding its header ids.
        var domain = configuration.GetValue<string>("CompanyDomain");
        var groupByFolder = service.GetFoldersByTagName(UserId.ToLower(), domain, tag);
        foreach (var groupFolder in groupByFolder.GroupBy(g => g.FolderId))
        {
            assets.Add(new { name = groupFolder.Key, description = groupFolder.First().FolderName, assetIds = groupFolder.Select(f => f.HeaderId).ToList() });
        }

        return new JsonResult(assets);
    }

    /// <summary>
    /// Returns a JSON object keyed by asset id. A later entry with the same key replaces an earlier
    /// one.
    /// </summary>
    [HttpGet]
    [Route("assets/{tag}")]
    public IActionResult Assets(string tag)
    {
        var assets = new Dictionary<string, object>();

        var domain = configuration.GetValue<string>("CompanyDomain");
        // This branch does not clear the cache, so it reuses what Collections loaded for the
        // version within the last day.
        if (tag.StartsWith("__PROXY_ASSET_3DAPP_"))
        {
            var input = StringFromBase64Url(tag.Replace("__PROXY_ASSET_3DAPP_", string.Empty));
            string headerId, versionId;
            if (input.StartsWith("VER#"))
            {
                var split = input.Replace("VER#", "").Split("#");
                headerId = GuidFromBase64UrlString(split[0]).ToString().ToLower();
                versionId = GuidFromBase64UrlString(split[1]).ToString().ToLower();
            }
            else
            {
                var split = input.Substring(input.IndexOf("Edit")).Split(Path.AltDirectorySeparatorChar).ToList();
                split.Insert(0, userSettings.Value.WorkDir);
                var filePath = Path.Combine(split.ToArray());
                // The tag names a folder below the work directory and nothing outside it.
                if (!Path.GetFullPath(filePath).StartsWith(Path.GetFullPath(userSettings.Value.WorkDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
                    return new JsonResult(Array.Empty<object>());
                var versionInfo = Directory.GetFiles(Path.Combine(filePath, ".config"), "*.version", SearchOption.TopDirectoryOnly).FirstOrDefault();
                var headerInfo = Directory.GetFiles(Path.Combine(filePath, ".config"), "*.header", SearchOption.TopDirectoryOnly).FirstOrDefault();
                if (headerInfo == null)
                {
                    return new JsonResult(Array.Empty<object>());
                }

                versionId = Path.GetFileNameWithoutExtension(versionInfo);
                headerId = JsonConvert.DeserializeObject<DraraRaHeader>(System.IO.File.ReadAllText(headerInfo)).HeaderId;
            }

            // A null result, from an empty version id or a failed API call, leaves the dictionary
            // empty.
            var data = GetCached3DMaterials(UserId, headerId, versionId);
            if (data != null)
            {
                // A copy, so the stitches are not merged into the cached materials.
                var materials = (data["materials"] as JArray)?.DeepClone() as JArray;
                var stitches = data["stitches"] as JArray;

                // JArray.Merge appends the stitch items by default, so stitches are listed as
                // assets like materials.
                materials.Merge(stitches);

                foreach (var material in materials.Cast<JObject>())
                {
                    // The key is the prefix plus the material and colorway GUIDs. The resource
                    // root and thumbnail instead join header, version, material and colorway, each
                    // as base64url, with '$'. GetLivePreview and GetLiveMaterials split on '$' to
                    // read them back.
                    assets["__PROXY_ASSET_3DAPP_" + GetMaterialId(material)] = new
                    {
                        id = GetMaterialId(material),
                        name = $"{material["materialColorwayName"]}",
                        version = "1.0",
                        type = material["browzwearType"].ToString(),
                        isGroupMaterial = material?["isGroupMaterial"]?.ToString()?.Equals("true", StringComparison.OrdinalIgnoreCase) == true,
                        resource = new { root = $"__PROXY_ASSET_3DAPP_{GuidToBase64UrlString(headerId)}${GuidToBase64UrlString(versionId)}${GetMaterialId(material)}/" },
                        thumbnail = $"__PROXY_ASSET_3DAPP_{GuidToBase64UrlString(headerId)}${GuidToBase64UrlString(versionId)}${GetMaterialId(material)}/preview.jpg"
                    };
                }
            }

            return new JsonResult(assets);
        }

        // Non-proxy tags resolve to material ids. Only U3M records are used, each looked up under
        // WorkDir/domain/headerId.
        var materialIds = service.GetTagsByName(tag, domain, UserId).Select(m => m.MaterialId);
        var usedSettings = new Settings(configuration) { user = new User { Id = UserId } };
        foreach (var materialId in materialIds)
        {
            var data = service.GetMaterialRecordById(materialId);
            if (data.IsU3m)
            {
                var fullPath = Path.Combine(usedSettings.WorkDir, domain, data.HeaderId);
                if (Directory.Exists(fullPath))
                {
                    // Takes the first .u3ma found at any depth under that folder.
                    var u3maFile = Directory.GetFiles(fullPath, "*.u3ma", SearchOption.AllDirectories).FirstOrDefault();
                    if (u3maFile != null)
                    {
                        try
                        {
                            var isGroupMaterial = false;
                            var type = "fabric";
                            using (var archive = ZipFile.Open(u3maFile, ZipArchiveMode.Read))
                            {
                                // Only entries at the archive root count, since FullName equals
                                // Name there. A root "group*.json" marks a group material and
                                // supplies its type from the custom section.
                                var entry = archive.Entries.FirstOrDefault(f => f.FullName == f.Name && f.Name.StartsWith("group") && Path.GetExtension(f.Name) == ".json");
                                if (entry != null)
                                {
                                    using (Stream stream = entry.Open())
                                    using (StreamReader reader = new StreamReader(stream))
                                    {
                                        dynamic group = JsonConvert.DeserializeObject(reader.ReadToEnd());
                                        type = group["custom"]["Browzwear"]["type"];
                                        isGroupMaterial = true;
                                    }
                                }
                                else
                                {
                                    // Without a group file, the type comes from the first root
                                    // .u3m file. A missing value falls back to "fabric", which is
                                    // also the default when no entry is found.
                                    entry = archive.Entries.FirstOrDefault(f => f.FullName == f.Name && Path.GetExtension(f.Name) == ".u3m");
                                    if (entry != null)
                                    {
                                        using Stream stream = entry.Open();
                                        using StreamReader reader = new StreamReader(stream);
                                        dynamic material = JsonConvert.DeserializeObject(reader.ReadToEnd());
                                        type = material["custom"]["Browzwear"]["material"]["type"] ?? "fabric";
                                    }
                                }
                            }

                            // Keyed and named by header id, so two records with the same header id
                            // leave only the last one.
                            assets[data.HeaderId] = new
                            {
                                id = data.HeaderId,
                                id3d = data.HeaderNumber,
                                version = "1.0",
                                type = type,
                                isGroupMaterial = isGroupMaterial,
                                name = data.HeaderId,
                                thumbnail = data.HeaderId + "/preview.jpg"
                            };
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }

        return new JsonResult(assets);
    }

    /// <summary>
    /// Serves the preview image for an asset id such as "__PROXY_ASSET_3DAPP_H$V$M$C". H and V are
    /// the header and version, and "M$C" is compared, ignoring case, with each material's and
    /// stitch's id.
    /// </summary>
    [HttpGet, Route("live-assets/{id}/preview.jpg")]
    public async Task<IActionResult> GetLivePreview(string id)
    {
        if (id.StartsWith("__PROXY_ASSET_3DAPP_"))
        {
            // Segments two and onward are joined again with '$', because the material id itself
            // contains one '$'.
            var split = id.Replace("__PROXY_ASSET_3DAPP_", string.Empty).Split('$').ToList();
            var headerId = GuidFromBase64UrlString(split[0]).ToString().ToLower();
            var versionId = GuidFromBase64UrlString(split[1]).ToString().ToLower();

            var data = GetCached3DMaterials(UserId, headerId, versionId);
            if (data != null)
            {
                var materials = data["materials"] as JArray;
                var stitches = data["stitches"] as JArray;

                foreach (JObject material in materials.Concat(stitches ?? new JArray()))
                {
                    if (GetMaterialId(material).Equals(string.Join('$', split.GetRange(2, split.Count - 2)), StringComparison.OrdinalIgnoreCase))
                    {
                        using (var wc = new System.Net.WebClient())
                        {
                            // Downloads the material's "preview" URL and returns the bytes as a
                            // JPEG. NotFound is returned when the data is missing or no id
                            // matches.
                            var bytes = wc.DownloadData(material["preview"].ToString());
                            return File(bytes , "image/jpeg");
                        }
                    }
                }
            }
        }
        return NotFound();
    }

    /// <summary>
    /// Returns the same single-entry resource list for any id. It names "u3m.u3ma", which
    /// GetLiveMaterials serves under the same asset id.
    /// </summary>
    [HttpGet, Route("live-assets/{id}/resource.json")]
    public async Task<IActionResult> GetMaterialJson(string id)
    {
        return new JsonResult(new[] { new { path = "u3m.u3ma" } });
    }

    /// <summary>
    /// Matches the asset the same way as GetLivePreview. It then answers with a permanent redirect
    /// to the material's "origin" URL, and NotFound when nothing matches.
    /// </summary>
    [HttpGet, Route("live-assets/{assetid}/u3m.u3ma")]
    public async Task<IActionResult> GetLiveMaterials(string assetid)
    {
        if (assetid.StartsWith("__PROXY_ASSET_3DAPP_"))
        {
            var split = assetid.Replace("__PROXY_ASSET_3DAPP_", string.Empty).Split('$').ToList();
            var headerId = GuidFromBase64UrlString(split[0]).ToString().ToLower();
            var versionId = GuidFromBase64UrlString(split[1]).ToString().ToLower();

            var data = GetCached3DMaterials(UserId, headerId, versionId);
            if (data != null)
            {
                var materials = data["materials"] as JArray;
                var stitches = data["stitches"] as JArray;

                foreach (JObject material in materials.Concat(stitches ?? new JArray()))
                {
                    if (GetMaterialId(material).Equals(string.Join('$', split.GetRange(2, split.Count - 2)), StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            return RedirectPermanent(material["origin"].ToString());
                        }
                        catch (Exception e)
                        {
                            // Logs the origin value before the exception propagates.
                            _logger.LogError(e, "Get u3m failed {origin}", material["origin"]);
                            throw e;
                        }
                    }
                }
            }
        }
        return NotFound();
    }

    /// <summary>
    /// Mapped only for API version 2.0. Needs f to be a file in a 3D development task folder whose
    /// .config holds both a .version and a .header file. Otherwise it returns an empty array.
    /// </summary>
    [HttpGet("colors"), MapToApiVersion("2.0")]
    public IActionResult GetColors([FromQuery] string f, ApiVersion version, [FromQuery] bool noCache = false, [FromQuery] string? n = null, [FromQuery] string? h = null, [FromQuery] string? v = null)
    {
        var filePath = f.CheckIfFileExistsAndReturnAbsolutePath();
        if (string.IsNullOrEmpty(filePath) || filePath.GetUploadTaskTypeFromPath(userSettings.Value.WorkDir, out _) != TaskType.App3DDevelopmemt)
        {
            return new JsonResult(Array.Empty<object>());
        }

        var versionInfo = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(filePath), ".config"), "*.version", SearchOption.TopDirectoryOnly).FirstOrDefault();
        var headerInfo = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(filePath), ".config"), "*.header", SearchOption.TopDirectoryOnly).FirstOrDefault();
        if (versionInfo == null || headerInfo == null)
        {
            return new JsonResult(Array.Empty<object>());
        }

        var versionId = Path.GetFileNameWithoutExtension(versionInfo);
        var headerId = JsonConvert.DeserializeObject<DraraRaHeader>(System.IO.File.ReadAllText(headerInfo)).HeaderId;

        var result = new List<(string, object)>();

        var colorResult = apiService.GetStyle3DDevelopmentColors(UserId, headerId, versionId);

        // Builds a result only when the call reports success and returns a non-empty array.
        if (colorResult.Item1 && ((JArray)colorResult.Item2)?.Count > 0)
        {
            foreach (var data in (colorResult.Item2 as JArray))
            {
                result.Add((((JObject)data)["headerNumber"].ToString(), new
                {
                    name = ((JObject)data)["headerName"].ToString(),
                    materialId = ((JObject)data)["id"].ToString(),
                    colors = (((JObject)data)["colorways"] as JArray)?.Select(a =>
                    {
                        // Needs at least six hex digits after any '#'. "#FF8000" gives r = 255/255
                        // = 1, g = 128/255 ≈ 0.502, b = 0, and alpha is always 1.
                        var hex = ((JObject)a)["Hex"].ToString().Trim('#').ToUpper();
                        return new
                        {
                            id = ((JObject)a)["Id"].ToString(),
                            name = ((JObject)a)["ColorNumber"].ToString(),
                            r = int.Parse(hex.Substring(0, 2), NumberStyles.HexNumber) / 255d,
                            g = int.Parse(hex.Substring(2, 2), NumberStyles.HexNumber) / 255d,
                            b = int.Parse(hex.Substring(4, 2), NumberStyles.HexNumber) / 255d,
                            a = 1
                        };
                    })
                }));
            }
        }

        // Keeps only the first entry for each header number, with groups in the order their keys
        // first appear.
        return new JsonResult(result.ToLookup(a => a.Item1, a => a.Item2).Select(a => a.First()));
    }

    /// <summary>
    /// Builds the path WorkDir/Edit/UserId/headerId/fileName, HTML-decoding the file name first. An
    /// upload is queued only when headerId is set, the path resolves inside that base folder and
    /// the file exists. Ok is returned either way.
    /// </summary>
    [HttpGet, Route("sync-back/{headerId}/{fileName}")]
    [Obsolete]
    public IActionResult SyncBack(string headerId, string fileName)
    {
        Guid dbrecordId = Guid.NewGuid();
        var settings = new Settings(configuration) { user = new Model.User { Id = UserId } };
        var baseDir = Path.Combine(settings.WorkDir, "Edit", UserId);
        var path = Path.Combine(baseDir, headerId, System.Web.HttpUtility.HtmlDecode(fileName));
        if (!string.IsNullOrEmpty(headerId) && IsWithinDirectory(path, baseDir) && System.IO.File.Exists(path))
        {
            uploadDbService.AddRecord(this.UserId, new Model.FileUpload.FileUpload()
            {
                Id = dbrecordId,
                StartedOn = DateTime.UtcNow,
                CompletedOn = DateTime.UtcNow,
                FileName = Path.GetFileName(path),
                Status = "UPLOADING",
                PercentDone = 1,
                FileSize = new FileInfo(path).Length
            });

            // The upload id is the text before the first '_', so "abc_2" gives "abc". A header id
            // without '_' is used whole.
            var uploadId = headerId.Split('_')[0];
            // Hangfire stores the call and its arguments and runs the upload after the request has
            // ended. The database record added above carries the same dbrecordId.
            BackgroundJob.Enqueue<SyncToCloudTask>(_ => _.Upload3DFile(dbrecordId, UserId, path, "Style", uploadId, true, TimeSpan.FromDays(1), true, null));
        }

        return Ok();
    }

    /// <summary>
    /// Same as the obsolete overload, but the header id comes from the path details that
    /// GetUploadTaskTypeFromPath returns for f. Only files in 3D development task folders are
    /// queued.
    /// </summary>
    [HttpGet, Route("sync-back")]
    public IActionResult SyncBack([FromQuery] string f)
    {
        Guid dbrecordId = Guid.NewGuid();
        var settings = new Settings(configuration) { user = new Model.User { Id = UserId } };
        if (settings == null)
        {
            return Unauthorized();
        }

        var filePath = f.CheckIfFileExistsAndReturnAbsolutePath();
        if (filePath == null)
        {
            return NotFound();
        }
        var taskType = filePath.GetUploadTaskTypeFromPath(settings.WorkDir, out Dictionary<string, object> relativePath);
        if (taskType == TaskType.App3DDevelopmemt)
        {
            uploadDbService.AddRecord(this.UserId, new Model.FileUpload.FileUpload()
            {
                Id = dbrecordId,
                StartedOn = DateTime.UtcNow,
                CompletedOn = DateTime.UtcNow,
                FileName = Path.GetFileName(filePath),
                Status = "UPLOADING",
                PercentDone = 1,
                FileSize = new FileInfo(filePath).Length
            });

            var uploadId = ((string)relativePath["headerId"]).Split('_')[0];
            BackgroundJob.Enqueue<SyncToCloudTask>(_ => _.Upload3DFile(dbrecordId, UserId, filePath, "Style", uploadId, true, TimeSpan.FromDays(1), true, null));
        }

        return Ok();
    }

    /// <summary>
    /// Response used when no header applies: header fields are null, and the user, domain,
    /// environment and PAPI URL are still filled in.
    /// </summary>
    private IActionResult _getDefaultFileInfo() => new JsonResult(new
    {
        headerId = (string)null,
        header = (string)null,
        info = (string)null,
        user = profileService.GetUser(UserId),
        domain = configuration.GetValue<string>("CompanyDomain"),
        environment = configuration.GetValue<string>("CurrentEnvironment"),
        papiUrl = companySettings.PAPIUrl
    });

    /// <summary>
    /// A headerId from the query takes precedence and forces the 3D development branch even when
    /// the path does not match that task type.
    /// </summary>
    [HttpGet]
    [Route("file-info")]
    public IActionResult GetFileInfo([FromQuery] string f, [FromQuery] string? headerId = null)
    {
        var settings = new Settings(configuration) { user = new User { Id = UserId } };
        if (settings == null)
        {
            return Unauthorized();
        }

        var filePath = f.CheckIfFileExistsAndReturnAbsolutePath();
        if (filePath == null)
        {
            return _getDefaultFileInfo();
        }

        var taskType = filePath.GetUploadTaskTypeFromPath(settings.WorkDir, out var relativePath);
        if (!string.IsNullOrEmpty(headerId))
        {
            taskType = TaskType.App3DDevelopmemt;
        }

        if (taskType == TaskType.App3DDevelopmemt)
        {
            headerId = !string.IsNullOrEmpty(headerId) ? headerId : ((string)relativePath["headerId"]).Split('_')[0];
            // Looks for "{headerId}.header" and "additional.meta" in the file's .config folder. A
            // missing header gives null, and missing meta gives an empty dictionary.
            var header_path = Path.Combine(Path.GetDirectoryName(filePath), ".config", headerId + ".header");
            var header = System.IO.File.Exists(header_path) ? JsonConvert.DeserializeObject<DraraRaHeader>(System.IO.File.ReadAllText(header_path)) : null;

            var meta_path = Path.Combine(Path.GetDirectoryName(filePath), ".config", "additional.meta");
            var info = System.IO.File.Exists(meta_path) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(System.IO.File.ReadAllText(meta_path)) : new Dictionary<string, string>();
            return new JsonResult(new
            {
                headerId,
                header,
                user = profileService.GetUser(UserId),
                info,
                domain = configuration.GetValue<string>("CompanyDomain"),
                environment = configuration.GetValue<string>("CurrentEnvironment"),
                papiUrl = companySettings.PAPIUrl
            });
        }

        return _getDefaultFileInfo();
    }

    [HttpGet]
    [Route("token")]
    public IActionResult Token()
    {
        return new JsonResult(new { token = apiService.GetAccessToken(UserId) });
    }

    [HttpGet, Route("lights")]
    public IActionResult Lights()
    {
        return new JsonResult(new { lightSettings = apiService.Get3DRenderLights(UserId) });
    }

    /// <summary>
    /// Answers NotFound whenever the API service reports that the sync did not succeed.
    /// </summary>
    [HttpPost, Route("synclights")]
    public IActionResult SyncLights(List<Model.Render.RenderLight> lights)
    {
        if (apiService.Sync3DRenderLights(UserId, lights))
        {
            return Ok();
        }

        return NotFound();
    }

    [HttpGet, Route("cameraviews")]
    public IActionResult CameraViews()
    {
        return new JsonResult(new { cameraViews = apiService.Get3DRenderCameraViews(UserId) });
    }

    /// <summary>
    /// Queues an upload for each view that has a FileSource and rewrites that FileSource to
    /// "storage/{companyId}/{groupId}/1/{name}". Views without a file are sent unchanged. When no
    /// view had a file, nothing is queued.
    /// </summary>
    [HttpPost, Route("synccameraviews")]
    public IActionResult SyncCameraViews(List<Model.Render.RenderCameraView> cameraViews)
    {
        string job = null;

        var company = profileService.GetCompany(UserId, configuration.GetValue<string>("CompanyDomain"));
        foreach (var cameraView in cameraViews)
        {
            if (!string.IsNullOrEmpty(cameraView.FileSource))
            {
                var groupId = Guid.NewGuid();
                // The name is the view name, passed through ReplaceNonAsciiPathCharacters,
                // lowercased, with ".vcampos" appended.
                var name = cameraView.Name.ReplaceNonAsciiPathCharacters().ToLower() + ".vcampos";
                // The first upload gets no earlier job id. Each later one receives the id returned
                // by the call before it, so job ends up holding the last upload's id.
                if (job == null)
                {
                    job = offloadTask.UploadOrigin(cameraView.FileSource, UserId, name, groupId);
                }
                else
                {
                    job = offloadTask.UploadOrigin(cameraView.FileSource, UserId, name, groupId, 1, job);
                }

                cameraView.FileSource = $"storage/{company.Id}/{groupId}/1/{name}";
            }
        }

        if (job != null)
        {
            // The sync runs only after the last upload job. It receives the views with their
            // FileSource values already rewritten above, and a named-pipe message follows it.
            job = BackgroundJob.ContinueJobWith<DraraRaApiService>(job, _ => _.Sync3DRender3DCameraViews(UserId, cameraViews));
            BackgroundJob.ContinueJobWith(job, () => NamedPipes.SendMessage("Camera views were synced with DraraRa"));
        }

        return Ok();
    }

    /// <summary>
    /// Returns input.json and additional.meta from the file's .config folder as loose JSON objects,
    /// each null when its file is absent. When the file is not in a 3D development task folder,
    /// enable is false.
    /// </summary>
    [HttpGet]
    [Route("getsyncinfo")]
    public IActionResult GetInputJson([FromQuery] string f)
    {
        // file
        var filePath = f.CheckIfFileExistsAndReturnAbsolutePath();
        if (string.IsNullOrEmpty(filePath) || filePath.GetUploadTaskTypeFromPath(userSettings.Value.WorkDir, out _) != TaskType.App3DDevelopmemt)
        {
            return new JsonResult(new { input = (string)null, meta = (string)null, enable = false });
        }

        var inputFile = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(filePath), ".config"), "input.json", SearchOption.TopDirectoryOnly).FirstOrDefault();
        dynamic input = inputFile != null ? JsonConvert.DeserializeObject<ExpandoObject>(System.IO.File.ReadAllText(inputFile)) : null;

        var metaFile = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(filePath), ".config"), "additional.meta", SearchOption.TopDirectoryOnly).FirstOrDefault();
        dynamic meta = metaFile != null ? JsonConvert.DeserializeObject<ExpandoObject>(System.IO.File.ReadAllText(metaFile)) : null;

        return new JsonResult(new { input = input, meta = meta, enable = true });
    }

    #endregion

    #region Helpers
    /// <summary>
    /// Keyed by version id only, with no user or header in the key. An empty version id returns
    /// null. When the API call fails, it returns null and caches nothing.
    /// </summary>
    private JObject GetCached3DMaterials(string userId, string headerId, string versionId, bool ignoreCache = false)
    {
        if (string.IsNullOrEmpty(versionId))
        {
            return null;
        }

        // With ignoreCache set, the cache read is skipped but the fresh result is still stored.
        if (!ignoreCache && cache.TryGetValue<JObject>(versionId, out var result))
        {
            return result;
        }
        else
        {
            var data = apiService.GetStyle3DDevelopmentMaterials(userId, headerId, versionId);
            if (data.Item1)
            {
                // Set returns the stored value, so the caller receives the same JObject that later
                // requests read from the cache.
                return cache.Set<JObject>(versionId, (JObject)data.Item2, TimeSpan.FromDays(1));
            }
        }
        return null;
    }

    /// <summary>
    /// GetFullPath resolves ".." segments before the prefix check. The trailing separator keeps
    /// "C:\a\bc\x" from counting as inside "C:\a\b". The comparison ignores case.
    /// </summary>
    private static bool IsWithinDirectory(string path, string baseDir)
    {
        var root = Path.GetFullPath(baseDir);
        if (!Path.EndsInDirectorySeparator(root))
        {
            root += Path.DirectorySeparatorChar;
        }

        return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each GUID becomes 22 base64url characters, giving a 45-character id in the form
    /// "material$colorway".
    /// </summary>
    private static string GetMaterialId(JObject material)
    {
        return GuidToBase64UrlString(material["id"].ToString()) + "$" + GuidToBase64UrlString(material["materialColorwayId"].ToString());
    }

    private static string GuidToBase64UrlString(string s)
    {
        return GuidToBase64UrlString(Guid.Parse(s));
    }

    private static string GuidToBase64UrlString(Guid s)
    {
        // Sixteen GUID bytes make 24 Base64 characters ending in "==". Trimming the padding leaves
        // 22, and '+' and '/' become '-' and '_'.
        return Convert.ToBase64String(s.ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Encodes any text as UTF-8 and then as base64url without padding. StringFromBase64Url
    /// reverses it.
    /// </summary>
    private static string StringToBase64Url(string s)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Expects the 22-character form from GuidToBase64UrlString. Guid.ToByteArray and new
    /// Guid(bytes) use the same byte order, so the round trip returns the same GUID.
    /// </summary>
    private static Guid GuidFromBase64UrlString(string s)
    {
        // Convert the URL-safe encoding back to standard Base64
        var base64 = s.Replace('_', '/').Replace('-', '+');

        // Pad with '=' to make the length a multiple of 4
        switch (s.Length % 4)
        {
            // A 22-character GUID string lands here, since 22 % 4 = 2, and grows to 24 characters.
            case 2:
                base64 += "==";
                break;
            case 3:
                base64 += "=";
                break;
        }

        // Decode the Base64 string into bytes
        var bytes = Convert.FromBase64String(base64);

        // Create a new Guid from the byte array
        return new Guid(bytes);
    }

    /// <summary>
    /// Reverses StringToBase64Url and decodes the bytes as UTF-8.
    /// </summary>
    private static string StringFromBase64Url(string s)
    {
        // Convert the URL-safe encoding back to standard Base64
        var base64 = s.Replace('_', '/').Replace('-', '+');

        // Pad with '=' to make the length a multiple of 4
        switch (s.Length % 4)
        {
            case 2:
                base64 += "==";
                break;
            case 3:
                base64 += "=";
                break;
        }

        // Decode the Base64 string into bytes
        var bytes = Convert.FromBase64String(base64);

        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Same shape as the entries built in Libraries, except that settings carries no server field.
    /// </summary>
    private static object GetLibrary(string name, string tag) => new
    {
        name,
        logo = "favicon.png",
        settings = new { version = "1.0.1", id = tag },
        zip = new { name = "DraraRa", url = "https://www.vendor-portal.example", width = 1000, height = 800, capabilities = new { excludeByTag = true, excludeMissingPapiTags = true, rotateHorizontal = true, size = new { width = 1000, height = 800 } } },
        csv = new { name = "DraraRa Library", url = "https://www.vendor-portal.example", width = 1000, height = 800, capabilities = new { excludeByTag = true, excludeMissingPapiTags = true, rotateHorizontal = true, size = new { width = 1000, height = 800 } } }
    };
    #endregion
}
