// Stand-in for the cloud servers of the service 003_DraraRaService: the tus upload endpoint (tus 1.0.0 with
// creation, creation-with-upload, checksum and termination), the storage URLs that origins and previews name,
// the update feed ({base}/updates/PROD/{os}/version.json) and the SignalR hub ({base}/hub).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;

namespace CloudStandIn;

/// <summary>The hub the service's SignalRClient connects to. The cloud sends "message" (one JSON string) to a group.</summary>
public sealed class SyncHub(StandInStore store) : Hub
{
    public async Task JoinAsync(IEnumerable<string> groups)
    {
        var list = groups.ToList();
        foreach (var group in list)
            await Groups.AddToGroupAsync(Context.ConnectionId, group);
        lock (store.Gate)
        {
            if (!store.HubConnections.TryGetValue(Context.ConnectionId, out var joined))
                store.HubConnections[Context.ConnectionId] = joined = new HashSet<string>();
            joined.UnionWith(list);
            store.HubLog.Add(new JsonObject { ["at"] = DateTime.UtcNow.ToString("o"), ["kind"] = "join", ["connectionId"] = Context.ConnectionId, ["groups"] = new JsonArray(list.Select(g => (JsonNode?)g).ToArray()) });
        }
    }

    public async Task SendMessage(List<string> recipients, string json)
    {
        Transfer.LogSent(store, recipients, json, "client " + Context.ConnectionId);
        await Clients.Groups(recipients).SendAsync("message", json);
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        lock (store.Gate)
            store.HubConnections.Remove(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }
}

public static class Transfer
{
    private const string TusVersion = "1.0.0";
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    public static void LogSent(StandInStore store, IEnumerable<string> groups, string json, string from)
    {
        lock (store.Gate)
            store.HubLog.Add(new JsonObject { ["at"] = DateTime.UtcNow.ToString("o"), ["kind"] = "message", ["from"] = from, ["groups"] = new JsonArray(groups.Select(g => (JsonNode?)g).ToArray()), ["message"] = json });
    }

    /// <summary>tus endpoint {prefix}/tus/{company}/files, so CyriviaUploadUrl is {base}/tus/ (the service appends "{CompanyDomain}/files").</summary>
    public static void MapTus(IEndpointRouteBuilder app)
    {
        var tus = app.MapGroup("/tus/{company}/files");

        tus.MapMethods("", new[] { "OPTIONS" }, (HttpResponse res) => { Options(res); return Results.NoContent(); });
        tus.MapMethods("/{id}", new[] { "OPTIONS" }, (HttpResponse res) => { Options(res); return Results.NoContent(); });

        tus.MapPost("", async (HttpContext http, string company, StandInStore store) =>
        {
            var (error, userId) = Check(http, store, company);
            if (error != null) return error;
            if (!long.TryParse(http.Request.Headers["Upload-Length"], out var length) || length < 0)
                return Tus(http, Results.BadRequest("Upload-Length is required"));
            var raw = http.Request.Headers["Upload-Metadata"].ToString();
            Dictionary<string, string> metadata;
            try { metadata = ParseMetadata(raw); }
            catch (FormatException) { return Tus(http, Results.BadRequest("Upload-Metadata is not valid")); }

            var upload = new TusUpload
            {
                Id = Guid.NewGuid().ToString("N"), Company = company, UserId = userId!, Length = length,
                Metadata = metadata, RawMetadata = raw, BlobPath = store.NewBlobPath(),
            };
            await File.WriteAllBytesAsync(upload.BlobPath, Array.Empty<byte>());
            lock (store.Gate) store.TusUploads[upload.Id] = upload;

            if (http.Request.ContentType == "application/offset+octet-stream")
            {
                var appended = await Append(http, store, upload);
                if (appended != null) return appended;
            }
            else if (length == 0)
                Complete(store, upload);

            http.Response.Headers.Location = $"{store.BaseUrl}{http.Request.PathBase}{http.Request.Path.Value!.TrimEnd('/')}/{upload.Id}";
            http.Response.Headers["Upload-Offset"] = upload.Offset.ToString();
            return Tus(http, Results.StatusCode(201));
        });

        tus.MapMethods("/{id}", new[] { "HEAD" }, (HttpContext http, string company, string id, StandInStore store) =>
        {
            var (error, _) = Check(http, store, company);
            if (error != null) return error;
            if (Find(store, id) is not { } upload) return Tus(http, Results.NotFound());
            http.Response.Headers["Upload-Offset"] = upload.Offset.ToString();
            http.Response.Headers["Upload-Length"] = upload.Length.ToString();
            if (upload.RawMetadata.Length > 0) http.Response.Headers["Upload-Metadata"] = upload.RawMetadata;
            http.Response.Headers.CacheControl = "no-store";
            return Tus(http, Results.Ok());
        });

        tus.MapMethods("/{id}", new[] { "PATCH" }, async (HttpContext http, string company, string id, StandInStore store) =>
        {
            var (error, _) = Check(http, store, company);
            if (error != null) return error;
            if (Find(store, id) is not { } upload) return Tus(http, Results.NotFound());
            if (http.Request.ContentType != "application/offset+octet-stream")
                return Tus(http, Results.StatusCode(415));
            if (!long.TryParse(http.Request.Headers["Upload-Offset"], out var offset) || offset != upload.Offset)
                return Tus(http, Results.Conflict("Upload-Offset does not match " + upload.Offset));
            var appended = await Append(http, store, upload);
            if (appended != null) return appended;
            http.Response.Headers["Upload-Offset"] = upload.Offset.ToString();
            return Tus(http, Results.NoContent());
        });

        tus.MapDelete("/{id}", (HttpContext http, string company, string id, StandInStore store) =>
        {
            var (error, _) = Check(http, store, company);
            if (error != null) return error;
            // Termination here only drops the upload record, and its bytes stay in BlobDir until
            // Reset or Dispose, whereas tus termination says the server should free an upload's
            // resources.
            lock (store.Gate)
                if (!store.TusUploads.Remove(id))
                    return Tus(http, Results.NotFound());
            return Tus(http, Results.NoContent());
        });
    }

