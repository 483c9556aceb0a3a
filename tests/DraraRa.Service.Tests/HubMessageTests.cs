using System.Net;
using System.Text.Json.Nodes;

namespace DraraRa.Service.Tests;

/// <summary>Issue 9: hub messages from the stand-in's hub (POST /test/hub/{group}) handled by Services/Communication/SignalRClient.</summary>
public class HubMessageTests
{
    private const string StyleId = "5e000000-0000-4000-8000-000000000001"; // seed Style header "Trail Jacket", origin trail-jacket.zprj
    private const string BlockId = "b1000000-0000-4000-8000-000000000001"; // seed Block header "Basic Tee Block", origin basic-tee-block.zprj
    private const string Company = "c1a00000-0000-4000-8000-000000000001";

    /// <summary>Logged in, with the working directory {Home}/work.</summary>
    private static Task<LoggedInService> StartAsync() => LoggedInService.StartAsync(s =>
    {
        var settings = JsonNode.Parse(File.ReadAllText(s.SettingsFile))!;
        settings["WorkingDirectory"] = Path.Combine(s.Home, "work");
        File.WriteAllText(s.SettingsFile, settings.ToJsonString());
        return Task.CompletedTask;
    });

    /// <summary>
    /// The storage URL carries the company id, and Open sends it as storageUrl.
    /// </summary>
    private static string Storage(LoggedInService s) => $"{s.StandInUrl}/storage/{Company}";

    private static async Task SendAsync(LoggedInService s, JsonObject message)
    {
        using var response = await s.StandInClient.PostAsync($"test/hub/{LoggedInService.UserId}",
            new StringContent(message.ToJsonString(), System.Text.Encoding.UTF8, "application/json"));
        // Exactly one hub connection must have received the post. Otherwise the message went
        // nowhere and every later wait would only time out.
        Assert.Equal(1, (int)JsonNode.Parse(await response.Content.ReadAsStringAsync())!["connections"]!);
    }

    private static JsonObject Open(LoggedInService s, JsonObject data)
    {
        // Hub data fields are strings, so the user id list is JSON text inside a string, not a
        // JSON array.
        data["userIds"] = $"[\"{LoggedInService.UserId}\"]";
        data["storageUrl"] = Storage(s);
        return new JsonObject { ["MethodName"] = "open", ["Data"] = data };
    }

    /// <summary>The single folder under {WorkDir}/{parts}, once xdg-open has been given it.</summary>
    private static async Task<string> OpenedFolderAsync(LoggedInService s, params string[] parts)
    {
        var parent = Path.Combine([s.Home, "work", .. parts]);
        // Waits up to 300 x 100 ms = 30 s.
        for (var i = 0; i < 300; i++)
        {
            // The pattern requires exactly one subfolder. A folder that exists but is not yet in
            // the opened log keeps the loop waiting.
            if (Directory.Exists(parent) && Directory.GetDirectories(parent) is [var folder]
                && File.Exists(s.Service.OpenedLog) && File.ReadAllLines(s.Service.OpenedLog).Contains(folder))
                return folder;
            await Task.Delay(100);
        }
        throw new TimeoutException("no folder opened under " + parent);
    }

    private static async Task<string> WaitForFileAsync(string path)
    {
        for (var i = 0; i < 300; i++)
        {
            // An empty file counts as not yet written. After 30 s the method returns null, and the
            // caller's assertion fails on that.
            try { if (File.Exists(path) && File.ReadAllText(path) is { Length: > 0 } text) return text; }
            catch (IOException) { } // still being written
            await Task.Delay(100);
        }
        return null;
    }

    private static string Config(string folder, string name) => File.ReadAllText(Path.Combine(folder, ".config", name));

    [Fact]
    public async Task Notify_TextReachesMessagePipe()
    {
        await using var s = await StartAsync();

        await SendAsync(s, new JsonObject { ["MethodName"] = "notify", ["Data"] = new JsonObject { ["message"] = "Hello from the cloud" } });

        // The whole message text is compared, so field names and their order must match.
        Assert.Equal("{\"type\":\"notification\",\"message\":\"Hello from the cloud\"}", await s.ReadMessageAsync("Hello from the cloud"));
    }

