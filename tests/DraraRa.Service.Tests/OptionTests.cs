using System.Runtime.InteropServices;

namespace DraraRa.Service.Tests;

public class OptionTests
{
    [Fact]
    public void EditConfig_AddsDirectoriesAndOpensSettingsFile()
    {
        using var service = new ServiceProcess();
        Assert.Equal(0, service.Run("--editconfig"));

        var settingsFile = Path.Combine(service.AppData, ".config", "settings.json");
        Assert.Equal(settingsFile, service.Opened());
        var settings = File.ReadAllText(settingsFile);
        Assert.Contains($"\"WorkingDirectory\": \"{Path.Combine(service.Home, "Documents", "DraraRa")}\"", settings);
        Assert.Contains("\"TempDirectory\"", settings);
    }

    [Fact]
    public void EditConfig_LeavesAnInvalidSettingsFileAlone()
    {
        using var service = new ServiceProcess();
        var settingsFile = Path.Combine(service.AppData, ".config", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settingsFile)!);
        File.WriteAllText(settingsFile, "{ not json");

        Assert.Equal(0, service.Run("--editconfig"));
        Assert.Equal(settingsFile, service.Opened());
        Assert.Equal("{ not json", File.ReadAllText(settingsFile));
    }

    [Fact]
    public void Logs_OpensLogsFolder()
    {
        using var service = new ServiceProcess();
        Assert.Equal(0, service.Run("--logs"));
        Assert.Equal(Path.Combine(service.AppData, ".logs"), service.Opened());
    }

    [Fact]
    public void Login_OpensAuthorizePage()
    {
        using var service = new ServiceProcess();
        Assert.Equal(0, service.Run("--login"));
        Assert.Matches("^https://auth\\.example/ids/connect/authorize\\?client_id=YOUR_CLIENT_ID&redirect_uri=https://127\\.0\\.0\\.1:55862/Auth/Callback&response_type=code&scope=openid\\+profile\\+email\\+roles\\+offline_access\\+DraraRaPublicApi&state=[0-9A-F]{32}$", service.Opened());
    }

    [Fact]
    public void Logout_OpensLocalLogout()
    {
        using var service = new ServiceProcess();
        Assert.Equal(0, service.Run("--logout"));
        Assert.Equal("https://127.0.0.1:55862/Logout", service.Opened());
    }

    [Fact]
    public void DownloadUpdate_OpensInstallerUrlOfThisMachine()
    {
        using var service = new ServiceProcess();
        Assert.Equal(0, service.Run("--downloadupdate"));
        var architecture = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";
        Assert.Equal($"https://updates.example/PROD/linux/{architecture}", service.Opened());
    }

    [Fact]
    public void Reset_DeletesAppData()
    {
        using var service = new ServiceProcess();
        Directory.CreateDirectory(Path.Combine(service.AppData, ".config"));
        File.WriteAllText(Path.Combine(service.AppData, ".config", "settings.json"), "{}");

        Assert.Equal(0, service.Run("--reset"));
        Assert.False(Directory.Exists(service.AppData));
    }

    [Fact]
    public void Diagnostics_WritesReportWithHostAndFileSystemSections()
    {
        using var service = new ServiceProcess();
        Assert.Equal(0, service.Run("--diagnostics", "--no-listing"));

        var report = Directory.GetFiles(Path.Combine(service.AppData, ".logs"), "diagnostics-*.txt").Single();
        var text = File.ReadAllText(report);
        Assert.Contains("== 0. Host and runtime ==", text);
        Assert.Contains("== 1. Filesystem and local resources ==", text);
        Assert.Contains("[PASS] Write access - config directory", text);
        Assert.DoesNotContain("Working directory listing", text);
        // The diagnostics switch never reaches the service: no settings.json is made.
        Assert.False(File.Exists(Path.Combine(service.AppData, ".config", "settings.json")));
    }
}
