using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ImageMagick;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;

namespace DraraRa.Service.Tests;

/// <summary>Issue 8: wizard, offload and local render against the cloud stand-in, logged in.</summary>
public class OffloadTests
{
    private const string HeaderId = "5e000000-0000-4000-8000-000000000001"; // seed Style header "Trail Jacket"
    private const string CompanyId = "c1a00000-0000-4000-8000-000000000001"; // seed company "acme"

    /// <summary>Logged in, with the working directory {Home}/work.</summary>
    private static Task<LoggedInService> StartAsync() => LoggedInService.StartAsync(s =>
    {
        var settings = JsonNode.Parse(File.ReadAllText(s.SettingsFile))!;
        settings["WorkingDirectory"] = Path.Combine(s.Home, "work");
        File.WriteAllText(s.SettingsFile, settings.ToJsonString());
        return Task.CompletedTask;
    });

    private static string Work(LoggedInService s, params string[] parts) => Path.Combine([s.Home, "work", .. parts]);

    /// <summary>A GLB whose material has a PNG base colour texture.</summary>
    private static void MakeGlb(string path)
    {
        var model = ModelRoot.CreateModel();
        var image = model.CreateImage("cloth");
        // The base colour texture is a PNG, which is what lets the local render test check that it
        // became WebP.
        using (var png = new MagickImage(MagickColors.Red, 4, 4)) image.Content = new MemoryImage(png.ToByteArray(MagickFormat.Png));
        var material = model.CreateMaterial("cloth");
        material.InitializePBRMetallicRoughness();
        material.Channels.First(c => c.Key == "BaseColor").SetTexture(0, image);
        model.SaveGLB(path);
    }

    /// <summary>A 3D development file {WorkDir}/Edit/Trail Jacket/3D/{headerId}_1700000000/coat.glb with its .config/{headerId}.header.</summary>
    private static string StyleFile(LoggedInService s, string inputJson = null, string additionalMeta = null)
    {
        // The folder name {headerId}_1700000000 is what the wizard returns as its token.
        var dir = Work(s, "Edit", "Trail Jacket", "3D", HeaderId + "_1700000000");
        Directory.CreateDirectory(Path.Combine(dir, ".config"));
        File.WriteAllText(Path.Combine(dir, ".config", HeaderId + ".header"), $"{{\"HeaderId\":\"{HeaderId}\",\"HeaderNumber\":\"TJ-100\",\"HeaderName\":\"Trail Jacket\",\"MasterFolder\":\"Style\"}}");
        if (inputJson != null) File.WriteAllText(Path.Combine(dir, ".config", "input.json"), inputJson);
        if (additionalMeta != null) File.WriteAllText(Path.Combine(dir, ".config", "additional.meta"), additionalMeta);
        var file = Path.Combine(dir, "coat.glb");
        MakeGlb(file);
        return file;
    }

    private static async Task<string> OpenedAsync(LoggedInService s, string contains)
    {
        // Waits up to 10 s. Afterwards it returns whatever was opened, so the caller's Contains
        // shows the actual log.
        for (var i = 0; i < 100; i++)
        {
            if (File.Exists(s.Service.OpenedLog) && File.ReadAllText(s.Service.OpenedLog) is var text && text.Contains(contains)) return text;
            await Task.Delay(100);
        }
        return File.Exists(s.Service.OpenedLog) ? File.ReadAllText(s.Service.OpenedLog) : null;
    }

    private static async Task<JsonArray> WaitForAsync(LoggedInService s, string section, int count = 1)
    {
        // Waits up to 240 x 250 ms = 60 s. The count is checked before the timeout, so a last read
        // can still succeed.
        for (var i = 0; ; i++)
        {
            // Counting with >= lets later calls wait for the second job while the first stays in
            // the list.
            var items = s.Store.Snapshot()["companies"]!["acme"]![section]!.AsArray();
            if (items.Count >= count) return items;
            if (i == 240) throw new TimeoutException(section);
            await Task.Delay(250);
        }
    }

