using System.Data.SQLite;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using ImageMagick;

namespace DraraRa.Service.Tests;

/// <summary>Issue 7: files go up to the cloud stand-in (sync routes, sync-back, ai, sync-clo, justpush, the Upload folder).</summary>
public class UploadTests
{
    private const string UserId = LoggedInService.UserId;
    private const string CompanyId = "c1a00000-0000-4000-8000-000000000001"; // seed company "acme"
    private const string Style = "5e000000-0000-4000-8000-000000000001"; // seed Style header "Trail Jacket"
    private const string Block = "b1000000-0000-4000-8000-000000000001"; // seed Block header "Basic Tee Block"
    private const string Material = "3a000000-0000-4000-8000-000000000001"; // seed Material header "Denim Blue"

    /// <summary>
    /// UseLegacyUpload is written into settings.json before the service starts. The default true
    /// uses legacy upload; false sends files by tus.
    /// </summary>
    private static Task<LoggedInService> StartAsync(bool legacyUpload = true, bool login = true) => LoggedInService.StartAsync(s =>
    {
        var settings = JsonNode.Parse(File.ReadAllText(s.SettingsFile))!;
        settings["UseLegacyUpload"] = legacyUpload;
        File.WriteAllText(s.SettingsFile, settings.ToJsonString());
        return Task.CompletedTask;
    }, login);

