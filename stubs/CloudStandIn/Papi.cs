// Stand-in for the cloud servers of the service 003_DraraRaService: the cloud REST API (PAPI), under
// {base}/api/{company}/... and {base}/env/{environment}/api/{company}/... . It keeps what the service sends
// (files, callbacks, lights, camera views, offload jobs, CSV folders and headers) and answers the reads from
// what it holds. Request and response shapes follow shared/reference/cloud-api.md §2-§4.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Routing.Patterns;

namespace CloudStandIn;

/// <summary>Query parameters of an endpoint, listed in the generated swagger document.</summary>
public sealed record QueryParams(string[] Names);

public sealed record Caller(StandInStore Store, CompanyData Company, string UserId, string? Environment);

public static class Papi
{
    private static IResult J(JsonNode? node, int status = 200) => Results.Text(node?.ToJsonString() ?? "null", "application/json", statusCode: status);
    private static IResult Error(int status, string message) => J(new JsonObject { ["error"] = true, ["message"] = message }, status);
    private static Caller C(HttpContext http) => (Caller)http.Items["caller"]!;
    private static string? Q(HttpRequest req, string key) => req.Query.TryGetValue(key, out var v) ? v.ToString() : null;
    private static RouteHandlerBuilder Doc(this RouteHandlerBuilder b, params string[] query) => b.WithMetadata(new QueryParams(query));

