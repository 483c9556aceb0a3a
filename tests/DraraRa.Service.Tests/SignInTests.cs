using System.Data.SQLite;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace DraraRa.Service.Tests;

public class SignInTests
{
    /// <summary>
    /// The token field is null when no refresh token is stored; the logout test relies on this.
    /// </summary>
    private static async Task<string> TokenAsync(LoggedInService s) =>
        (string)JsonNode.Parse(await s.Client.GetStringAsync("api/bw/token"))!["token"];

    private static async Task<JsonArray> RequestsAsync(LoggedInService s, string contains) =>
        JsonNode.Parse(await s.StandInClient.GetStringAsync("test/requests?contains=" + Uri.EscapeDataString(contains)))!.AsArray();

    /// <summary>A value of the service's Settings table in db.sqlite.</summary>
    private static string Stored(LoggedInService s, string userId, string key)
    {
        // BusyTimeout lets this read wait up to 5 s while the running service holds a write lock
        // on the same file.
        using var db = new SQLiteConnection($"Data Source={Path.Combine(s.Service.AppData, ".config", "db.sqlite")};Version=3;BusyTimeout=5000;");
        db.Open();
        using var command = new SQLiteCommand("SELECT Value FROM Settings WHERE UserId = @u AND [Key] = @k", db);
        command.Parameters.AddWithValue("@u", userId);
        command.Parameters.AddWithValue("@k", key);
        // This gives null when there is no row for that user and key. After logout a cleared value
        // reads as "" rather than null.
        return command.ExecuteScalar() as string;
    }

    private static async Task WaitUntilAsync(Func<Task<bool>> condition, string what)
    {
        // The condition is polled up to 120 times, 500 ms apart: about 60 s plus the time the
        // checks take.
        for (var i = 0; !await condition(); i++)
        {
            if (i == 120) throw new TimeoutException(what);
            await Task.Delay(500);
        }
    }

    [Fact]
    public async Task Login_ShowsCanCloseStoresUserWritesCompanyJoinsGroupsAndGivesToken()
    {
        // the fixture runs --login, follows the authorize page on the stand-in and sends its redirect to /Auth/Callback
        await using var s = await LoggedInService.StartAsync();
        Assert.Contains("You can close this window.", s.CallbackBody);
        Assert.Equal(LoggedInService.UserId, Stored(s, Guid.Empty.ToString(), "currentUserId"));
        Assert.NotEmpty(Stored(s, LoggedInService.UserId, "refresh_token"));
        // The exact text is compared, including the inline comment that lists every company of the
        // user. A different JSON formatting fails this test.
        Assert.Contains("\"CompanyDomain\": \"acme\"/* Available Companies: acme, acme-outlet */", File.ReadAllText(s.SettingsFile));
        Assert.Contains(LoggedInService.UserId, await s.HubGroupsAsync());
        // The hub adds the client to two groups: the bare user id and the Sync-Client-prefixed
        // one.
        Assert.Contains($"Sync-Client-{LoggedInService.UserId}", await s.HubGroupsAsync());

        // the stored refresh token of the stored current user gives an access token the cloud accepts
        var token = await TokenAsync(s);
        using var request = new HttpRequestMessage(HttpMethod.Get, "ids/connect/userinfo") { Headers = { { "Authorization", "Bearer " + token } } };
        var userInfo = JsonNode.Parse(await (await s.StandInClient.SendAsync(request)).Content.ReadAsStringAsync())!;
        Assert.Equal(LoggedInService.UserId, (string)userInfo["userinfo"]!["id"]);

        // the service itself accepts it as bearer token (validated against the identity server's keys)
        Assert.Equal(HttpStatusCode.Unauthorized, (await s.Client.GetAsync("Home/Error")).StatusCode);
        using var error = new HttpRequestMessage(HttpMethod.Get, "Home/Error") { Headers = { { "Authorization", "Bearer " + token } } };
        Assert.Equal(HttpStatusCode.OK, (await s.Client.SendAsync(error)).StatusCode);
    }