    [Fact]
    public async Task CompanyDomain_Of_Users_Tenant_Switches_Settings_Other_Leaves_Them()
    {
        await using var s = await StartAsync();

        await SendAsync(s, new JsonObject { ["MethodName"] = "notify", ["CompanyDomain"] = "acme-outlet", ["Data"] = new JsonObject { ["message"] = "outlet" } });
        Assert.NotNull(await s.ReadMessageAsync("outlet"));
        // The settings file keeps an inline comment listing the user's companies, and the check
        // matches its exact spacing.
        Assert.Contains("\"CompanyDomain\": \"acme-outlet\"/* Available Companies: acme, acme-outlet */", File.ReadAllText(s.SettingsFile));

        // a domain that is not one of the user's: the settings stay, the message is still handled
        await SendAsync(s, new JsonObject { ["MethodName"] = "notify", ["CompanyDomain"] = "globex", ["Data"] = new JsonObject { ["message"] = "globex" } });
        // Receiving this notification proves the message was handled even though its domain was
        // ignored.
        Assert.Contains("globex", await s.ReadMessageAsync("\"type\":\"notification\""));
        Assert.Contains("\"CompanyDomain\": \"acme-outlet\"", File.ReadAllText(s.SettingsFile));
    }

    [Fact]
    public async Task Open_Without_App_Lays_Out_3D_Development_Folder()
    {
        await using var s = await StartAsync();

        await SendAsync(s, Open(s, new JsonObject
        {
            ["headerId"] = StyleId, ["downloadId"] = "d-3d", ["versionId"] = "v7", ["skipHeaderUpdate"] = "true", ["metaSeason"] = "SS25",
            ["additionalFiles"] = "[{\"url\":\"9f000000-0000-4000-8000-000000000006/1/trail-jacket.jpg\",\"filename\":\"extra/front.jpg\"}]",
        }));

        var folder = await OpenedFolderAsync(s, "Edit", "Trail Jacket", "3D");
        // The folder is named after the header id, then an underscore and a suffix.
        Assert.StartsWith(StyleId + "_", Path.GetFileName(folder));
        Assert.Equal("stand-in 3D style file of Trail Jacket\n", File.ReadAllText(Path.Combine(folder, "trail-jacket.zprj")));
        Assert.True(Directory.Exists(Path.Combine(folder, "Techpack")) && Directory.Exists(Path.Combine(folder, "Turntable")));
        Assert.Contains("\"HeaderName\":\"Trail Jacket\"", Config(folder, StyleId + ".header"));
        // A skipHeaderUpdate of "true" leaves a .dontupdatehdr marker, and versionId becomes a
        // {versionId}.version file.
        Assert.True(File.Exists(Path.Combine(folder, ".config", ".dontupdatehdr")));
        Assert.True(File.Exists(Path.Combine(folder, ".config", "v7.version")));
        // Only versionId and the meta* fields go into additional.meta, in that order. headerId,
        // downloadId and the file lists stay out.
        Assert.Equal("{\"versionId\":\"v7\",\"metaSeason\":\"SS25\"}", Config(folder, "additional.meta"));
        Assert.Equal(StyleId, (string)JsonNode.Parse(Config(folder, "input.json"))!["headerId"]);
        Assert.NotEmpty(await WaitForFileAsync(Path.Combine(folder, "extra", "front.jpg"))); // fetched after the folder opened
        // Progress reads 100 once the download is complete.
        Assert.Equal(100, (double)JsonNode.Parse(await s.Client.GetStringAsync("api/sync/download/d-3d/progress"))!["progress"]!);
        Assert.Contains("Starting 3D Development sync.", await s.ReadMessageAsync("ST-1001 Trail Jacket"));
    }