    private static void Options(HttpResponse res)
    {
        res.Headers["Tus-Resumable"] = TusVersion;
        res.Headers["Tus-Version"] = TusVersion;
        res.Headers["Tus-Extension"] = "creation,creation-with-upload,checksum,termination";
        res.Headers["Tus-Checksum-Algorithm"] = "sha1,md5,sha256";
    }

    private static IResult Tus(HttpContext http, IResult result)
    {
        http.Response.Headers["Tus-Resumable"] = TusVersion;
        return result;
    }

    private static (IResult? Error, string? UserId) Check(HttpContext http, StandInStore store, string company)
    {
        if (http.Request.Headers["Tus-Resumable"].ToString() != TusVersion)
        {
            http.Response.Headers["Tus-Version"] = TusVersion;
            return (Results.StatusCode(412), null);
        }
        var userId = Identity.Authenticate(store, http.Request.Headers.Authorization);
        if (userId == null) return (Tus(http, Identity.Unauthorized()), null);
        lock (store.Gate)
        {
            var c = store.CompanyByDomain(company);
            if (c == null) return (Tus(http, Results.NotFound()), null);
            if (!store.IsMember(userId, c)) return (Tus(http, Results.StatusCode(403)), null);
        }
        return (null, userId);
    }

    private static TusUpload? Find(StandInStore store, string id)
    {
        lock (store.Gate) return store.TusUploads.GetValueOrDefault(id);
    }

