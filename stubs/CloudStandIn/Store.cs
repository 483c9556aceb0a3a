// Stand-in for the cloud servers of the service 003_DraraRaService: the in-memory state of the stand-in
// (users, companies, headers, uploaded files, callbacks, jobs, tokens, hub groups), filled from seed.json
// and from what the service sends. File bytes are kept in a temporary folder that is removed on stop.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CloudStandIn;

public sealed class StoredFile
{
    public required string Path { get; init; }
    public required string BlobPath { get; init; }
    public long Length { get; init; }
    public required string Kind { get; init; }
    public string? UserId { get; init; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    public JsonObject ToJson() => new()
    {
        ["path"] = Path, ["length"] = Length, ["kind"] = Kind, ["userId"] = UserId, ["createdAt"] = CreatedAt.ToString("o"),
    };
}

public sealed class TusUpload
{
    public required string Id { get; init; }
    public required string Company { get; init; }
    public required string UserId { get; init; }
    public long Length { get; init; }
    public long Offset { get; set; }
    public required Dictionary<string, string> Metadata { get; init; }
    public required string RawMetadata { get; init; }
    public required string BlobPath { get; init; }
    public string? StoredAs { get; set; }

    public JsonObject ToJson() => new()
    {
        ["id"] = Id, ["company"] = Company, ["userId"] = UserId, ["length"] = Length, ["offset"] = Offset,
        ["metadata"] = new JsonObject(Metadata.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)JsonValue.Create(kv.Value)))),
        ["storedAs"] = StoredAs,
    };
}