    [Fact]
    public async Task Open_Other_App_With_OpenFolder_False_Fetches_Without_Opening()
    {
        await using var s = await StartAsync();

        await SendAsync(s, Open(s, new JsonObject
        {
            ["app"] = "vstitcher", ["headerId"] = StyleId, ["openFolder"] = "false",
            ["additionalFiles"] = "[{\"url\":\"9f000000-0000-4000-8000-000000000006/1/trail-jacket.jpg\",\"filename\":\"front.jpg\"}]",
        }));

        var parent = Path.Combine(s.Home, "work", "Edit", "Trail Jacket", "3D");
        // Nothing is opened here, so the loop waits on the fetched file itself, for up to 30 s.
        for (var i = 0; i < 300 && !(Directory.Exists(parent) && Directory.GetDirectories(parent) is [var f] && File.Exists(Path.Combine(f, "front.jpg"))); i++)
            await Task.Delay(100);
        var folder = Assert.Single(Directory.GetDirectories(parent));
        Assert.True(File.Exists(Path.Combine(folder, "trail-jacket.zprj")));
        Assert.Equal("false", (string)JsonNode.Parse(Config(folder, "input.json"))!["openFolder"]);
        // No opened log at all means nothing was handed over to be opened.
        Assert.False(File.Exists(s.Service.OpenedLog));
    }

    [Fact]
    public async Task Open_Block3D_Lays_Out_Block_Folder()
    {
        await using var s = await StartAsync();

        await SendAsync(s, Open(s, new JsonObject { ["app"] = "block3D", ["headerId"] = BlockId, ["versionId"] = "v2", ["metaLayer"] = "base" }));

        var folder = await OpenedFolderAsync(s, "Edit", "Basic Tee Block", "Block3D");
        Assert.Equal("stand-in 3D block file of Basic Tee Block\n", File.ReadAllText(Path.Combine(folder, "basic-tee-block.zprj")));
        Assert.True(Directory.Exists(Path.Combine(folder, "Previews")));
        Assert.Contains("\"HeaderNumber\":\"BL-001\"", Config(folder, BlockId + ".header"));
        Assert.Equal("{\"versionId\":\"v2\",\"metaLayer\":\"base\"}", Config(folder, "additional.meta"));
    }

