// Stand-in for the cloud servers of the service 003_DraraRaService: one ASP.NET Core program on 127.0.0.1
// serving the identity server (/ids), the cloud REST API (/api/{company} and /env/{environment}/api/{company}),
// the SignalR hub (/hub), tus uploads (/tus/{company}/files), the update feed (/updates) and file storage, plus
// /test/* endpoints for tries and tests to inspect and steer it. Start: dotnet run --project stubs/CloudStandIn
// [-- --urls http://127.0.0.1:5080 --seed path/to/seed.json]; from a test: await CloudStandInServer.StartAsync().
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;

namespace CloudStandIn;

public static class CloudStandInServer
{
    public const string DefaultUrl = "http://127.0.0.1:5080";

    public static async Task Main(string[] args)
    {
        await using var app = Build(args);
        await app.StartAsync();
        var store = app.Store();
        await store.Ready;
        Console.WriteLine($"Cloud stand-in listening on {store.BaseUrl}");
        Console.WriteLine("Settings for the service (settings.json):");
        var nested = new JsonObject();
        foreach (var (key, value) in ServiceSettings(store))
        {
            var parts = key.Split(':');
            var node = nested;
            foreach (var part in parts[..^1])
                node = node[part] as JsonObject ?? (JsonObject)(node[part] = new JsonObject());
            node[parts[^1]] = value;
        }
        Console.WriteLine(nested.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        await app.WaitForShutdownAsync();
    }

    /// <summary>Builds and starts the stand-in (default on a free loopback port); the seed is loaded when this returns.</summary>
    public static async Task<WebApplication> StartAsync(string url = "http://127.0.0.1:0", string? seedPath = null)
    {
        var args = new List<string> { "--urls", url };
        if (seedPath != null) args.AddRange(new[] { "--seed", seedPath });
        var app = Build(args.ToArray());
        await app.StartAsync();
        await app.Store().Ready;
        return app;
    }

    public static StandInStore Store(this WebApplication app) => app.Services.GetRequiredService<StandInStore>();

    /// <summary>The configuration keys (flattened, ':'-separated) that point the service at this stand-in.</summary>
    public static Dictionary<string, string?> ServiceSettings(StandInStore store)
    {
        lock (store.Gate)
        {
            var client = store.Clients.First();
            var settings = new Dictionary<string, string?>
            {
                ["IdentityServer:Authority"] = store.Issuer,
                ["IdentityServer:ClientId"] = StandInStore.Str(client, "clientId"),
                ["IdentityServer:ClientSecret"] = StandInStore.Str(client, "clientSecret"),
                ["CurrentEnvironment"] = store.Environments.FirstOrDefault(),
                ["SignalrServerName"] = store.BaseUrl + "/hub",
                ["BaseUpdateUrl"] = store.BaseUrl + "/updates",
            };
            foreach (var env in store.Environments)
            {
                settings[$"Environments:{env}:Papi"] = $"{store.BaseUrl}/env/{env}/";
                settings[$"Environments:{env}:CyriviaUploadUrl"] = $"{store.BaseUrl}/env/{env}/tus/";
            }
            return settings;
        }
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
            ApplicationName = typeof(CloudStandInServer).Assembly.GetName().Name,
        });
        // only the command line configures the stand-in (an appsettings.json of a test's output folder must not)
        builder.Configuration.Sources.Clear();
        builder.Configuration.AddCommandLine(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // Kestrel's default request body limit of about 30 MB is lifted, so uploads of any size
        // reach the handlers; a default ASP.NET Core host answers larger bodies with 413.
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
        // Multipart form bodies are likewise unbounded here, unlike ASP.NET Core's default limit
        // of 128 MB.
        builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = long.MaxValue);
        builder.Services.AddSignalR();
        var seedPath = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
        builder.Services.AddSingleton(_ => new StandInStore(seedPath)
        {
            AccessTokenLifetime = int.TryParse(builder.Configuration["accessTokenLifetime"], out var lifetime) ? lifetime : 3600,
            DownloadBytesPerSecond = long.TryParse(builder.Configuration["downloadBytesPerSecond"], out var bps) ? bps : 0,
        });

        var app = builder.Build();
        var store = app.Store();
        app.Lifetime.ApplicationStarted.Register(() =>
            store.Load(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()));

        app.Use(async (http, next) =>
        {
            await store.Ready;
            await next(http);
            if (http.Request.Path.StartsWithSegments("/test"))
                return;
            store.Log(new JsonObject
            {
                ["at"] = DateTime.UtcNow.ToString("o"),
                ["method"] = http.Request.Method,
                ["path"] = http.Request.Path.Value,
                ["query"] = http.Request.QueryString.Value,
                ["status"] = http.Response.StatusCode,
                ["contentType"] = http.Request.ContentType,
                ["userId"] = Identity.Authenticate(store, http.Request.Headers.Authorization),
                ["authorization"] = http.Request.Headers.Authorization.Count > 0,
            });
        });