    [Fact]
    public async Task NotLoggedIn_CallbackWithoutValidCodeIsForbiddenAndLogoutIsEmpty()
    {
        await using var s = await LoggedInService.StartAsync(login: false);
        // A state with no code is refused before any call to the identity server.
        Assert.Equal(HttpStatusCode.Forbidden, (await s.Client.GetAsync("Auth/Callback?state=x")).StatusCode);
        // --login's authorize URL carries the state the callback expects; a valid code sent back with another state is refused
        Assert.Equal(0, s.Service.Run("--login"));
        var authorize = s.Service.Opened();
        var state = System.Web.HttpUtility.ParseQueryString(new Uri(authorize).Query)["state"];
        using var forged = await s.StandInClient.GetAsync(authorize.Replace("state=" + state, "state=forged"));
        Assert.Equal(HttpStatusCode.Forbidden, (await s.Client.GetAsync(forged.Headers.Location)).StatusCode);
        Assert.Null(Stored(s, Guid.Empty.ToString(), "currentUserId"));
        // a code the identity server does not know: no token, 403 with an error text
        using var unknown = await s.Client.GetAsync($"Auth/Callback?code=unknown&state={state}");
        Assert.Equal(HttpStatusCode.Forbidden, unknown.StatusCode);
        Assert.Contains("Error happened during authorization", await unknown.Content.ReadAsStringAsync());
        using var logout = await s.Client.GetAsync("Logout");
        Assert.Equal(HttpStatusCode.OK, logout.StatusCode);
        // With nobody signed in, Logout answers 200 with an empty body instead of a redirect.
        Assert.Equal("", await logout.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Logout_ClearsTokenAndRedirectsToIdentityServerLogout()
    {
        await using var s = await LoggedInService.StartAsync();
        Assert.Equal(0, s.Service.Run("--logout"));
        var logout = s.Service.Opened();
        // --logout opens the service's own https Logout route. That route then clears the token
        // and redirects to the issuer.
        Assert.Equal("https://127.0.0.1:55862/Logout", logout);

        using var response = await s.Client.GetAsync(logout);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal(s.Store.Issuer + "/logout", response.Headers.Location!.ToString());
        // The refresh token is overwritten with "" rather than deleted. The current user id is
        // kept.
        Assert.Equal("", Stored(s, LoggedInService.UserId, "refresh_token"));
        Assert.Equal(LoggedInService.UserId, Stored(s, Guid.Empty.ToString(), "currentUserId"));
        Assert.Null(await TokenAsync(s));
    }

    [Fact]
    public async Task EnvironmentAutoswitch_AfterLogin_SwitchesToLastUserLocation()
    {
        await using var s = await LoggedInService.StartAsync(s => s.StandInClient.PostAsJsonAsync($"test/users/{LoggedInService.UserId}", new { environment = "US" }));
        // The switch runs in the background, so the settings file is polled until it changes.
        await WaitUntilAsync(() => Task.FromResult((string)s.ReadSettings()["CurrentEnvironment"] == "US"), "CurrentEnvironment US");
        // also registered to run hourly
        Assert.Contains("EnvironmentAutoSwitch", await s.Client.GetStringAsync("jobs/recurring"));
    }

    [Theory]
    [InlineData("1.1.0", true)]
    [InlineData("1.0.9", false)]
    public async Task CheckForUpdate_SendsUpdateAvailableOnlyForNewerMinorVersion(string feedVersion, bool expected)
    {
        // The feed version is set before the service starts, and no login is needed for the update
        // check.
        await using var s = await LoggedInService.StartAsync(s => s.StandInClient.PutAsJsonAsync("test/updates/linux", new { version = feedVersion }), login: false);
        await WaitUntilAsync(async () => (await RequestsAsync(s, "/updates/PROD/linux/version.json")).Count > 0, "the update check");
        // After the feed request is seen, the second gives the check time to push its message. The
        // marker notification then lands after any updateAvailable message: second if an update
        // was announced, first otherwise.
        await Task.Delay(1000);
        (await s.Client.PostAsJsonAsync("api/Notification/msg", new { body = "after the check", logMessage = "test" })).EnsureSuccessStatusCode();

        var first = await s.ReadMessageAsync();
        Assert.Equal(expected, first.Contains("\"type\":\"updateAvailable\""));
        if (expected) Assert.Contains("after the check", await s.ReadMessageAsync());
        else Assert.Contains("after the check", first);
    }

    [Fact]
    public async Task Papi_IsPassedOnWithTheUsersTokenAndRetriedOnceOn401()
    {
        await using var s = await LoggedInService.StartAsync();
        Assert.Equal("{\"environment\":\"EU\"}", await s.Client.GetStringAsync("papi/Sync/GetLastUserLocation"));

        // revoked access tokens: the cached one gets 401, the retry with a new token goes through, body included
        (await s.StandInClient.PostAsJsonAsync("test/tokens/revoke", new { access = true })).EnsureSuccessStatusCode();
        var lights = new[] { new { name = "Key", exposure = 1.5, rotationAngle = 90 } };
        using var post = await s.Client.PostAsJsonAsync("papi/Sync/SyncRender3DLights?x=1", lights);
        Assert.Equal(HttpStatusCode.OK, post.StatusCode);

        var sent = await RequestsAsync(s, "/env/EU/api/acme/Sync/SyncRender3DLights");
        // Exactly two upstream calls are made: the 401 with the old token and a single retry with
        // a new one.
        Assert.Equal(new[] { 401, 200 }, sent.Select(r => (int)r!["status"]!));
        // The retry keeps the original query string.
        Assert.Equal("?x=1", (string)sent[1]!["query"]);
        Assert.Equal(LoggedInService.UserId, (string)sent[1]!["userId"]);
        // Reading the lights back shows the request body was sent again on the retry, not only the
        // headers.
        Assert.Equal("Key", (string)JsonNode.Parse(await s.Client.GetStringAsync("papi/Sync/GetCompany3DLights"))![0]!["name"]);
    }

    [Fact]
    public async Task PublicApi_RewritesCloudSwaggerAndDocsShowsIt()
    {
        await using var s = await LoggedInService.StartAsync();
        var swagger = JsonNode.Parse(await s.Client.GetStringAsync("publicapi"))!;
        Assert.Equal("DraraRa Sync Public API", (string)swagger["info"]!["title"]);
        // Both routes serve the same rewritten document.
        Assert.Equal(swagger.ToJsonString(), JsonNode.Parse(await s.Client.GetStringAsync("api/PublicAPI"))!.ToJsonString());
        // The cloud's security schemes are removed and the {company} route parameter is dropped
        // from every path. The service fills in the company itself.
        Assert.Empty(swagger["components"]!["securitySchemes"]!.AsObject());
        var paths = swagger["paths"]!.AsObject();
        Assert.Contains("/papi/Sync/GetLastUserLocation", paths.Select(p => p.Key));
        Assert.DoesNotContain(paths, p => p.Key.Contains("{company}"));
        Assert.DoesNotContain("\"company\"", paths.ToJsonString());

        Assert.Contains("swagger-ui", await s.Client.GetStringAsync("docs/index.html"));
        Assert.Contains("{\"url\":\"/publicapi\",\"name\":\"PAPI\"}", await s.Client.GetStringAsync("docs/index.js"));
    }
}