    private static string Setting(LoggedInService s, string key) =>
        (string)JsonNode.Parse(File.ReadAllText(s.SettingsFile), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })![key]!;
    private static string Work(LoggedInService s, params string[] parts) => Path.Combine([s.WorkDir, .. parts]);
    /// <summary>Whether a run's working folder for the header ({TempDir}/.convert/{user}/{header}_{record}) is still there.</summary>
    private static bool Converting(LoggedInService s, string id)
    {
        var root = Path.Combine(Setting(s, "TempDirectory"), ".convert", UserId);
        // Each run works in {header}_{record}, so the wildcard matches a run of the header
        // whatever its record part.
        return Directory.Exists(root) && Directory.EnumerateDirectories(root, id + "_*").Any();
    }
    /// <summary>
    /// The path is escaped so that separators and spaces survive as one query value.
    /// </summary>
    private static string F(string path) => "f=" + Uri.EscapeDataString(path);

    private static string Png(string path, string color = "red", int size = 8)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var image = new MagickImage(new MagickColor(color), (uint)size, (uint)size);
        image.Write(path, MagickFormat.Png);
        return path;
    }

    private static string Text(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>A Browzwear file with its turntable (data.js and four frames of one colorway) in Edit/{name}/3D/{header}_{unix}.</summary>
    private static string BrowzwearStyle(string dir)
    {
        // The colorway cw1 is named Red. The callback keys its frames by the lowercase name "red".
        Text(Path.Combine(dir, "Turntable", "data.js"), "load({\"colorways\":[[\"cw1\",\"Red\"]]})");
        for (var i = 1; i <= 4; i++) Png(Path.Combine(dir, "Turntable", "cw1", $"{i}.png"));
        return Text(Path.Combine(dir, "jacket.bw"), "browzwear file");
    }

    /// <summary>FileName → (Status, PercentDone) of the FileUploads table.</summary>
    private static Dictionary<string, (string Status, long Percent)> Uploads(LoggedInService s)
    {
        using var db = new SQLiteConnection($"Data Source={Path.Combine(s.Service.AppData, ".config", "db.sqlite")};Version=3;BusyTimeout=5000;");
        db.Open();
        using var command = new SQLiteCommand("SELECT FileName, Status, PercentDone FROM FileUploads", db);
        using var reader = command.ExecuteReader();
        var rows = new Dictionary<string, (string, long)>();
        while (reader.Read()) rows[reader.GetString(0)] = (reader.GetString(1), reader.GetInt64(2));
        return rows;
    }

    private static async Task UntilAsync(Func<bool> done, string what, int seconds = 90)
    {
        for (var i = 0; !done(); i++)
        {
            // 250 ms polls: the default of 90 s gives up after 360 checks.
            if (i == seconds * 4) throw new TimeoutException(what);
            await Task.Delay(250);
        }
    }

    private static JsonObject Company(LoggedInService s) => s.Store.Snapshot()["companies"]!["acme"]!.AsObject();
    private static JsonObject Callback(LoggedInService s, string path) =>
        Company(s)["callbacks"]!.AsArray().Select(c => c!.AsObject()).LastOrDefault(c => (string)c["path"]! == path);
    /// <summary>
    /// The store's files are changed by request threads, so reads take the same Gate lock.
    /// </summary>
    private static bool IsStored(LoggedInService s, string path) { lock (s.Store.Gate) return s.Store.Files.ContainsKey(path); }
    private static List<string> Stored(LoggedInService s, string prefix) { lock (s.Store.Gate) return s.Store.Files.Keys.Where(k => k.StartsWith(prefix)).ToList(); }

    private static Task DoneAsync(LoggedInService s, string fileName, string status) =>
        UntilAsync(() => Uploads(s).TryGetValue(fileName, out var u) && u.Status == status && u.Percent == 100, $"{fileName} {status}");

    [Fact]
    public async Task SyncRoutes_AnswerUnauthorizedWithoutUserAndNotFoundForMissingFiles()
    {
        await using var s = await StartAsync(login: false);
        var file = BrowzwearStyle(Work(s, "Edit", "Trail Jacket", "3D", Style + "_1700000000"));
        // Without a signed-in user every sync route answers 401 before the file is looked at.
        Assert.Equal(HttpStatusCode.Unauthorized, (await s.Client.GetAsync($"api/sync/sync?{F(file)}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await s.Client.PostAsJsonAsync($"api/sync/sync-clo?{F(file)}", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await s.Client.PostAsJsonAsync($"api/sync/ai?{F(file)}", Array.Empty<object>())).StatusCode);

        await s.LoginAsync();
        var missing = Path.Combine(s.Home, "missing.bw");
        // Once signed in, a path that does not exist answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await s.Client.PostAsJsonAsync($"api/sync/sync/Style?{F(missing)}", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await s.Client.PostAsJsonAsync($"api/sync/justpush/bwfile?{F(missing)}", new { })).StatusCode);
        // ai outside an Attributes folder needs a master folder; sync-clo needs a 3D development folder
        var loose = Png(Path.Combine(s.Home, "loose.png"));
        Assert.Equal(HttpStatusCode.NotFound, (await s.Client.PostAsJsonAsync($"api/sync/ai?{F(loose)}", Array.Empty<object>())).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await s.Client.PostAsJsonAsync($"api/sync/sync-clo?{F(loose)}", new { })).StatusCode);
        // Refused requests create no upload rows.
        Assert.Empty(Uploads(s));
    }

    [Fact]
    public async Task Sync_SendsEachTaskTypeUpWithPreviewsAndCallbacks()
    {
        await using var s = await StartAsync();

        // App3DDevelopmemt: the turntable zip (with the original) and its previews, then TurntableUploadCallback
        var style = BrowzwearStyle(Work(s, "Edit", "Trail Jacket", "3D", Style + "_1700000000"));
        // The posted body ends up as the fileinfo entry of the callback metadata.
        Assert.Equal(HttpStatusCode.OK, (await s.Client.PostAsJsonAsync($"api/sync/sync?{F(style)}", new { note = "hi" })).StatusCode);
        // Block3D: the images of Previews/ one by one, then 3DBlockUploadCallback
        var blockDir = Work(s, "Edit", "Basic Tee Block", "Block3D", Block + "_1700000000");
        Png(Path.Combine(blockDir, "Previews", "1.png"));
        var block = Text(Path.Combine(blockDir, "block.zprj"), "clo block");
        Assert.Equal(HttpStatusCode.OK, (await s.Client.GetAsync($"api/sync/sync?{F(block)}")).StatusCode);
        // the same block at once from another folder, with CLO-named previews: an unnumbered and a "_0" image of one colorway are one Red/0.png
        var cloBlockDir = Work(s, "Edit", "Basic Tee Block", "Block3D", Block + "_1700000001");
        Png(Path.Combine(cloBlockDir, "Previews", "tee_Red.png"));
        Png(Path.Combine(cloBlockDir, "Previews", "tee_Red_0.png"));
        var cloBlock = Text(Path.Combine(cloBlockDir, "tee.zprj"), "clo block");
        Assert.Equal(HttpStatusCode.OK, (await s.Client.GetAsync($"api/sync/sync?{F(cloBlock)}")).StatusCode);
        // and without a Previews folder: nothing to send, yet the run finishes and cleans up
        var bareBlock = Text(Path.Combine(Work(s, "Edit", "Basic Tee Block", "Block3D", Block + "_1700000002"), "bare.zprj"), "clo block");
        // With no Previews folder nothing is sent, but the row must still reach DELETING.
        Assert.Equal(HttpStatusCode.OK, (await s.Client.GetAsync($"api/sync/sync?{F(bareBlock)}")).StatusCode);
        // HeaderEdit: the master folder from .config/{header}.header; the file's preview through the file processor
        var attributesDir = Work(s, "Edit", "Denim Blue", "Attributes", Material + "_1700000000");
        Text(Path.Combine(attributesDir, ".config", Material + ".header"), "{\"HeaderName\":\"Denim Blue\",\"MasterFolder\":\"Material\"}");
        var attributes = Png(Path.Combine(attributesDir, "spec.png"), "blue", 16);
        Assert.Equal(HttpStatusCode.OK, (await s.Client.PostAsJsonAsync($"api/sync/sync?{F(attributes)}", new { })).StatusCode);
        // Unknown, no header of that name: the file alone to Sync/Upload
        var unknown = Text(Path.Combine(s.Home, "elsewhere", "notes.txt"), "notes");
        Assert.Equal(HttpStatusCode.OK, (await s.Client.GetAsync($"api/sync/sync/Style?{F(unknown)}")).StatusCode);
        // Universal: each directory of .config/options.json, then the callback it names
        var universalDir = Work(s, "Syncs", "Spring_123");
        Text(Path.Combine(universalDir, ".config", "options.json"), $$$"""
            {"Name":"Spring","BasePath":"Spring","Callback":"Style/SpringCallback","UserId":"{{{UserId}}}","Custom":{"Season":"SS25"},
             "Directories":[{"RelativePath":"Files","DirectoryType":0,"FilesOptions":{"SyncBack":true,"SyncBackShouldConvert":true,"SyncBackConvertExtensionFilter":".png"}}]}
            """);
        Text(Path.Combine(universalDir, "Files", "readme.txt"), "read me");
        var universal = Png(Path.Combine(universalDir, "Files", "a.png"));
        Assert.Equal(HttpStatusCode.OK, (await s.Client.GetAsync($"api/sync/sync?{F(universal)}")).StatusCode);
        // CloVise: every file by tus to tmp/headless/{unix}/, then the headless render
        var viseDir = Work(s, "Edit", "Trail Jacket", "3D", Style + "_1700000001");
        Text(Path.Combine(viseDir, "clovise-style.json"), "{\"newVersion\":true,\"versionName\":\"v2\",\"colorways\":[{\"name\":\"Red\",\"folderpath\":\"red\",\"images\":[\"1.png\"],\"3dViewableFile\":\"red.glb\"}]}");
        Text(Path.Combine(viseDir, ".config", "input.json"), "{\"headerId\":\"vise-header\"}");
        Png(Path.Combine(viseDir, "Turntable", "red", "1.png"));
        Text(Path.Combine(viseDir, "Turntable", "red", "red.glb"), "glb");
        var vise = Text(Path.Combine(viseDir, "style.zprj"), "clo style");
        Assert.Equal(HttpStatusCode.OK, (await s.Client.GetAsync($"api/sync/sync?{F(vise)}")).StatusCode);

        // Routed syncs end in DELETING, metadata image uploads end in CLEANUP, and the Upload
        // folder ends in FINISHED.
        await DoneAsync(s, "jacket.bw", "DELETING");
        var turntable = Callback(s, "Style/TurntableUploadCallback")!;
        Assert.Equal(Style, (string)turntable["query"]!["headerId"]!);
        var frames = turntable["body"]!["files"]!["red"]!.AsArray();
        Assert.Equal(4, frames.Count);
        Assert.Equal("Front", (string)frames[0]!["metadata"]!["side"]!);
        var zip = (string)frames[0]!["origin"]!;
        Assert.True(IsStored(s, zip));
        // The turntable zip and the original file are stored side by side. fileSource points at
        // the original.
        Assert.True(IsStored(s, zip.Replace("__turntable.zip", "jacket.bw")));
        Assert.Equal(zip.Replace("__turntable.zip", "jacket.bw"), (string)frames[0]!["fileSource"]!);
        // The fourth frame (index 3) has its preview at .../1/3/4.png.
        Assert.True(IsStored(s, $"preview/{CompanyId}/{frames[3]!["id"]}/1/3/4.png"));
        Assert.Equal("{\"note\":\"hi\"}", (string)JsonNode.Parse((string)turntable["body"]!["metadata"]!)!["fileinfo"]!);
        await UntilAsync(() => !Converting(s, Style), "3D working folder removed");

        await DoneAsync(s, "block.zprj", "DELETING");
        JsonNode BlockImage(string name) => Company(s)["callbacks"]!.AsArray().Where(c => (string)c!["path"]! == "Block/3DBlockUploadCallback")
            .Select(c => c!["body"]!["files"]!).Single(f => (string)f[0]!["fileName"]! == name && f.AsArray().Count == 1)[0]!;
        Assert.True(IsStored(s, $"preview/{CompanyId}/{BlockImage("1.png")["id"]}/1/0/1.png"));
        await DoneAsync(s, "tee.zprj", "DELETING");
        Assert.True(IsStored(s, $"preview/{CompanyId}/{BlockImage("0.png")["id"]}/1/0/0.png"));
        await DoneAsync(s, "bare.zprj", "DELETING");

        await DoneAsync(s, "spec.png", "CLEANUP");
        var attributesCallback = Callback(s, "Material/MetadataImageUploadCallback")!;
        Assert.Equal(Material, (string)attributesCallback["query"]!["headerId"]!);
        var preview = attributesCallback["body"]!["files"]![0]!;
        Assert.Equal($"storage/{CompanyId}/{preview["fileId"]}/1/spec.png", (string)preview["origin"]!);
        Assert.True(IsStored(s, (string)preview["origin"]!));
        // The png's preview is stored as a jpg.
        Assert.True(IsStored(s, $"preview/{CompanyId}/{preview["fileId"]}/1/0/spec.jpg"));

        await UntilAsync(() => IsStored(s, $"sync/{CompanyId}/{UserId}/upload/notes.txt"), "notes.txt sent to Sync/Upload");

        await DoneAsync(s, "a.png", "DELETING");
        var spring = Callback(s, "Style/SpringCallback")!;
        Assert.Equal("SS25", (string)spring["body"]!["request"]!["custom"]!["season"]!);
        var synced = spring["body"]!["result"]![0]!["filesResult"]!["files"]!.AsArray();
        // readme.txt is synced too. The .png filter of options.json limits only which files are
        // converted.
        Assert.Equal(["a.png", "readme.txt"], synced.Select(f => (string)f!["fileName"]!).Order());
        var png = synced.Single(f => (string)f!["fileName"]! == "a.png")!;
        Assert.True(IsStored(s, (string)png["fileSource"]!));
        Assert.True(IsStored(s, $"preview/{CompanyId}/{png["id"]}/1/0/a.jpg"));

        await DoneAsync(s, "style.zprj", "DELETING");
        // Exactly one headless job, so the CLO VISE run was started once.
        var headless = Company(s)["headlessJobs"]!.AsArray().Single()!["models"]!;
        var location = (string)headless["location"]!;
        Assert.Equal("CLO VISE 3D style render", (string)headless["jobDescription"]!);
        Assert.True(IsStored(s, location + "params.json"));
        Assert.Contains(Stored(s, location), p => p.EndsWith("/preview/0000_red.png.bpmetadata"));
        Assert.Contains(Stored(s, location), p => p.EndsWith("/storage/red.glb"));
    }

    [Fact]
    public async Task Sync_OverTus_StoresOriginsAndPreviewsAtTheirStoragePaths()
    {
        await using var s = await StartAsync(legacyUpload: false);
        var style = BrowzwearStyle(Work(s, "Edit", "Trail Jacket", "3D", Style + "_1700000000"));
        Assert.Equal(HttpStatusCode.OK, (await s.Client.GetAsync($"api/sync/sync/Style?{F(style)}")).StatusCode);

        await DoneAsync(s, "jacket.bw", "DELETING");
        var frames = Callback(s, "Style/TurntableUploadCallback")!["body"]!["files"]!["red"]!.AsArray();
        // With legacy upload off, both the origin and the previews come through tus.
        var tus = s.Store.Snapshot()["tusUploads"]!.AsArray().Select(u => (string)u!["storedAs"]!).ToList();
        Assert.Contains((string)frames[0]!["origin"]!, tus);
        Assert.Contains($"preview/{CompanyId}/{frames[0]!["id"]}/1/0/1.png", tus);
        await UntilAsync(() => !Converting(s, Style), "working folder removed");
    }

    [Fact]
    public async Task SyncBack_BothFormsSyncTheStyleFile()
    {
        await using var s = await StartAsync();
        // old form: {WorkDir}/Edit/{userId}/{headerId}/{fileName}
        BrowzwearStyle(Work(s, "Edit", UserId, Style + "_1700000009"));
        Assert.Equal(HttpStatusCode.OK, (await s.Client.GetAsync($"api/bw/sync-back/{Style}_1700000009/jacket.bw")).StatusCode);
        await DoneAsync(s, "jacket.bw", "DELETING");
        // Only one callback so far; the second sync-back must add exactly one more.
        Assert.Single(Company(s)["callbacks"]!.AsArray());
        await UntilAsync(() => !Converting(s, Style), "working folder removed");

        var style = BrowzwearStyle(Work(s, "Edit", "Trail Jacket", "3D", Style + "_1700000000"));
        // The file is renamed so that the callback must name coat.bw, not the jacket.bw the helper
        // wrote.
        File.Move(style, style = Path.Combine(Path.GetDirectoryName(style)!, "coat.bw"));
        Assert.Equal(HttpStatusCode.OK, (await s.Client.GetAsync($"api/bw/sync-back?{F(style)}")).StatusCode);
        await DoneAsync(s, "coat.bw", "DELETING");
        var turntable = Callback(s, "Style/TurntableUploadCallback")!;
        Assert.Equal(2, Company(s)["callbacks"]!.AsArray().Count);
        Assert.EndsWith("/coat.bw", (string)turntable["body"]!["files"]!["red"]![0]!["fileSource"]!);
    }

    [Fact]
    public async Task Ai_SendsTheGivenPreviewsWithTheirTags()
    {
        await using var s = await StartAsync();
        var dir = Work(s, "Edit", "Denim Blue", "Attributes", Material + "_1700000000");
        Text(Path.Combine(dir, ".config", Material + ".header"), "{\"HeaderName\":\"Denim Blue\",\"MasterFolder\":\"Material\"}");
        Png(Path.Combine(dir, "pages", "p1.png"));
        var file = Text(Path.Combine(dir, "spec.ai"), "illustrator file");
        var body = new[] { new { file = "pages/p1.png", tags = new[] { new { name = "Page", value = "Front" } } } };
        Assert.Equal(HttpStatusCode.OK, (await s.Client.PostAsJsonAsync($"api/sync/ai?{F(file)}", body)).StatusCode);

        await DoneAsync(s, "spec.ai", "CLEANUP");
        var preview = Callback(s, "Material/MetadataImageUploadCallback")!["body"]!["files"]!.AsArray().Single()!;
        Assert.Equal("Front", (string)preview["pageName"]!);
        Assert.Equal("Front", (string)preview["metadata"]!["page"]!);
        Assert.True(IsStored(s, (string)preview["origin"]!));
        Assert.True(IsStored(s, $"preview/{CompanyId}/{preview["id"]}/1/0/p1.png"));
    }

    [Fact]
    public async Task SyncClo_ZipsTheColorwaysAndSendsTheirGlbs()
    {
        await using var s = await StartAsync();
        var dir = Work(s, "Edit", "Trail Jacket", "3D", Style + "_1700000002");
        Png(Path.Combine(dir, "Turntable", "Blue", "1.png"), "blue");
        Png(Path.Combine(dir, "Turntable", "Blue", "2.png"), "blue");
        Text(Path.Combine(dir, "Turntable", "Blue", "blue.glb"), "glb");
        var file = Text(Path.Combine(dir, "coat.zprj"), "clo style");
        // A version name with & and = checks that the value survives query encoding unchanged.
        Assert.Equal(HttpStatusCode.OK, (await s.Client.PostAsJsonAsync($"api/sync/sync-clo?{F(file)}", new { createNewVersion = true, versionName = "v3 & co=1" })).StatusCode);

        await DoneAsync(s, "coat.zprj", "DELETING");
        var callback = Callback(s, "Style/TurntableUploadCallback")!;
        Assert.Equal("v3 & co=1", (string)callback["query"]!["versionName"]!);
        var blue = callback["body"]!["files"]!["blue"]!.AsArray();
        // The two images are sent as generic turntable frames and the glb comes last.
        Assert.Equal(["generic", "generic", "glb"], blue.Select(p => (string)p!["metadata"]!["turntable"]!));
        Assert.True(IsStored(s, (string)blue[0]!["fileSource"]!));
        Assert.True(IsStored(s, (string)blue[0]!["origin"]!));
        Assert.True(IsStored(s, (string)blue[2]!["origin"]!));
        // The second image (index 1) has its preview at .../1/1/2.png.
        Assert.True(IsStored(s, $"preview/{CompanyId}/{blue[1]!["id"]}/1/1/2.png"));
        await UntilAsync(() => !Converting(s, Style), "working folder removed");
    }

    [Fact]
    public async Task JustPush_UploadsTheFileAndItsInfoAndAnswersOk()
    {
        await using var s = await StartAsync();
        var file = BrowzwearStyle(Work(s, "Edit", "Trail Jacket", "3D", Style + "_1700000000"));
        Assert.Equal(HttpStatusCode.OK, (await s.Client.PostAsJsonAsync($"api/sync/justpush/bwfile?{F(file)}", new { colorways = new[] { "Red" } })).StatusCode);
        // justpush stores the file and a .json with the posted info beside it.
        await UntilAsync(() => Stored(s, "storage/").Any(p => p.EndsWith("/jacket.bw.json")), "pushed info");
        var info = Stored(s, "storage/").Single(p => p.EndsWith("/jacket.bw.json"));
        Assert.True(IsStored(s, info.Replace("jacket.bw.json", "jacket.bw")));
    }

    [Fact]
    public async Task UploadFolder_SendsFilesInPartsAndImportsCsvIntoTheMasterFolder()
    {
        await using var s = await StartAsync();
        var upload = Work(s, "Upload");
        Png(Path.Combine(upload, "Style", "Images", "red.png"));
        // blue.png is placed in the store so that a CSV row can name its image by URL.
        await using (var blue = File.OpenRead(Png(Work(s, "blue.png"), "blue")))
            await s.Store.PutFileAsync("storage/csv/blue.png", blue, "test", null);
        // This gives one header with three colorways: C1 by a local image, C2 by a URL, and C3
        // with no image.
        Text(Path.Combine(upload, "Style", "styles.csv"),
            "[folder],header_number,header_name,description,active,color_number,color_name,image\n" +
            "Spring 2025,ST-9,Nine,from csv,Yes,C1,Red,red.png\n" +
            $"Spring 2025,ST-9,Nine,from csv,Yes,C2,Blue,{s.Store.FileUrl("storage/csv/blue.png")}\n" +
            "Spring 2025,ST-9,Nine,from csv,Yes,C3,Green,\n");
        // an image outside the CSV's upload folder is not read: its row goes to a .failed.csv
        var outside = Png(Path.Combine(s.Home, "outside.png"));
        Text(Path.Combine(upload, "Style", "other.csv"), "[folder],header_number,header_name,description,active,color_number,color_name,image\n" +
            $"Spring 2025,ST-10,Ten,from csv,Yes,C1,Red,{outside}\n");
        var big = Path.Combine(upload, "big.bin");
        // 6 × 1024 × 1024 = 6,291,456 bytes, so the file goes up in more than one part. The stored
        // length must match in full.
        File.WriteAllBytes(big, Enumerable.Repeat((byte)7, 6 * 1024 * 1024).ToArray());

        await DoneAsync(s, "big.bin", "FINISHED");
        lock (s.Store.Gate) Assert.Equal(6 * 1024 * 1024, s.Store.Files[$"sync/{CompanyId}/{UserId}/upload/big.bin"].Length);
        // The Upload folder file is deleted once its upload has finished.
        Assert.False(File.Exists(big));

        await DoneAsync(s, "styles.csv", "FINISHED");
        var header = Company(s)["headers"]!["Style"]!.AsArray().Single(h => (string)h!["headerNumber"]! == "ST-9")!;
        Assert.Equal("Nine", (string)header["headerName"]!);
        var colorways = header["colorways"]!.AsArray();
        Assert.Equal(["C1", "C2", "C3"], colorways.Select(c => (string)c!["colorNumber"]!));
        Assert.NotNull((string)colorways[0]!["image"]);
        Assert.EndsWith("/blue.png", (string)colorways[1]!["image"]!);
        Assert.False(File.Exists(Path.Combine(upload, "Style", "styles.failed.csv")));
        // A fully imported CSV is removed and leaves no .failed.csv.
        Assert.False(File.Exists(Path.Combine(upload, "Style", "styles.csv")));
        await UntilAsync(() => !File.Exists(Path.Combine(upload, "Style", "Images", "red.png")), "imported image removed");

        await UntilAsync(() => File.Exists(Path.Combine(upload, "Style", "other.failed.csv")), "other.failed.csv");
        Assert.Contains("Colorway image not found", File.ReadAllText(Path.Combine(upload, "Style", "other.failed.csv")));
        // The failed row's header and colorway are still created, only without an image.
        Assert.Null(Company(s)["headers"]!["Style"]!.AsArray().Single(h => (string)h!["headerNumber"]! == "ST-10")!["colorways"]![0]!["image"]);
        // The file outside the upload folder is never touched.
        Assert.True(File.Exists(outside));

        // signed out (the refresh token cleared): a dropped file's part is not sent, its upload fails and the file stays
        Assert.Equal(HttpStatusCode.Redirect, (await s.Client.GetAsync("Logout")).StatusCode);
        var late = Text(Path.Combine(upload, "late.txt"), "late");
        // The upload fails and the dropped file is kept, not deleted.
        await DoneAsync(s, "late.txt", "FAILED");
        Assert.True(File.Exists(late));
    }
}
