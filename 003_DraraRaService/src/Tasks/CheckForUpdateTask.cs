/*
 * Opens installer download links and checks a remote version manifest against the running build,
 * sending a message over a named pipe when a newer release exists. Both methods read
 * "BaseUpdateUrl" from configuration, ask OSHelper for the installer OS and use the fixed PROD
 * channel. OpenUpdateUrl opens a browser at base/env/os/architecture, while
 * CheckForUpdateAndNotify fetches base/PROD/os/version.json. Each method quietly does nothing when
 * a required value is empty.
 */
using DraraRa.Service.Helpers;
using DraraRa.Service.Model.Communication;
using DraraRa.Service.Services.Communication;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace DraraRa.Service.Tasks
{
    public class CheckForUpdateTask
    {
        private IConfiguration _configuration;

        public CheckForUpdateTask(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public void OpenUpdateUrl()
        {
            string[] currentVersion = Program.Version.Split('-');
            string env = "PROD";
            string? baseUpdateUrl = _configuration.GetValue<string>("BaseUpdateUrl");
            (string os, string architecture) = OSHelper.GetInstallerVars();

            if (!string.IsNullOrEmpty(baseUpdateUrl) && !string.IsNullOrEmpty(env) && !string.IsNullOrEmpty(os))
            {
                OSHelper.OpenUrlInBrowser($"{baseUpdateUrl}/{env}/{os}/{architecture}");
            }
        }

        public async Task CheckForUpdateAndNotify()
        {
            string[] currentVersion = Program.Version.Split('-');
            // The running version is split on hyphens and must have exactly two parts, so
            // "1.4.0-123" gives "123", while a version with no hyphen, or more than one, skips the
            // whole check.
            string? currentWixVersion = currentVersion.Count() == 2 ? currentVersion[1] : null;
            string? baseUpdateUrl = _configuration.GetValue<string>("BaseUpdateUrl");
            (string os, _) = OSHelper.GetInstallerVars();
            if (!string.IsNullOrEmpty(baseUpdateUrl) && !string.IsNullOrEmpty(currentWixVersion) && !string.IsNullOrEmpty(os))
            {
                using (var client = new HttpClient())
                {
                    using (HttpResponseMessage response = await client.GetAsync(baseUpdateUrl + "/PROD/" + os + "/version.json"))
                    {
                        // Any status other than 200 ends the check without notifying.
                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {

                            using (HttpContent content = response.Content)
                            {
                                string versionData = await content.ReadAsStringAsync();
                                dynamic? latestVersion = JsonConvert.DeserializeObject(versionData);
                                // Only the part before the hyphen is parsed as the comparable
                                // version.
                                Version currentVersionObj = new Version(currentVersion[0]);
                                // The manifest must hold a top-level "version" field.
                                Version latestVersionObj = new Version(latestVersion.version.ToString());
                                // Only major and minor are compared: current 1.4.0 against latest
                                // 1.4.9 stays quiet, against 1.5.0 notifies, and a lower latest
                                // major such as 1.9 against 2.0 does not notify.
                                if (currentVersionObj.Major < latestVersionObj.Major || (currentVersionObj.Major == latestVersionObj.Major && currentVersionObj.Minor < latestVersionObj.Minor))
                                {
                                    NamedPipes.SendMessage(new PipeMessage
                                    {
                                        type = "updateAvailable",
                                        message = "New version of DraraRa sync is available. Would you like to download it now?"
                                    });
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