/// <summary>The data of one company (tenant): its folders and headers per master folder, lights, camera views and what the service sent for it.</summary>
public sealed class CompanyData
{
    public required JsonObject Profile { get; init; }
    public string Id => Profile["id"]!.GetValue<string>();
    public string Domain => Profile["domain"]!.GetValue<string>();
    public Dictionary<string, List<JsonObject>> Folders { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Dictionary<string, JsonObject>> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> DeletedHeaders { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<(DateTime At, string MasterFolder, string HeaderId, string Type)> Changes { get; } = new();
    public JsonArray Lights { get; set; } = new();
    public JsonArray CameraViews { get; set; } = new();
    public List<JsonObject> Callbacks { get; } = new();
    public List<JsonObject> OffloadJobs { get; } = new();
    public List<JsonObject> HeadlessJobs { get; } = new();

    public Dictionary<string, JsonObject> HeadersOf(string masterFolder)
    {
        if (!Headers.TryGetValue(masterFolder, out var headers))
            Headers[masterFolder] = headers = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        return headers;
    }

    public (string MasterFolder, JsonObject Header)? FindHeader(string headerId)
    {
        foreach (var (mf, headers) in Headers)
            if (headers.TryGetValue(headerId, out var header))
                return (mf, header);
        return null;
    }
}

public sealed class StandInStore : IDisposable
{
    public readonly object Gate = new();
    private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly string seedPath;

    public StandInStore(string seedPath)
    {
        this.seedPath = seedPath;
        BlobDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CloudStandIn-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(BlobDir);
        SigningKey = RSA.Create(2048);
        KeyId = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    }

    public Task Ready => ready.Task;
    public string BaseUrl { get; private set; } = "";
    public string Issuer => BaseUrl + "/ids";
    public string BlobDir { get; }
    public RSA SigningKey { get; }
    public string KeyId { get; }

    // settings changeable at run time (POST /test/settings)
    public int AccessTokenLifetime { get; set; } = 3600;
    public long DownloadBytesPerSecond { get; set; }

    public List<JsonObject> Clients { get; } = new();
    public List<string> Environments { get; } = new();
    public Dictionary<string, JsonObject> Users { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, CompanyData> Companies { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Updates { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, StoredFile> Files { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, TusUpload> TusUploads { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, (string ClientId, string UserId, string RedirectUri, string Scope, DateTime Expires)> Codes { get; } = new();
    public Dictionary<string, (string ClientId, string UserId, string Scope, bool Revoked)> RefreshTokens { get; } = new();
    public HashSet<string> IssuedAccessTokens { get; } = new();
    public HashSet<string> RevokedAccessTokens { get; } = new();
    public Dictionary<string, HashSet<string>> HubConnections { get; } = new();
    public List<JsonObject> HubLog { get; } = new();
    public List<JsonObject> Logouts { get; } = new();
    public List<JsonObject> Requests { get; } = new();

    /// <summary>Loads seed.json once the listening address is known; every "{base}" in a seed string becomes that address.</summary>
    public void Load(string baseUrl)
    {
        try
        {
            lock (Gate)
            {
                BaseUrl = baseUrl.TrimEnd('/');
                Reset();
            }
            ready.TrySetResult();
        }
        catch (Exception e)
        {
            ready.TrySetException(e);
        }
    }

    public void Reset()
    {
        lock (Gate)
        {
            Clients.Clear(); Environments.Clear(); Users.Clear(); Companies.Clear(); Updates.Clear();
            Files.Clear(); TusUploads.Clear(); Codes.Clear(); RefreshTokens.Clear(); IssuedAccessTokens.Clear();
            RevokedAccessTokens.Clear(); HubLog.Clear(); Logouts.Clear(); Requests.Clear();
            foreach (var blob in Directory.GetFiles(BlobDir)) File.Delete(blob);

            var seed = JsonNode.Parse(File.ReadAllText(seedPath).Replace("{base}", BaseUrl))!.AsObject();
            var seededAt = DateTime.UtcNow;
            foreach (var client in seed["clients"]!.AsArray()) Clients.Add(client!.AsObject().DeepClone().AsObject());
            foreach (var env in seed["environments"]?.AsArray() ?? new JsonArray()) Environments.Add(env!.GetValue<string>());
            foreach (var user in seed["users"]!.AsArray()) Users[Str(user, "id")!] = user!.DeepClone().AsObject();
            foreach (var (os, version) in seed["updates"]?.AsObject() ?? new JsonObject()) Updates[os] = version!.GetValue<string>();

            foreach (var node in seed["companies"]!.AsArray())
            {
                var profile = node!.DeepClone().AsObject();
                var company = new CompanyData { Profile = profile };
                foreach (var (mf, folders) in Take(profile, "folders")?.AsObject() ?? new JsonObject())
                    company.Folders[mf] = folders!.AsArray().Select(f => f!.DeepClone().AsObject()).ToList();
                foreach (var (mf, headers) in Take(profile, "headers")?.AsObject() ?? new JsonObject())
                    foreach (var header in headers!.AsArray())
                    {
                        company.HeadersOf(mf)[Str(header, "id")!] = header!.DeepClone().AsObject();
                        company.Changes.Add((seededAt, mf, Str(header, "id")!, "UPDATE_FILE"));
                    }
                company.Lights = Take(profile, "lights")?.AsArray() ?? new JsonArray();
                company.CameraViews = Take(profile, "cameraViews")?.AsArray() ?? new JsonArray();
                Companies[company.Id] = company;
            }

            foreach (var file in seed["files"]?.AsArray() ?? new JsonArray())
                PutFile(Str(file, "path")!, SeedFileBytes(file!.AsObject()), "seed", null);
        }
    }

    private static JsonNode? Take(JsonObject obj, string key)
    {
        var value = obj[key];
        obj.Remove(key);
        return value?.DeepClone();
    }

    private static byte[] SeedFileBytes(JsonObject file)
    {
        if (file["text"] is { } text) return Encoding.UTF8.GetBytes(text.GetValue<string>());
        if (file["base64"] is { } b64) return Convert.FromBase64String(b64.GetValue<string>());
        if (file["size"] is { } size)
        {
            // pseudo-random bytes of the given length (for large downloads)
            var bytes = new byte[size.GetValue<long>()];
            new Random(bytes.Length).NextBytes(bytes);
            return bytes;
        }
        if (file["zip"] is JsonObject entries)
        {
            using var ms = new MemoryStream();
            using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
                foreach (var (name, content) in entries)
                {
                    using var entry = zip.CreateEntry(name).Open();
                    var data = content is JsonObject o ? SeedFileBytes(o)
                        : Encoding.UTF8.GetBytes(content is JsonValue v && v.TryGetValue<string>(out var s) ? s : content!.ToJsonString());
                    entry.Write(data);
                }
            return ms.ToArray();
        }
        throw new InvalidOperationException("seed file without text, base64, size or zip: " + file.ToJsonString());
    }

    public static string? Str(JsonNode? node, string key) =>
        node is JsonObject o && o[key] is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : null;

    /// <summary>Same rule as the service's ToStorageFilename: characters outside [a-zA-Z0-9_ -.] become "-", then lower case.</summary>
    public static string ToStorageFilename(string name) => Regex.Replace(name, "[^a-zA-Z0-9_ \\-\\.]", "-").ToLowerInvariant();

    // ---- companies and users ----

    public CompanyData? CompanyByDomain(string domain) =>
        Companies.Values.FirstOrDefault(c => string.Equals(c.Domain, domain, StringComparison.OrdinalIgnoreCase));

    public bool IsMember(string userId, CompanyData company) =>
        Users.TryGetValue(userId, out var user) &&
        (user["tenants"]?.AsArray() ?? new JsonArray()).Any(t => string.Equals(t?.GetValue<string>(), company.Id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The profile the userinfo endpoint answers: the user's fields with its tenants expanded to company profiles.</summary>
    public JsonObject Profile(string userId)
    {
        var user = Users[userId];
        var profile = new JsonObject();
        foreach (var (key, value) in user)
            if (key is not ("tenants" or "environment"))
                profile[key] = value?.DeepClone();
        profile["tenants"] = new JsonArray((user["tenants"]?.AsArray() ?? new JsonArray())
            .Select(t => Companies.TryGetValue(t!.GetValue<string>(), out var c) ? c.Profile.DeepClone() : null)
            .Where(p => p != null).ToArray());
        return profile;
    }

    // ---- files ----

    public string NewBlobPath() => System.IO.Path.Combine(BlobDir, Guid.NewGuid().ToString("N"));

    public StoredFile PutFile(string path, byte[] bytes, string kind, string? userId)
    {
        var blob = NewBlobPath();
        File.WriteAllBytes(blob, bytes);
        return AddFile(path, blob, kind, userId);
    }

    public async Task<StoredFile> PutFileAsync(string path, Stream content, string kind, string? userId)
    {
        var blob = NewBlobPath();
        await using (var fs = File.Create(blob))
            await content.CopyToAsync(fs);
        return AddFile(path, blob, kind, userId);
    }

    public StoredFile AddFile(string path, string blobPath, string kind, string? userId)
    {
        path = path.TrimStart('/');
        var file = new StoredFile { Path = path, BlobPath = blobPath, Length = new FileInfo(blobPath).Length, Kind = kind, UserId = userId };
        lock (Gate)
        {
            if (Files.TryGetValue(path, out var old) && old.BlobPath != blobPath)
                File.Delete(old.BlobPath);
            Files[path] = file;
        }
        return file;
    }

    public string FileUrl(string path) => BaseUrl + "/" + path.TrimStart('/');

    // ---- request log ----

    public void Log(JsonObject entry)
    {
        lock (Gate)
        {
            Requests.Add(entry);
            if (Requests.Count > 5000) Requests.RemoveRange(0, 1000);
        }
    }

    public void Dispose()
    {
        try { Directory.Delete(BlobDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        SigningKey.Dispose();
    }

    // ---- inspection ----

    public JsonObject Snapshot()
    {
        lock (Gate)
        {
            var companies = new JsonObject();
            foreach (var c in Companies.Values)
                companies[c.Domain] = new JsonObject
                {
                    ["profile"] = c.Profile.DeepClone(),
                    ["folders"] = new JsonObject(c.Folders.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)new JsonArray(kv.Value.Select(f => (JsonNode?)f.DeepClone()).ToArray())))),
                    ["headers"] = new JsonObject(c.Headers.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)new JsonArray(kv.Value.Values.Select(h => (JsonNode?)h.DeepClone()).ToArray())))),
                    ["deletedHeaders"] = new JsonArray(c.DeletedHeaders.Select(h => (JsonNode?)h).ToArray()),
                    ["changes"] = new JsonArray(c.Changes.Select(ch => (JsonNode?)new JsonObject { ["at"] = ch.At.ToString("o"), ["masterFolder"] = ch.MasterFolder, ["headerId"] = ch.HeaderId, ["type"] = ch.Type }).ToArray()),
                    ["lights"] = c.Lights.DeepClone(),
                    ["cameraViews"] = c.CameraViews.DeepClone(),
                    ["callbacks"] = Arr(c.Callbacks),
                    ["offloadJobs"] = Arr(c.OffloadJobs),
                    ["headlessJobs"] = Arr(c.HeadlessJobs),
                };
            return new JsonObject
            {
                ["baseUrl"] = BaseUrl,
                ["users"] = new JsonArray(Users.Values.Select(u => (JsonNode?)u.DeepClone()).ToArray()),
                ["companies"] = companies,
                ["files"] = new JsonArray(Files.Values.Select(f => (JsonNode?)f.ToJson()).ToArray()),
                ["tusUploads"] = new JsonArray(TusUploads.Values.Select(u => (JsonNode?)u.ToJson()).ToArray()),
                ["updates"] = new JsonObject(Updates.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)JsonValue.Create(kv.Value)))),
                ["hub"] = new JsonObject
                {
                    ["connections"] = new JsonObject(HubConnections.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)new JsonArray(kv.Value.Select(g => (JsonNode?)g).ToArray())))),
                    ["log"] = Arr(HubLog),
                },
                ["tokens"] = new JsonObject
                {
                    ["accessTokensIssued"] = IssuedAccessTokens.Count,
                    ["refreshTokens"] = new JsonArray(RefreshTokens.Select(kv => (JsonNode?)new JsonObject { ["userId"] = kv.Value.UserId, ["clientId"] = kv.Value.ClientId, ["revoked"] = kv.Value.Revoked }).ToArray()),
                },
                ["logouts"] = Arr(Logouts),
                ["settings"] = new JsonObject { ["accessTokenLifetime"] = AccessTokenLifetime, ["downloadBytesPerSecond"] = DownloadBytesPerSecond },
            };
        }
    }

    private static JsonArray Arr(IEnumerable<JsonObject> items) => new(items.Select(i => (JsonNode?)i.DeepClone()).ToArray());
}
