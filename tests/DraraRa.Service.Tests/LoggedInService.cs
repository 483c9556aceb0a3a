using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using CloudStandIn;
using Microsoft.AspNetCore.Builder;

namespace DraraRa.Service.Tests;

/// <summary>
/// The cloud stand-in started in-process, the service started (ServiceProcess) with a settings.json pointing
/// at it, and the seed user logged in the way `--login` does it: the authorize URL that --login opens is
/// followed on the stand-in and its redirect to /Auth/Callback is sent to the service.
/// Per test: <c>await using var s = await LoggedInService.StartAsync();</c> or as <c>IClassFixture&lt;LoggedInService&gt;</c>.
/// </summary>
public sealed class LoggedInService : IAsyncLifetime, IAsyncDisposable
{
    public const string UserId = "0a000000-0000-4000-8000-000000000001";
    public const string ServiceUrl = "https://127.0.0.1:55862/";

    public ServiceProcess Service { get; } = new();
    public string Home => Service.Home;
    public string SettingsFile => Path.Combine(Service.AppData, ".config", "settings.json");
    public string WorkDir => (string)ReadSettings()["WorkingDirectory"]!;

    /// <summary>The service's settings.json as it is now (the service writes comments into it).</summary>
    public JsonNode ReadSettings() =>
        JsonNode.Parse(File.ReadAllText(SettingsFile), documentOptions: new System.Text.Json.JsonDocumentOptions { CommentHandling = System.Text.Json.JsonCommentHandling.Skip })!;

    /// <summary>The service (base https://127.0.0.1:55862/, self-signed certificate accepted, redirects not followed).</summary>
    public HttpClient Client { get; } = new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true, AllowAutoRedirect = false })
    { BaseAddress = new Uri(ServiceUrl), Timeout = TimeSpan.FromSeconds(60) };

    public WebApplication StandIn { get; private set; } = null!;
    public StandInStore Store => StandIn.Store();
    public string StandInUrl => Store.BaseUrl;
    /// <summary>The stand-in (base its URL, redirects not followed); /test/* steers and inspects it.</summary>
    public HttpClient StandInClient { get; private set; } = null!;

    /// <summary>What the service answered to GET /Auth/Callback.</summary>
    public HttpResponseMessage CallbackResponse { get; private set; } = null!;
    public string CallbackBody { get; private set; } = null!;

    private System.Diagnostics.Process process = null!;
    private Task<System.Threading.Channels.ChannelReader<string>> messages;

    /// <param name="beforeStart">runs once the stand-in is up, before the service starts (e.g. PUT /test/updates/linux)</param>
    /// <param name="login">false: the service is started but nobody logs in</param>
    public static async Task<LoggedInService> StartAsync(Func<LoggedInService, Task> beforeStart = null, bool login = true)
    {
        var s = new LoggedInService();
        try { await s.StartCoreAsync(beforeStart, login); }
        catch { await s.DisposeAsync(); throw; }
        return s;
    }

    Task IAsyncLifetime.InitializeAsync() => StartCoreAsync(null, true);

    private async Task StartCoreAsync(Func<LoggedInService, Task> beforeStart, bool login)
    {
        StandIn = await CloudStandInServer.StartAsync();
        StandInClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(StandInUrl + "/"), Timeout = TimeSpan.FromSeconds(60) };

        var settings = new JsonObject { ["CompanyDomain"] = "" };
        foreach (var (key, value) in CloudStandInServer.ServiceSettings(Store))
        {
            var parts = key.Split(':');
            var node = settings;
            foreach (var part in parts[..^1])
                node = node[part] as JsonObject ?? (JsonObject)(node[part] = new JsonObject());
            node[parts[^1]] = value;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, settings.ToJsonString());

        if (beforeStart != null) await beforeStart(this);

        process = Service.Start("--start");
        for (var i = 0; ; i++)
        {
            try { (await Client.GetAsync("")).EnsureSuccessStatusCode(); break; }
            catch (HttpRequestException) when (i < 120 && !process.HasExited) { await Task.Delay(500); }
        }
        if (login) await LoginAsync();
    }

    /// <summary>Runs `--login`, follows the authorize URL it opened on the stand-in and sends the redirect to the service;
    /// then waits until the service's SignalR client has joined the user's groups.</summary>
    public async Task LoginAsync()
    {
        Assert.Equal(0, Service.Run("--login"));
        var authorize = Service.Opened();
        File.Delete(Service.OpenedLog);
        using var redirect = await StandInClient.GetAsync(authorize);
        Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
        CallbackResponse = await Client.GetAsync(redirect.Headers.Location);
        CallbackBody = await CallbackResponse.Content.ReadAsStringAsync();
        CallbackResponse.EnsureSuccessStatusCode();
        for (var i = 0; !(await HubGroupsAsync()).Contains(UserId); i++)
        {
            if (i == 120) throw new TimeoutException("the service's SignalR client did not join the user's groups");
            await Task.Delay(500);
        }
    }

    public async Task<List<string>> HubGroupsAsync() =>
        JsonNode.Parse(await StandInClient.GetStringAsync("test/hub/groups"))!.AsArray().Select(g => (string)g!).ToList();

    /// <summary>The next line of the message pipe (connected on the first call and read on from then on, so no line
    /// is lost); lines not containing <paramref name="contains"/> are skipped. Null when none comes in time.</summary>
    public async Task<string> ReadMessageAsync(string contains = null, int timeoutSeconds = 30)
    {
        messages ??= Task.Run(async () =>
        {
            var channel = System.Threading.Channels.Channel.CreateUnbounded<string>();
            var pipe = new NamedPipeClientStream(".", "/tmp/drararasyncmsgs.pipe", PipeDirection.In);
            await pipe.ConnectAsync();
            _ = Task.Run(async () =>
            {
                using var reader = new StreamReader(pipe, Encoding.UTF8);
                try { while (await reader.ReadLineAsync() is { } line) await channel.Writer.WriteAsync(line); }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
                channel.Writer.TryComplete();
            });
            return channel.Reader;
        });
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        try
        {
            var reader = await messages.WaitAsync(cts.Token);
            while (true)
            {
                var line = await reader.ReadAsync(cts.Token);
                if (contains == null || line.Contains(contains)) return line;
            }
        }
        catch (OperationCanceledException) { return null; }
        catch (System.Threading.Channels.ChannelClosedException) { return null; }
    }

    public async Task DisposeAsync()
    {
        if (process != null)
        {
            try { process.Kill(true); } catch (InvalidOperationException) { }
            process.WaitForExit(10_000);
            process.Dispose();
        }
        Client.Dispose();
        StandInClient?.Dispose();
        if (StandIn != null) await StandIn.DisposeAsync();
        Service.Dispose();
    }

    ValueTask IAsyncDisposable.DisposeAsync() => new(DisposeAsync());
}