    /// <summary>Appends the request body to the upload, checking Upload-Checksum when sent; null when it went well.</summary>
    private static async Task<IResult?> Append(HttpContext http, StandInStore store, TusUpload upload)
    {
        var chunk = store.NewBlobPath();
        try
        {
            long received;
            await using (var fs = File.Create(chunk))
            {
                await http.Request.Body.CopyToAsync(fs);
                received = fs.Length;
            }
            if (upload.Offset + received > upload.Length)
                return Tus(http, Results.BadRequest("the body goes past Upload-Length"));
            var checksum = http.Request.Headers["Upload-Checksum"].ToString();
            if (checksum.Length > 0)
            {
                var parts = checksum.Split(' ', 2);
                HashAlgorithm? algorithm = parts[0] switch { "sha1" => SHA1.Create(), "md5" => MD5.Create(), "sha256" => SHA256.Create(), _ => null };
                if (algorithm == null || parts.Length < 2)
                    return Tus(http, Results.BadRequest("unsupported checksum algorithm"));
                using (algorithm)
                await using (var fs = File.OpenRead(chunk))
                    if (Convert.ToBase64String(await algorithm.ComputeHashAsync(fs)) != parts[1].Trim())
                        return Tus(http, Results.StatusCode(460));
            }
            await using (var target = new FileStream(upload.BlobPath, FileMode.Append))
            await using (var fs = File.OpenRead(chunk))
                await fs.CopyToAsync(target);
            upload.Offset += received;
            if (upload.Offset == upload.Length)
                Complete(store, upload);
            return null;
        }
        finally
        {
            File.Delete(chunk);
        }
    }

    /// <summary>A finished upload is stored at its "uploadTo" metadata path (else uploads/{id}/{name}).</summary>
    private static void Complete(StandInStore store, TusUpload upload)
    {
        var path = upload.Metadata.GetValueOrDefault("uploadTo");
        if (string.IsNullOrEmpty(path))
            path = $"uploads/{upload.Id}/{upload.Metadata.GetValueOrDefault("name") ?? upload.Id}";
        var copy = store.NewBlobPath();
        File.Copy(upload.BlobPath, copy);
        store.AddFile(path, copy, "tus", upload.UserId);
        upload.StoredAs = path.TrimStart('/');
    }

    private static Dictionary<string, string> ParseMetadata(string raw)
    {
        var result = new Dictionary<string, string>();
        foreach (var pair in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var kv = pair.Split(' ', 2);
            result[kv[0]] = kv.Length > 1 ? Encoding.UTF8.GetString(Convert.FromBase64String(kv[1])) : "";
        }
        return result;
    }

    /// <summary>GET (and HEAD) of stored files: /storage/**, /preview/**, /sync/**, /tmp/**, /uploads/**; and the update feed.</summary>
    public static void MapStorage(IEndpointRouteBuilder app)
    {
        foreach (var prefix in new[] { "storage", "preview", "sync", "tmp", "uploads" })
            app.MapMethods($"/{prefix}/{{**path}}", new[] { "GET", "HEAD" }, (HttpContext http, string path, StandInStore store) => Serve(http, store, $"{prefix}/{path}"));

        app.MapGet("/updates/{channel}/{os}/version.json", (string channel, string os, StandInStore store) =>
        {
            lock (store.Gate)
                return store.Updates.TryGetValue(os, out var version)
                    ? Identity.Json(new JsonObject { ["version"] = version })
                    : Results.NotFound();
        });
        app.MapMethods("/updates/{**path}", new[] { "GET", "HEAD" }, (HttpContext http, string path, StandInStore store) => Serve(http, store, "updates/" + path));
    }

    private static async Task<IResult> Serve(HttpContext http, StandInStore store, string path)
    {
        StoredFile? file;
        lock (store.Gate) file = store.Files.GetValueOrDefault(path);
        if (file == null) return Results.NotFound();
        if (!ContentTypes.TryGetContentType(file.Path, out var contentType)) contentType = "application/octet-stream";
        var bytesPerSecond = store.DownloadBytesPerSecond;
        if (bytesPerSecond <= 0 || HttpMethods.IsHead(http.Request.Method))
            return Results.File(file.BlobPath, contentType, enableRangeProcessing: true);

        // slowed download, so that a client can show progress
        http.Response.ContentType = contentType;
        http.Response.ContentLength = file.Length;
        var buffer = new byte[Math.Clamp(bytesPerSecond / 10, 1024, 1 << 20)];
        await using var fs = File.OpenRead(file.BlobPath);
        int read;
        while ((read = await fs.ReadAsync(buffer, http.RequestAborted)) > 0)
        {
            await http.Response.Body.WriteAsync(buffer.AsMemory(0, read), http.RequestAborted);
            await http.Response.Body.FlushAsync(http.RequestAborted);
            await Task.Delay(TimeSpan.FromSeconds((double)read / bytesPerSecond), http.RequestAborted);
        }
        return Results.Empty;
    }
}