    private static async Task<JsonNode?> Body(HttpRequest req)
    {
        using var reader = new StreamReader(req.Body);
        var text = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return JsonNode.Parse(text); }
        catch (JsonException) { return JsonValue.Create(text); }
    }

    /// <summary>Maps the API on <paramref name="app"/> (the root, or a group "env/{environment}").</summary>
    public static void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/swagger/v1/swagger.json", (EndpointDataSource endpoints) => J(Swagger(endpoints)));

        var api = app.MapGroup("/api/{company}");
        api.AddEndpointFilter(async (ctx, next) =>
        {
            var http = ctx.HttpContext;
            var store = http.RequestServices.GetRequiredService<StandInStore>();
            var userId = Identity.Authenticate(store, http.Request.Headers.Authorization);
            if (userId == null)
            {
                http.Response.Headers.WWWAuthenticate = "Bearer error=\"invalid_token\"";
                return Identity.Unauthorized();
            }
            CompanyData? company;
            lock (store.Gate)
                company = store.CompanyByDomain(http.GetRouteValue("company")?.ToString() ?? "");
            if (company == null)
                return Error(404, "Unknown company " + http.GetRouteValue("company"));
            if (!store.IsMember(userId, company))
                return Error(403, "The user is not a member of " + company.Domain);
            http.Items["caller"] = new Caller(store, company, userId, http.GetRouteValue("environment")?.ToString());
            return await next(ctx);
        });

        // ---- materials and headers ----

        api.MapPost("/Sync/SyncAll", (HttpContext http) =>
        {
            var c = C(http);
            var pageSize = int.TryParse(Q(http.Request, "pageSize"), out var ps) ? ps : 10;
            var pageNumber = int.TryParse(Q(http.Request, "pageNumber"), out var pn) ? pn : 0;
            DateTime? since = DateTime.TryParse(Q(http.Request, "date"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d.ToUniversalTime() : null;
            var folderId = Q(http.Request, "folderId");
            lock (c.Store.Gate)
            {
                var tagged = c.Company.HeadersOf("Material").Values
                    .Where(h => h["tags"] is JsonArray { Count: > 0 })
                    .Where(h => folderId == null || StandInStore.Str(h["folder"], "id") == folderId)
                    .Where(h => since == null || LastChange(c.Company, StandInStore.Str(h, "id")!) > since)
                    .OrderBy(h => StandInStore.Str(h, "headerName"), StringComparer.OrdinalIgnoreCase)
                    .ToList();
                return J(new JsonObject
                {
                    ["result"] = new JsonArray(tagged.Skip(pageNumber * pageSize).Take(pageSize).Select(h => (JsonNode?)MaterialEntry(h)).ToArray()),
                    ["pageNumber"] = pageNumber,
                    ["pageSize"] = pageSize,
                    ["totalCount"] = tagged.Count,
                });
            }
        }).Doc("pageSize", "pageNumber", "date", "folderId");

        api.MapGet("/Sync/Material/{headerId}", (HttpContext http, string headerId) =>
        {
            var c = C(http);
            lock (c.Store.Gate)
            {
                if (c.Company.HeadersOf("Material").TryGetValue(headerId, out var material))
                    return J(MaterialEntry(material));
                return c.Company.DeletedHeaders.Contains(headerId)
                    ? J(new JsonObject { ["origin"] = null, ["header"] = null })
                    : Error(404, "Unknown material " + headerId);
            }
        });

        api.MapGet("/Sync/GetChanges", (HttpContext http) =>
        {
            var c = C(http);
            if (!DateTime.TryParse(Q(http.Request, "date"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var since))
                return Error(400, "date is required");
            since = since.ToUniversalTime();
            lock (c.Store.Gate)
            {
                var latest = c.Company.Changes.Where(ch => ch.At > since && string.Equals(ch.MasterFolder, "Material", StringComparison.OrdinalIgnoreCase))
                    .GroupBy(ch => ch.HeaderId, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.OrderBy(ch => ch.At).Last()).ToList();
                var changes = new JsonObject();
                foreach (var ch in latest) changes[ch.HeaderId] = ch.Type;
                return J(new JsonObject
                {
                    ["changes"] = changes,
                    ["changesUpTo"] = (latest.Count > 0 ? latest.Max(ch => ch.At) : DateTime.UtcNow).ToString("o"),
                });
            }
        }).Doc("date");

        api.MapGet("/{masterFolder}/Header/{headerId}", (HttpContext http, string masterFolder, string headerId) =>
        {
            var c = C(http);
            lock (c.Store.Gate)
                return c.Company.HeadersOf(masterFolder).TryGetValue(headerId, out var header)
                    ? J(header.DeepClone())
                    : Error(404, $"Unknown {masterFolder} header {headerId}");
        });

        api.MapGet("/Sync/GetStyleBom/{styleId}", (HttpContext http, string styleId) =>
        {
            var c = C(http);
            lock (c.Store.Gate)
                return c.Company.HeadersOf("Style").TryGetValue(styleId, out var style)
                    ? J(style["bom"]?.DeepClone() ?? new JsonArray())
                    : Error(404, "Unknown style " + styleId);
        });

        api.MapGet("/Sync/Get3DDevelopmentMaterials", (HttpContext http) =>
        {
            var c = C(http);
            lock (c.Store.Gate)
                return FindVersion(c, Q(http.Request, "headerId"), Q(http.Request, "versionId")) is { } version
                    ? J(new JsonObject { ["materials"] = version["materials"]?.DeepClone() ?? new JsonArray(), ["stitches"] = version["stitches"]?.DeepClone() ?? new JsonArray() })
                    : Error(404, "Unknown header or version");
        }).Doc("headerId", "versionId");

        api.MapGet("/Sync/Get3DDevelopmentColors", (HttpContext http) =>
        {
            var c = C(http);
            lock (c.Store.Gate)
                return FindVersion(c, Q(http.Request, "headerId"), Q(http.Request, "versionId")) is { } version
                    ? J(version["colors"]?.DeepClone() ?? new JsonArray())
                    : Error(404, "Unknown header or version");
        }).Doc("headerId", "versionId");

        api.MapGet("/Sync/Header/CheckIfExists", (HttpContext http) =>
        {
            var c = C(http);
            var name = Q(http.Request, "name") ?? "";
            var masterFolder = Q(http.Request, "masterFolder") ?? "Style";
            lock (c.Store.Gate)
            {
                var header = c.Company.HeadersOf(masterFolder).Values.FirstOrDefault(h => string.Equals(StandInStore.Str(h, "headerName"), name, StringComparison.OrdinalIgnoreCase));
                return J(new JsonObject { ["headerFound"] = header != null, ["headerId"] = StandInStore.Str(header, "id"), ["masterFolder"] = header != null ? masterFolder : null });
            }
        }).Doc("name", "masterFolder");

        api.MapPost("/{masterFolder}/Header/{headerId}/Image/Upload", async (HttpContext http, string masterFolder, string headerId) =>
        {
            var c = C(http);
            var form = await http.Request.ReadFormAsync();
            if (form.Files.GetFile("fileData") is not { } file)
                return Error(400, "multipart part fileData is missing");
            lock (c.Store.Gate)
                if (!c.Company.HeadersOf(masterFolder).ContainsKey(headerId))
                    return Error(404, $"Unknown {masterFolder} header {headerId}");
            var path = $"storage/{c.Company.Id}/{Guid.NewGuid()}/1/{StandInStore.ToStorageFilename(file.FileName)}";
            await using (var s = file.OpenReadStream())
                await c.Store.PutFileAsync(path, s, "headerImage", c.UserId);
            lock (c.Store.Gate)
            {
                var header = c.Company.HeadersOf(masterFolder)[headerId];
                var data = header["headerData"] as JsonObject ?? (JsonObject)(header["headerData"] = new JsonObject());
                data["frontImage"] = new JsonObject { ["origin"] = c.Store.FileUrl(path) };
                c.Company.Changes.Add((DateTime.UtcNow, masterFolder, headerId, "UPDATE_FILE"));
            }
            return J(new JsonObject { ["origin"] = c.Store.FileUrl(path), ["notify"] = Q(http.Request, "notify") });
        }).Doc("notify");

        // ---- user, lights, camera views ----

        api.MapGet("/Sync/GetLastUserLocation", (HttpContext http) =>
        {
            var c = C(http);
            lock (c.Store.Gate)
                return J(new JsonObject { ["environment"] = c.Store.Users[c.UserId]["environment"]?.DeepClone() });
        });

        api.MapGet("/Sync/GetCompany3DLights", (HttpContext http) =>
        {
            var c = C(http);
            lock (c.Store.Gate) return J(c.Company.Lights.DeepClone());
        });

        api.MapPost("/Sync/SyncRender3DLights", async (HttpContext http) =>
        {
            var c = C(http);
            if (await Body(http.Request) is not JsonArray lights)
                return Error(400, "a JSON array of lights is expected");
            lock (c.Store.Gate) c.Company.Lights = lights;
            return J(new JsonObject { ["count"] = lights.Count });
        });

        api.MapGet("/Sync/GetCompany3DCameraViews", (HttpContext http) =>
        {
            var c = C(http);
            lock (c.Store.Gate) return J(c.Company.CameraViews.DeepClone());
        });

        api.MapPost("/Sync/SyncRender3DCameraViews", async (HttpContext http) =>
        {
            var c = C(http);
            if (await Body(http.Request) is not JsonArray views)
                return Error(400, "a JSON array of camera views is expected");
            lock (c.Store.Gate) c.Company.CameraViews = views;
            return J(new JsonObject { ["count"] = views.Count });
        });

        // ---- offload ----

        api.MapPost("/Sync/OffloadJob", async (HttpContext http) =>
        {
            var c = C(http);
            if (await Body(http.Request) is not JsonObject job)
                return Error(400, "a JSON object is expected");
            var id = Guid.NewGuid().ToString();
            lock (c.Store.Gate)
                c.Company.OffloadJobs.Add(new JsonObject { ["id"] = id, ["at"] = DateTime.UtcNow.ToString("o"), ["userId"] = c.UserId, ["environment"] = c.Environment, ["body"] = job });
            return J(new JsonObject { ["id"] = id });
        });

        api.MapPost("/Sync/ProxyCyriviaHeadless", async (HttpContext http) =>
        {
            var c = C(http);
            JsonNode? models = null;
            if (await Body(http.Request) is JsonObject body && StandInStore.Str(body, "models") is { } text)
                try { models = JsonNode.Parse(text); } catch (JsonException) { }
            if (models is not JsonObject)
                return Error(400, "models must be a JSON object in a string");
            var id = Guid.NewGuid().ToString();
            lock (c.Store.Gate)
                c.Company.HeadlessJobs.Add(new JsonObject { ["id"] = id, ["at"] = DateTime.UtcNow.ToString("o"), ["userId"] = c.UserId, ["environment"] = c.Environment, ["models"] = models });
            return J(new JsonObject { ["id"] = id });
        });

        // ---- multipart uploads ----

        api.MapPost("/Sync/UploadOrigin", async (HttpContext http) =>
        {
            var c = C(http);
            if (!Guid.TryParse(Q(http.Request, "imageId"), out var imageId) || !int.TryParse(Q(http.Request, "version"), out var version))
                return Error(400, "imageId (guid) and version (number) are required");
            var form = await http.Request.ReadFormAsync();
            if (form.Files.GetFile("file") is not { } file)
                return Error(400, "multipart part file is missing");
            var path = $"storage/{c.Company.Id}/{imageId}/{version}/{StandInStore.ToStorageFilename(file.FileName)}";
            await using (var s = file.OpenReadStream())
                return J((await c.Store.PutFileAsync(path, s, "origin", c.UserId)).ToJson());
        }).Doc("imageId", "version");

        api.MapPost("/Sync/UploadPreview", async (HttpContext http) =>
        {
            var c = C(http);
            // the service sends previewIndex=+{index}; the "+" reads as a space
            if (!Guid.TryParse(Q(http.Request, "imageId"), out var imageId) || !int.TryParse(Q(http.Request, "version"), out var version)
                || !int.TryParse(Q(http.Request, "previewIndex")?.Trim(), out var index))
                return Error(400, "imageId (guid), version and previewIndex (numbers) are required");
            var form = await http.Request.ReadFormAsync();
            if (form.Files.GetFile("file") is not { } file)
                return Error(400, "multipart part file is missing");
            var path = $"preview/{c.Company.Id}/{imageId}/{version}/{index}/{Path.GetFileName(file.FileName).ToLowerInvariant()}";
            await using (var s = file.OpenReadStream())
                return J((await c.Store.PutFileAsync(path, s, "preview", c.UserId)).ToJson());
        }).Doc("imageId", "version", "previewIndex");

        api.MapGet("/Sync/CheckIfOriginFileExists", (HttpContext http) =>
        {
            var c = C(http);
            var prefix = $"storage/{c.Company.Id}/{Q(http.Request, "imageId")}/";
            var name = "/" + Q(http.Request, "fileName");
            lock (c.Store.Gate)
                return J(new JsonObject
                {
                    ["exists"] = c.Store.Files.Keys.Any(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && k.EndsWith(name, StringComparison.Ordinal)
                                                             && k.Count(ch => ch == '/') == 4),
                });
        }).Doc("imageId", "fileName");

        api.MapPost("/Sync/Upload", async (HttpContext http) =>
        {
            var c = C(http);
            var form = await http.Request.ReadFormAsync();
            if (form.Files.GetFile("file") is not { } file)
                return Error(400, "multipart part file is missing");
            var folder = $"sync/{c.Company.Id}/{c.UserId}/upload/";
            var name = Path.GetFileName(file.FileName);
            StoredFile stored;
            await using (var s = file.OpenReadStream())
                stored = await c.Store.PutFileAsync(folder + name, s, "part", c.UserId);
            // "{name}.part_{i}.{n}": once all n parts are there, they are joined into {name}
            var m = Regex.Match(name, @"^(.+)\.part_(\d+)\.(\d+)$");
            if (m.Success)
            {
                var total = int.Parse(m.Groups[3].Value);
                var parts = Enumerable.Range(1, total).Select(i => $"{folder}{m.Groups[1].Value}.part_{i}.{total}").ToList();
                List<StoredFile>? all = null;
                lock (c.Store.Gate)
                    if (parts.All(c.Store.Files.ContainsKey))
                        all = parts.Select(p => c.Store.Files[p]).ToList();
                if (all != null)
                {
                    var blob = c.Store.NewBlobPath();
                    await using (var output = File.Create(blob))
                        foreach (var part in all)
                            await using (var input = File.OpenRead(part.BlobPath))
                                await input.CopyToAsync(output);
                    c.Store.AddFile(folder + m.Groups[1].Value, blob, "upload", c.UserId);
                }
            }
            return J(stored.ToJson());
        });

        // ---- CSV import: folders, schemas, headers, colorway images ----

        api.MapGet("/{masterFolder}/Folders", (HttpContext http, string masterFolder) =>
        {
            var c = C(http);
            lock (c.Store.Gate)
                return J(new JsonArray((c.Company.Folders.GetValueOrDefault(masterFolder) ?? new List<JsonObject>())
                    .Select(f => (JsonNode?)new JsonObject { ["id"] = f["id"]?.DeepClone(), ["name"] = f["name"]?.DeepClone() }).ToArray()));
        });

        api.MapGet("/{masterFolder}/FolderSchema", (HttpContext http, string masterFolder) =>
        {
            var c = C(http);
            lock (c.Store.Gate)
                return FindFolder(c, masterFolder, Q(http.Request, "folderId")) is { } folder
                    ? J(folder["schema"]?.DeepClone() ?? new JsonArray())
                    : Error(404, "Unknown folder " + Q(http.Request, "folderId"));
        }).Doc("folderId");

        api.MapPost("/{masterFolder}/Header/Create", async (HttpContext http, string masterFolder) =>
        {
            var c = C(http);
            if (await Body(http.Request) is not JsonObject body)
                return Error(400, "a JSON object is expected");
            lock (c.Store.Gate)
            {
                if (FindFolder(c, masterFolder, Q(http.Request, "folderId")) is not { } folder)
                    return Error(400, "Unknown folder " + Q(http.Request, "folderId"));
                var id = Guid.NewGuid().ToString();
                var header = new JsonObject
                {
                    ["id"] = id,
                    ["folder"] = new JsonObject { ["id"] = folder["id"]?.DeepClone(), ["name"] = folder["name"]?.DeepClone() },
                    ["tags"] = new JsonArray(),
                    ["fields"] = new JsonArray(),
                    ["colorways"] = new JsonArray(),
                    ["sizes"] = new JsonArray(),
                    ["createdBy"] = c.UserId,
                    ["createdAt"] = DateTime.UtcNow.ToString("o"),
                };
                ApplyHeaderUpdate(header, body);
                c.Company.HeadersOf(masterFolder)[id] = header;
                c.Company.Changes.Add((DateTime.UtcNow, masterFolder, id, "UPDATE"));
                return J(header.DeepClone());
            }
        }).Doc("folderId");

        api.MapPost("/{masterFolder}/Header/{headerId}/Update", async (HttpContext http, string masterFolder, string headerId) =>
        {
            var c = C(http);
            if (await Body(http.Request) is not JsonObject body)
                return Error(400, "a JSON object is expected");
            lock (c.Store.Gate)
            {
                if (!c.Company.HeadersOf(masterFolder).TryGetValue(headerId, out var header))
                    return Error(404, $"Unknown {masterFolder} header {headerId}");
                ApplyHeaderUpdate(header, body);
                header["updatedBy"] = c.UserId;
                header["updatedAt"] = DateTime.UtcNow.ToString("o");
                c.Company.Changes.Add((DateTime.UtcNow, masterFolder, headerId, "UPDATE"));
                return J(header.DeepClone());
            }
        });

        api.MapPost("/{masterFolder}/Header/{headerId}/ColorwayImage/Upload", async (HttpContext http, string masterFolder, string headerId) =>
        {
            var c = C(http);
            var form = await http.Request.ReadFormAsync();
            if (form.Files.GetFile("file") is not { } file)
                return Error(400, "multipart part file is missing");
            var colorId = Q(http.Request, "colorId");
            var colorNumber = Q(http.Request, "colorNumber");
            JsonObject? FindColorway()
            {
                if (!c.Company.HeadersOf(masterFolder).TryGetValue(headerId, out var header)) return null;
                return (header["colorways"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().FirstOrDefault(cw =>
                    !string.IsNullOrEmpty(colorId) ? StandInStore.Str(cw, "id") == colorId : StandInStore.Str(cw, "colorNumber") == colorNumber);
            }
            lock (c.Store.Gate)
                if (FindColorway() == null)
                    return Error(404, "Unknown header or colorway");
            var path = $"storage/{c.Company.Id}/{Guid.NewGuid()}/1/{StandInStore.ToStorageFilename(Path.GetFileName(file.FileName))}";
            await using (var s = file.OpenReadStream())
                await c.Store.PutFileAsync(path, s, "colorwayImage", c.UserId);
            lock (c.Store.Gate)
            {
                FindColorway()!["image"] = c.Store.FileUrl(path);
                c.Company.Changes.Add((DateTime.UtcNow, masterFolder, headerId, "UPDATE_FILE"));
            }
            return J(new JsonObject { ["error"] = false, ["image"] = c.Store.FileUrl(path) });
        }).Doc("colorNumber", "colorId");

        // ---- callbacks: any other POST under the company (MetadataImageUploadCallback, 3DBlockUploadCallback,
        // TurntableUploadCallback, a StartSyncMessage.Callback, ...) is kept as sent ----

        api.MapPost("/{**callback}", async (HttpContext http, string callback) =>
        {
            var c = C(http);
            var body = await Body(http.Request);
            var entry = new JsonObject
            {
                ["at"] = DateTime.UtcNow.ToString("o"),
                ["path"] = callback,
                ["method"] = callback.Split('/').Last(),
                ["query"] = new JsonObject(http.Request.Query.Select(q => KeyValuePair.Create(q.Key, (JsonNode?)JsonValue.Create(q.Value.ToString())))),
                ["userId"] = c.UserId,
                ["environment"] = c.Environment,
                ["body"] = body,
            };
            lock (c.Store.Gate) c.Company.Callbacks.Add(entry);
            return J(new JsonObject { ["received"] = true });
        });
    }

    private static JsonObject MaterialEntry(JsonObject header) => new()
    {
        ["origin"] = header["headerData"]?["mainImage"]?["origin"]?.DeepClone(),
        ["header"] = header.DeepClone(),
    };

    private static DateTime LastChange(CompanyData company, string headerId) =>
        company.Changes.Where(ch => string.Equals(ch.HeaderId, headerId, StringComparison.OrdinalIgnoreCase)).Select(ch => ch.At).DefaultIfEmpty(DateTime.MinValue).Max();

    private static JsonObject? FindVersion(Caller c, string? headerId, string? versionId) =>
        headerId != null && c.Company.FindHeader(headerId) is { } found
            ? (found.Header["versions"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().FirstOrDefault(v => StandInStore.Str(v, "id") == versionId)
            : null;

    private static JsonObject? FindFolder(Caller c, string masterFolder, string? folderId) =>
        (c.Company.Folders.GetValueOrDefault(masterFolder) ?? new List<JsonObject>()).FirstOrDefault(f => StandInStore.Str(f, "id") == folderId);

    /// <summary>Merges a CSV import body {fields:[{id,value}], colorways:[{id?, fields}], sizes:[{name,…}]} into a header.</summary>
    private static void ApplyHeaderUpdate(JsonObject header, JsonObject body)
    {
        var fields = header["fields"] as JsonArray ?? (JsonArray)(header["fields"] = new JsonArray());
        MergeFields(fields, body["fields"] as JsonArray);
        if (FieldValue(fields, "header_number") is { } number) header["headerNumber"] = number;
        if (FieldValue(fields, "header_name") is { } name) header["headerName"] = name;
        else if (header["headerName"] == null) header["headerName"] = StandInStore.Str(header, "headerNumber") ?? "";

        var colorways = header["colorways"] as JsonArray ?? (JsonArray)(header["colorways"] = new JsonArray());
        foreach (var incoming in (body["colorways"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var id = StandInStore.Str(incoming, "id");
            var colorway = string.IsNullOrEmpty(id) ? null : colorways.OfType<JsonObject>().FirstOrDefault(cw => StandInStore.Str(cw, "id") == id);
            if (colorway == null)
            {
                colorway = new JsonObject { ["id"] = string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString() : id, ["image"] = null, ["fields"] = new JsonArray() };
                colorways.Add(colorway);
            }
            var cwFields = colorway["fields"] as JsonArray ?? (JsonArray)(colorway["fields"] = new JsonArray());
            MergeFields(cwFields, incoming["fields"] as JsonArray);
            colorway["colorNumber"] = FieldValue(cwFields, "color_number");
            colorway["colorName"] = FieldValue(cwFields, "color_name");
        }

        var sizes = header["sizes"] as JsonArray ?? (JsonArray)(header["sizes"] = new JsonArray());
        foreach (var incoming in (body["sizes"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var existing = sizes.OfType<JsonObject>().FirstOrDefault(s => StandInStore.Str(s, "name") == StandInStore.Str(incoming, "name"));
            if (existing != null) sizes.Remove(existing);
            sizes.Add(incoming.DeepClone());
        }
    }

    private static void MergeFields(JsonArray target, JsonArray? incoming)
    {
        foreach (var field in (incoming ?? new JsonArray()).OfType<JsonObject>())
        {
            var existing = target.OfType<JsonObject>().FirstOrDefault(f => StandInStore.Str(f, "id") == StandInStore.Str(field, "id"));
            if (existing != null) existing["value"] = field["value"]?.DeepClone();
            else target.Add(field.DeepClone());
        }
    }

    private static string? FieldValue(JsonArray fields, string id) =>
        fields.OfType<JsonObject>().FirstOrDefault(f => StandInStore.Str(f, "id") == id) is { } f && !string.IsNullOrEmpty(StandInStore.Str(f, "value"))
            ? StandInStore.Str(f, "value") : null;

    /// <summary>An OpenAPI document of the endpoints under api/{company}/ (what /publicapi of the service rewrites).</summary>
    private static JsonObject Swagger(EndpointDataSource endpoints)
    {
        var paths = new JsonObject();
        foreach (var endpoint in endpoints.Endpoints.OfType<RouteEndpoint>())
        {
            var raw = endpoint.RoutePattern.RawText?.TrimStart('/') ?? "";
            if (!raw.StartsWith("api/{company}") || raw.Contains("**"))
                continue;
            var key = "/" + raw;
            var item = paths[key] as JsonObject ?? (JsonObject)(paths[key] = new JsonObject());
            var parameters = new JsonArray();
            foreach (var p in endpoint.RoutePattern.Parameters)
                parameters.Add(new JsonObject { ["name"] = p.Name, ["in"] = "path", ["required"] = true, ["schema"] = new JsonObject { ["type"] = "string" } });
            foreach (var q in endpoint.Metadata.GetMetadata<QueryParams>()?.Names ?? Array.Empty<string>())
                parameters.Add(new JsonObject { ["name"] = q, ["in"] = "query", ["required"] = false, ["schema"] = new JsonObject { ["type"] = "string" } });
            foreach (var method in endpoint.Metadata.GetMetadata<HttpMethodMetadata>()?.HttpMethods ?? new[] { "GET" })
                item[method.ToLowerInvariant()] = new JsonObject
                {
                    ["tags"] = new JsonArray(raw.Split('/').ElementAtOrDefault(2) ?? "api"),
                    ["parameters"] = parameters.DeepClone(),
                    ["responses"] = new JsonObject { ["200"] = new JsonObject { ["description"] = "OK" } },
                };
        }
        return new JsonObject
        {
            ["openapi"] = "3.0.1",
            ["info"] = new JsonObject { ["title"] = "DraraRa cloud API (stand-in)", ["version"] = "v1" },
            ["paths"] = paths,
            ["components"] = new JsonObject
            {
                ["securitySchemes"] = new JsonObject { ["Bearer"] = new JsonObject { ["type"] = "http", ["scheme"] = "bearer", ["bearerFormat"] = "JWT" } },
            },
            ["security"] = new JsonArray(new JsonObject { ["Bearer"] = new JsonArray() }),
        };
    }
}