    /// <summary>
    /// Lowercase hex of the MD5 of the UTF-8 storage path, which is how the render job names its
    /// input files.
    /// </summary>
    private static string Md5(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// Reads under the store's Gate, because the service adds files while the test runs.
    /// </summary>
    private static byte[] Stored(LoggedInService s, string path) { lock (s.Store.Gate) return File.ReadAllBytes(s.Store.Files[path].BlobPath); }
    private static bool IsStored(LoggedInService s, string path) { lock (s.Store.Gate) return s.Store.Files.ContainsKey(path); }
    /// <summary>
    /// The job's params are JSON text held in a string, so they are parsed a second time.
    /// </summary>
    private static JsonObject Params(JsonNode job) => JsonNode.Parse((string)job["body"]!["params"]!)!.AsObject();

    [Fact]
    public async Task Wizard_KeepsTheJobOpensTheWebUiAndServesItsSchema()
    {
        await using var s = await StartAsync();
        var file = StyleFile(s);
        var body = new { snapshots = new[] { "Front" }, colorways = new[] { "red", "blue" } };

        // Only turntable has a wizard here; techpack gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await s.Client.PostAsJsonAsync($"api/sync/wizard/techpack?f={Uri.EscapeDataString(file)}", body)).StatusCode);

        var kept = await s.Client.PostAsJsonAsync($"api/sync/wizard/turntable?f={Uri.EscapeDataString(file)}", body);
        var token = (string)JsonNode.Parse(await kept.Content.ReadAsStringAsync())!["invalidationToken"]!;
        Assert.Equal(HeaderId + "_1700000000", token);
        Assert.Contains($"https://127.0.0.1:55862/index.html#/wizard/turntable/{token}", await OpenedAsync(s, token));
        var schema = JsonNode.Parse(await s.Client.GetStringAsync($"api/sync/wizard-schema/{token}"))!;
        Assert.Equal(file, (string)schema["filePath"]!);
        Assert.Equal("turntable", (string)schema["wizard"]!);
        Assert.Equal("Trail Jacket", (string)schema["drararaInfo"]!["HeaderName"]!);
        Assert.Equal("red", (string)schema["colorways"]![0]!);
        Assert.Equal(["Studio", "Daylight"], schema["lights"]!.AsArray().Select(l => (string)l!["Name"]!));

        // any file location: the header comes from the cloud, the token is the file path in base64url
        var anyFile = Path.Combine(s.Home, "elsewhere.glb");
        MakeGlb(anyFile);
        kept = await s.Client.PostAsJsonAsync($"api/sync/wizardanyfilelocation/turntable?f={Uri.EscapeDataString(anyFile)}&headerId={HeaderId}", body);
        token = (string)JsonNode.Parse(await kept.Content.ReadAsStringAsync())!["invalidationToken"]!;
        // The token is base64url without padding: '+' becomes '-', '/' becomes '_', and trailing
        // '=' are dropped.
        Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes(anyFile)).TrimEnd('=').Replace('+', '-').Replace('/', '_'), token);
        Assert.Contains($"#/wizard/turntable/{token}", await OpenedAsync(s, token));
        schema = JsonNode.Parse(await s.Client.GetStringAsync($"api/sync/wizard-schema/{token}"))!;
        Assert.Equal("Trail Jacket", (string)schema["drararaInfo"]!["HeaderName"]!);