    [Fact]
    public async Task Open_Attributes_Fetches_Different_Origin_Into_Attributes_Folder()
    {
        await using var s = await StartAsync();

        await SendAsync(s, Open(s, new JsonObject
        {
            ["app"] = "attributes", ["headerId"] = StyleId, ["useDifferentOrigin"] = "/9f000000-0000-4000-8000-000000000006/1/trail-jacket.jpg",
        }));

        var folder = await OpenedFolderAsync(s, "Edit", "Trail Jacket", "Attributes");
        // The folder holds only the other origin's file, not the header's own .zprj.
        Assert.Equal(new[] { "trail-jacket.jpg" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        Assert.Contains("\"MasterFolder\":\"Style\"", Config(folder, StyleId + ".header"));

        // saved again, the file goes back up through api/sync/sync (header edit): origin, preview, callback
        var file = Path.Combine(folder, "trail-jacket.jpg");
        // Writes the same bytes back, so the file is saved again without changing its content.
        File.WriteAllBytes(file, File.ReadAllBytes(file));
        using var sync = await s.Client.PostAsync("api/sync/sync?f=" + Uri.EscapeDataString(file), new StringContent("{}", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, sync.StatusCode);
        // The callback comes last, so waiting on it before counting shows each request was made
        // exactly once, not repeated.
        for (var i = 0; i < 300 && await RequestsAsync(s, "Style/MetadataImageUploadCallback") == 0; i++) await Task.Delay(100);
        Assert.Equal(1, await RequestsAsync(s, "Sync/UploadOrigin"));
        Assert.Equal(1, await RequestsAsync(s, "Style/MetadataImageUploadCallback"));
    }

    private static async Task<int> RequestsAsync(LoggedInService s, string path) =>
        JsonNode.Parse(await s.StandInClient.GetStringAsync("test/requests?contains=" + Uri.EscapeDataString(path)))!.AsArray().Count;

    [Fact]
    public async Task CustomOpen_Fetches_Files_Before_And_After_Opening_With_Progress()
    {
        await using var s = await StartAsync();
        // Downloads are throttled to 2,000,000 B/s, so the 8,388,608-byte file takes about 4.2 s.
        // That is long enough to catch its progress part-way.
        await s.StandInClient.PostAsync("test/settings", new StringContent("{\"downloadBytesPerSecond\":2000000}"));
        var storage = Storage(s);

        await SendAsync(s, new JsonObject
        {
            ["MethodName"] = "customOpen",
            ["Data"] = new JsonObject { ["downloadId"] = "d-custom" },
            ["SyncOptions"] = new JsonObject
            {
                ["Name"] = "Fit session", ["BasePath"] = "Fit", ["UserId"] = LoggedInService.UserId,
                ["Directories"] = new JsonArray(
                    new JsonObject
                    {
                        ["RelativePath"] = "/inputs", ["DirectoryType"] = "Files",
                        ["FilesOptions"] = new JsonObject
                        {
                            ["Files"] = new JsonArray(
                                new JsonObject { ["Filename"] = "large.bin", ["Origin"] = $"{storage}/9f000000-0000-4000-8000-000000000009/1/large-sample.bin", ["DownloadBeforeSync"] = true },
                                new JsonObject { ["Filename"] = "later.zprj", ["Origin"] = $"{storage}/9f000000-0000-4000-8000-000000000005/1/trail-jacket.zprj", ["DownloadBeforeSync"] = false }),
                        },
                    },
                    new JsonObject { ["RelativePath"] = "/turntable", ["DirectoryType"] = "Turntable" }),
            },
        });

        // the 8 MB file comes at 2 MB/s: its progress shows part-way, and the folder opens only after it
        JsonNode progress = null;
        // Polls for up to 10 s. Responses other than OK, or 0 or 100, keep it waiting.
        for (var i = 0; i < 100; i++)
        {
            using var response = await s.Client.GetAsync("api/sync/download/d-custom/progress");
            if (response.StatusCode == HttpStatusCode.OK
                && JsonNode.Parse(await response.Content.ReadAsStringAsync()) is { } p && (double)p["progress"]! is > 0 and < 100) { progress = p; break; }
            await Task.Delay(100);
        }
        Assert.NotNull(progress);
        Assert.Equal("large.bin", (string)progress["filename"]);
        Assert.Equal(8388608, (long)progress["bytesTotal"]!);
        // The folder stays unopened while a DownloadBeforeSync file is still coming.
        Assert.False(File.Exists(s.Service.OpenedLog));

        var folder = await OpenedFolderAsync(s, "Syncs");
        Assert.StartsWith("Fit_", Path.GetFileName(folder));
        Assert.Equal(8388608, new FileInfo(Path.Combine(folder, "inputs", "large.bin")).Length);
        Assert.True(Directory.Exists(Path.Combine(folder, "turntable")));
        Assert.Equal("Fit session", (string)JsonNode.Parse(Config(folder, "options.json"))!["Name"]);
        // later.zprj has DownloadBeforeSync false, so it may arrive after the folder opened, and
        // the test waits for it.
        Assert.Equal("stand-in 3D style file of Trail Jacket\n", await WaitForFileAsync(Path.Combine(folder, "inputs", "later.zprj")));
    }

    [Fact]
    public async Task CustomOpen_For_User_Not_Logged_In_Is_Dropped()
    {
        await using var s = await StartAsync();

        await SendAsync(s, new JsonObject
        {
            ["MethodName"] = "customOpen",
            ["SyncOptions"] = new JsonObject { ["Name"] = "Other", ["BasePath"] = "Other", ["UserId"] = "0a000000-0000-4000-8000-000000000099", ["Directories"] = new JsonArray() },
        });
        await SendAsync(s, new JsonObject { ["MethodName"] = "notify", ["Data"] = new JsonObject { ["message"] = "after the dropped one" } });

        // messages are handled in order: by the time the notify is through, the customOpen was dropped
        Assert.NotNull(await s.ReadMessageAsync("after the dropped one"));
        // Without this pause, a late handler would have had no time to create anything, and the
        // checks below would pass trivially.
        await Task.Delay(2000);
        // Passes if the Syncs folder either does not exist or is empty.
        Assert.False(Directory.Exists(Path.Combine(s.Home, "work", "Syncs")) && Directory.EnumerateFileSystemEntries(Path.Combine(s.Home, "work", "Syncs")).Any());
        Assert.Null(await s.ReadMessageAsync("Starting Other sync.", 1));
    }
}
