using System.IO;
using System.Linq;
using DraraRa.Service.Model;
using DraraRa.Service.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DraraRa.Service.Tasks
{
    /// <summary>
    /// Points the service at the environment the current user last worked in: the name that
    /// Sync/GetLastUserLocation returns is written as CurrentEnvironment into settings.json when it
    /// names an entry of Environments.
    /// </summary>
    public class EnvironmentAutoswitch
    {
        private readonly IConfiguration configuration;
        private readonly DraraRaApiService apiService;
        private readonly ILogger<Program> logger;

        public EnvironmentAutoswitch(IConfiguration configuration, DraraRaApiService apiService, ILogger<Program> logger)
        {
            this.configuration = configuration;
            this.apiService = apiService;
            this.logger = logger;
        }

        public void AutoSwitchEnvironment()
        {
            // after a login CompanyDomain has just been written into settings.json: read it before its reload
            (configuration as IConfigurationRoot)?.Reload();
            var currentUserSettings = new Settings(configuration) { user = new User { Id = Guid.Empty.ToString() } };
            var userId = currentUserSettings.Get("currentUserId");
            if (string.IsNullOrEmpty(userId) || userId == Guid.Empty.ToString())
            {
                return;
            }

            var environment = apiService.GetLastUsedCurrentUserEnvironment(userId);
            var known = configuration.GetSection("Environments").GetChildren().Select(e => e.Key).ToList();
            if (!known.Contains(environment) || environment == configuration.GetValue<string>("CurrentEnvironment"))
            {
                logger.LogInformation("Environment auto switch: staying on {current} (last used: {last})", configuration.GetValue<string>("CurrentEnvironment"), environment);
                return;
            }

            var filePath = Path.Combine(Program.appDataPath, ".config", "settings.json");
            var jsonObj = JObject.Parse(File.ReadAllText(filePath), new JsonLoadSettings() { CommentHandling = CommentHandling.Load });
            jsonObj["CurrentEnvironment"] = environment;
            File.WriteAllText(filePath, jsonObj.ToString(Formatting.Indented));
            logger.LogInformation("Environment auto switch: CurrentEnvironment set to {environment}", environment);
        }
    }
}