        app.UseWebSockets();
        Identity.Map(app);
        Papi.Map(app);
        Transfer.MapTus(app);
        var env = app.MapGroup("/env/{environment}");
        Papi.Map(env);
        Transfer.MapTus(env);
        Transfer.MapStorage(app);
        app.MapHub<SyncHub>("/hub");
        MapTestEndpoints(app);
        return app;
    }

    private static IResult J(JsonNode? node, int status = 200) => Results.Text(node?.ToJsonString() ?? "null", "application/json", statusCode: status);

    private static async Task<JsonNode?> Body(HttpRequest req)
    {
        using var reader = new StreamReader(req.Body);
        var text = await reader.ReadToEndAsync();
        try { return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); }
        catch (JsonException) { return null; }
    }

    /// <summary>Inspection and steering for tries and tests (not part of the cloud contract).</summary>
    private static void MapTestEndpoints(WebApplication app)
    {
        var test = app.MapGroup("/test");

        test.MapGet("/state", (StandInStore store) => J(store.Snapshot()));
        test.MapGet("/state/{section}", (StandInStore store, string section) =>
            store.Snapshot()[section] is { } node ? J(node.DeepClone()) : Results.NotFound());

        test.MapGet("/requests", (StandInStore store, string? contains) =>
        {
            lock (store.Gate)
                return J(new JsonArray(store.Requests
                    .Where(r => contains == null || (StandInStore.Str(r, "path") ?? "").Contains(contains, StringComparison.OrdinalIgnoreCase))
                    .Select(r => (JsonNode?)r.DeepClone()).ToArray()));
        });

        test.MapPost("/reset", (StandInStore store) => { store.Reset(); return Results.Ok(); });

        // send hub method "message" to a group; the body is the message: a JSON string as it is, any other JSON as its text
        test.MapPost("/hub/{group}", async (HttpRequest req, string group, StandInStore store, IHubContext<SyncHub> hub) =>
        {
            var body = await Body(req);
            if (body == null) return Results.BadRequest("the message is missing");
            var json = body is JsonValue v && v.TryGetValue<string>(out var s) ? s : body.ToJsonString();
            Transfer.LogSent(store, new[] { group }, json, "test");
            await hub.Clients.Group(group).SendAsync("message", json);
            lock (store.Gate)
                return J(new JsonObject { ["group"] = group, ["connections"] = store.HubConnections.Values.Count(g => g.Contains(group)) });
        });

        test.MapGet("/hub/groups", (StandInStore store) =>
        {
            lock (store.Gate)
                return J(new JsonArray(store.HubConnections.Values.SelectMany(g => g).Distinct().Select(g => (JsonNode?)g).ToArray()));
        });

        // add or replace a header (a change of type ?change=, default UPDATE_FILE, is recorded for GetChanges)
        test.MapPut("/headers/{company}/{masterFolder}/{id}", async (HttpRequest req, string company, string masterFolder, string id, string? change, StandInStore store) =>
        {
            if (await Body(req) is not JsonObject header) return Results.BadRequest("a JSON object is expected");
            header["id"] = id;
            lock (store.Gate)
            {
                if (store.CompanyByDomain(company) is not { } c) return Results.NotFound();
                c.HeadersOf(masterFolder)[id] = header;
                c.DeletedHeaders.Remove(id);
                c.Changes.Add((DateTime.UtcNow, masterFolder, id, change ?? "UPDATE_FILE"));
            }
            return Results.Ok();
        });

        test.MapDelete("/headers/{company}/{masterFolder}/{id}", (string company, string masterFolder, string id, StandInStore store) =>
        {
            lock (store.Gate)
            {
                if (store.CompanyByDomain(company) is not { } c || !c.HeadersOf(masterFolder).Remove(id)) return Results.NotFound();
                c.DeletedHeaders.Add(id);
                c.Changes.Add((DateTime.UtcNow, masterFolder, id, "DELETE"));
            }
            return Results.Ok();
        });

        // merge fields into a user (e.g. {"environment":"US"} for GetLastUserLocation)
        test.MapPost("/users/{id}", async (HttpRequest req, string id, StandInStore store) =>
        {
            if (await Body(req) is not JsonObject changes) return Results.BadRequest("a JSON object is expected");
            lock (store.Gate)
            {
                if (!store.Users.TryGetValue(id, out var user)) return Results.NotFound();
                foreach (var (key, value) in changes) user[key] = value?.DeepClone();
                return J(user.DeepClone());
            }
        });

        test.MapPut("/updates/{os}", async (HttpRequest req, string os, StandInStore store) =>
        {
            if (StandInStore.Str(await Body(req), "version") is not { } version) return Results.BadRequest("{\"version\":…} is expected");
            lock (store.Gate) store.Updates[os] = version;
            return Results.Ok();
        });

        test.MapPut("/storage/{**path}", async (HttpRequest req, string path, StandInStore store) =>
            J((await store.PutFileAsync(path, req.Body, "test", null)).ToJson()));

        // {"access":true} revokes every access token issued so far (the next cloud call gets 401); {"refresh":true} every refresh token
        test.MapPost("/tokens/revoke", async (HttpRequest req, StandInStore store) =>
        {
            var body = await Body(req) as JsonObject ?? new JsonObject();
            lock (store.Gate)
            {
                if (body["access"]?.GetValue<bool>() == true)
                    store.RevokedAccessTokens.UnionWith(store.IssuedAccessTokens);
                if (body["refresh"]?.GetValue<bool>() == true)
                    foreach (var key in store.RefreshTokens.Keys.ToList())
                        store.RefreshTokens[key] = store.RefreshTokens[key] with { Revoked = true };
            }
            return Results.Ok();
        });

        test.MapPost("/settings", async (HttpRequest req, StandInStore store) =>
        {
            var body = await Body(req) as JsonObject ?? new JsonObject();
            lock (store.Gate)
            {
                if (body["accessTokenLifetime"] is { } lifetime) store.AccessTokenLifetime = lifetime.GetValue<int>();
                if (body["downloadBytesPerSecond"] is { } bps) store.DownloadBytesPerSecond = bps.GetValue<long>();
            }
            return J(store.Snapshot()["settings"]!.DeepClone());
        });
    }
}
