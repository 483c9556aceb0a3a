using System.IO.Pipes;
using System.Net.Http.Json;
using System.Text;

namespace DraraRa.Service.Tests;

public class StartTests
{
    /// <summary>
    /// Any server certificate is accepted because the service serves a local certificate. The 10 s
    /// timeout bounds each request.
    /// </summary>
    private static HttpClient NewClient() => new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true }) { Timeout = TimeSpan.FromSeconds(10) };

    private static async Task<string> WaitForAsync(HttpClient client, string url)
    {
        // Connection errors are expected until the service listens. Polling stops after 120 × 500
        // ms = 60 s.
        for (var i = 0; i < 120; i++)
        {
            try { return await client.GetStringAsync(url); }
            catch (HttpRequestException) { await Task.Delay(500); }
        }
        throw new TimeoutException(url);
    }

    private static async Task<string> ReadLineAsync(string pipe, TimeSpan timeout)
    {
        // One token bounds both the connect and the read, so a pipe that never appears or never
        // writes fails within the timeout.
        using var cts = new CancellationTokenSource(timeout);
        await using var client = new NamedPipeClientStream(".", pipe, PipeDirection.In);
        await client.ConnectAsync(cts.Token);
        using var reader = new StreamReader(client, Encoding.UTF8);
        return await reader.ReadLineAsync(cts.Token);
    }

    [Fact]
    public async Task Start_ServesBothPortsDashboardSettingsAndPipes()
    {
        using var service = new ServiceProcess();
        using var process = service.Start("--start");
        try
        {
            using var client = NewClient();
            Assert.Equal("DraraRa Sync Client is running...", await WaitForAsync(client, "https://127.0.0.1:55862/"));
            // http answers through the service's redirect to https.
            Assert.Equal("DraraRa Sync Client is running...", await client.GetStringAsync("http://127.0.0.1:55861/"));
            Assert.Contains("DraraRa Sync", await client.GetStringAsync("https://127.0.0.1:55862/jobs"));

            var settings = await client.GetStringAsync("https://127.0.0.1:55862/api/Settings/GetSettings");
            Assert.Contains($"\"imageMagicTempDirectory\":\"{Path.Combine(service.Home, "Documents", "DraraRa", ".tmp")}\"", settings);
            Assert.True(File.Exists(Path.Combine(service.AppData, ".config", "settings.json")));
            Assert.True(File.Exists(Path.Combine(service.AppData, ".config", "db.sqlite")));

            // A second instance exits at once and says so in its log.
            Assert.Equal(0, service.Run("--start"));
            Assert.Contains("is already running", File.ReadAllText(Directory.GetFiles(Path.Combine(service.AppData, ".logs"), "failedstart*").Single()));

            var status = await ReadLineAsync("/tmp/drararasyncstatus.pipe", TimeSpan.FromSeconds(15));
            Assert.Contains("\"lastActivity\":\"No recent activity.\"", status);
            Assert.Contains("\"isLoggedIn\":false", status);

            // The read is started before the post so the client is connected when the notification
            // is written. The delay gives the connect time to finish.
            var message = ReadLineAsync("/tmp/drararasyncmsgs.pipe", TimeSpan.FromSeconds(15));
            await Task.Delay(500);
            var post = await client.PostAsJsonAsync("https://127.0.0.1:55862/api/Notification/msg", new { body = "hello from the test", logMessage = "test" });
            post.EnsureSuccessStatusCode();
            Assert.Equal("{\"type\":\"notification\",\"message\":\"hello from the test\"}", await message);
        }
        finally
        {
            // The whole process tree is killed in finally, so a failing assertion does not leave
            // the fixed ports and pipes held for the next test.
            process.Kill(true);
            process.WaitForExit(10_000);
        }
    }
}