        Assert.Equal(HttpStatusCode.NotFound, (await s.Client.GetAsync("api/sync/wizard-schema/unknown")).StatusCode);
        // the page the browser was sent to
        Assert.Contains("wizard-schema/", await s.Client.GetStringAsync("index.html"));
    }

    [Fact]
    public async Task EnvSettings_AreKeptShownAndOpenTheSettingsPage()
    {
        await using var s = await StartAsync();
        // Gives 404 until settings have been posted.
        Assert.Equal(HttpStatusCode.NotFound, (await s.Client.GetAsync("api/sync/wizard/envsettings")).StatusCode);

        (await s.Client.PostAsync("api/sync/wizard/envsettings", new StringContent("{\"environment\":\"EU\",\"rayTrace\":true}", Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

        Assert.Contains("https://127.0.0.1:55862/index.html#/settings", await OpenedAsync(s, "#/settings"));
        var kept = JsonNode.Parse(await s.Client.GetStringAsync("api/sync/wizard/envsettings"))!;
        Assert.Equal("EU", (string)kept["environment"]!);
        Assert.True((bool)kept["rayTrace"]!);
    }

    [Fact]
    public async Task OffloadTurntable_UploadsTheOriginAndSidecarThenSendsTheRenderJob()
    {
        await using var s = await StartAsync();
        // The CompanyId in input.json is replaced by the logged-in company, as checked below.
        var file = StyleFile(s, inputJson: "{\"season\":\"fall\",\"CompanyId\":\"not-this\"}");
        // The sidecar is uploaded beside the origin under origin + ".json".
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(file)!, ".config", "coat.glb.json"), "{\"garment\":\"coat\"}");
        const string camera = "storage/c1a00000-0000-4000-8000-000000000001/0c000000-0000-4000-8000-000000000001/1/front.vcampos";

        var sent = await s.Client.PostAsJsonAsync("api/sync/offload/turntable", new
        {
            filePath = file, snapshot = "Front", includeAvatar = false, numberOfImages = 8, webp = true, enableRayTrace = true,
            colorwaysWithParameters = new[]
            {
                new { id = "red", name = "Studio", exposure = 1.0, rotationAngle = 0.0, action = "RENDER" },
                new { id = "blue", name = "Daylight", exposure = 1.4, rotationAngle = 90.0, action = "SKIP" },
            },
            cameraViewTurntable = new { name = "Front", fileSource = camera },
        });
        Assert.Equal(HttpStatusCode.OK, sent.StatusCode);

        var job = (await WaitForAsync(s, "offloadJobs"))[0]!;
        var body = job["body"]!;
        Assert.Equal("render", (string)body["jobName"]!);
        Assert.Equal("3D style render", (string)body["description"]!);
        // enableRayTrace puts the job on ray_trace. Without it the queue is "default".
        Assert.Equal("ray_trace", (string)body["queue"]!);
        Assert.Equal("EU", (string)body["environment"]!);
        var p = Params(job);
        Assert.Equal(CompanyId, (string)p["CompanyId"]!);
        Assert.Equal("fall", (string)p["season"]!);
        Assert.Equal("Front", (string)p["snapshot"]!);
        // Only the colorway whose action is RENDER is listed; the SKIP one is dropped.
        Assert.Equal("red", (string)p["colorways"]!);
        // Params carry booleans as strings.
        Assert.Equal("true", (string)p["webp"]!);
        Assert.Equal("Front", (string)p["cameraViewTurntable"]!);
        Assert.Equal($"{s.StandInUrl}/env/EU/api/acme/style/RenderVstitcherCallback?notify=true&failOnError=true", (string)p["Callback"]!);

        // fileBW and the camera view file travel as input files under the md5 of their storage path
        var inputFiles = body["inputFiles"]!.AsObject();
        var origin = inputFiles[(string)p["fileBW"]!]!.GetValue<string>();
        Assert.StartsWith($"storage/{CompanyId}/", origin);
        // fileBW is the MD5 of the origin path plus the file's own extension.
        Assert.Equal(Md5(origin) + ".glb", (string)p["fileBW"]!);
        Assert.Equal(camera, (string)inputFiles[Md5(camera) + ".vcampos"]!);
        Assert.True(IsStored(s, origin));
        Assert.Equal("{\"garment\":\"coat\"}", Encoding.UTF8.GetString(Stored(s, origin + ".json")));
    }

    [Fact]
    public async Task OffloadTechpack_GetFormAndMetafilesSendTheTechpackJob()
    {
        await using var s = await StartAsync();
        var file = StyleFile(s, additionalMeta: "{\"season\":\"fall\"}");

        // the older GET form, file in its 3D development folder
        Assert.Equal(HttpStatusCode.OK, (await s.Client.GetAsync($"api/sync/offload/techpack?f={Uri.EscapeDataString(file)}")).StatusCode);
        var job = (await WaitForAsync(s, "offloadJobs"))[0]!;
        Assert.Equal("techpack", (string)job["body"]!["jobName"]!);
        var p = Params(job);
        var origin = (string)p["Origin"]!;
        // The techpack input is keyed by the file's own name, not by an MD5.
        Assert.Equal(origin, (string)job["body"]!["inputFiles"]!["coat.glb"]!);
        Assert.Equal("coat.glb", (string)p["bwFile"]!);
        Assert.Equal(HeaderId, (string)p["HeaderId"]!);
        // Fields from additional.meta, here season, are appended to the callback after c.
        Assert.Equal($"{s.StandInUrl}/env/EU/api/acme/style/MetadataImageUploadCallback?headerId={HeaderId}&notify=true&c={CompanyId}&season=fall", (string)p["techpackCallback"]!);
        Assert.True(IsStored(s, origin));

        // metafiles: a file anywhere is treated as 3D development, header id from inputjson
        var anyFile = Path.Combine(s.Home, "dev.glb");
        MakeGlb(anyFile);
        var sent = await s.Client.PostAsJsonAsync("api/sync/offload/techpack", new
        {
            filePath = anyFile,
            metafiles = new { metadata = new { line = "core" }, inputjson = new { headerId = HeaderId + "_dev" } },
        });
        Assert.Equal(HttpStatusCode.OK, sent.StatusCode);
        p = Params((await WaitForAsync(s, "offloadJobs", 2))[1]!);
        Assert.Equal("dev.glb", (string)p["bwFile"]!);
        Assert.EndsWith($"?headerId={HeaderId}&notify=true&c={CompanyId}&line=core", (string)p["techpackCallback"]!);

        // an unknown job
        Assert.Equal(HttpStatusCode.NotFound, (await s.Client.GetAsync($"api/sync/offload/cutting?f={Uri.EscapeDataString(file)}")).StatusCode);
    }

    [Fact]
    public async Task OffloadUniversalTurntable_UsesTheCallbackOfOptionsJson()
    {
        await using var s = await StartAsync();
        var basePath = Work(s, "Syncs", "Look_1700000000");
        Directory.CreateDirectory(Path.Combine(basePath, ".config"));
        // The custom callback path is taken relative to the company's API root.
        File.WriteAllText(Path.Combine(basePath, ".config", "options.json"), "{\"Name\":\"Look\",\"Custom\":{\"HeadlessTurntableCallback\":\"Style/HeadlessTurntable?look=1\"}}");
        var file = Path.Combine(basePath, "Files", "look.glb");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        MakeGlb(file);
        var wizard = new { filePath = file, snapshot = "Side", includeAvatar = true, numberOfImages = 4, colorways = new[] { "a", "b" } };

        // A file under Syncs offers turntable only, so techpack gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await s.Client.PostAsJsonAsync("api/sync/offload/techpack", wizard)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await s.Client.PostAsJsonAsync("api/sync/offload/turntable", wizard)).StatusCode);

        var job = (await WaitForAsync(s, "offloadJobs"))[0]!;
        Assert.Equal("default", (string)job["body"]!["queue"]!);
        var p = Params(job);
        Assert.Equal($"{s.StandInUrl}/env/EU/api/acme/Style/HeadlessTurntable?look=1", (string)p["Callback"]!);
        // A plain colorway list is joined with commas.
        Assert.Equal("a,b", (string)p["colorways"]!);
        Assert.Equal("Side", (string)p["snapshot"]!);
        Assert.True(IsStored(s, (string)job["body"]!["inputFiles"]![(string)p["fileBW"]!]!));
    }

    [Fact]
    public async Task LocalRender_CompressesTexturesAnimatesFramesUploadsAndCallsHeadless()
    {
        await using var s = await StartAsync();
        var file = StyleFile(s, inputJson: "{\"season\":\"fall\"}");
        var output = Path.Combine(s.Home, "render", "out");
        // Frames in _convert_webpa_turntable become turntable.webp and are not uploaded
        // themselves.
        var frames = Directory.CreateDirectory(Path.Combine(output, "_convert_webpa_turntable")).FullName;
        MakeGlb(Path.Combine(output, "coat.glb"));
        for (var i = 0; i < 3; i++)
        {
            // The red shades 0, 80 and 160 make each frame different.
            using var frame = new MagickImage(new MagickColor((byte)(80 * i), 0, 0), 8, 8);
            frame.Write(Path.Combine(frames, $"{i}.png"), MagickFormat.Png);
        }

        var sent = await s.Client.PostAsJsonAsync("api/sync/localrender", new
        {
            path = output,
            wizard = new { filePath = file, snapshot = "Front", includeAvatar = false, numberOfImages = 3, colorways = new[] { "red" } },
        });
        Assert.Equal(HttpStatusCode.OK, sent.StatusCode);

        var models = (await WaitForAsync(s, "headlessJobs"))[0]!["models"]!;
        Assert.Equal("render", (string)models["jobName"]!);
        Assert.Equal("3D style render", (string)models["jobDescription"]!);
        var location = (string)models["location"]!;
        // The location ends in a slash, so file names are appended to it directly.
        Assert.Matches("^tmp/headless/[0-9]+/$", location);

        // The GLB's JSON chunk is text, so reading it as UTF-8 is enough to search it.
        var glb = Encoding.UTF8.GetString(Stored(s, location + "coat.glb"));
        Assert.Contains("EXT_texture_webp", glb);
        Assert.Contains("image/webp", glb);
        Assert.DoesNotContain("image/png", glb);
        var webp = Stored(s, location + "turntable.webp");
        // A WebP file starts with a RIFF container header.
        Assert.Equal("RIFF", Encoding.ASCII.GetString(webp, 0, 4));
        using (var animation = new MagickImageCollection(webp)) Assert.Equal(3, animation.Count);
        var p = JsonNode.Parse(Stored(s, location + "params.json"))!;
        Assert.Equal("fall", (string)p["season"]!);
        Assert.Equal("red", (string)p["colorways"]!);
        lock (s.Store.Gate) Assert.DoesNotContain(s.Store.Files.Keys, k => k.Contains("_convert_webpa_"));

        // The output folder is deleted after upload, so the test waits up to 10 s for it to go.
        for (var i = 0; i < 100 && Directory.Exists(output); i++) await Task.Delay(100);
        Assert.False(Directory.Exists(output));
    }
}
