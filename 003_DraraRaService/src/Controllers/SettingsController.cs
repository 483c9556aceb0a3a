/*
 * Returns two configuration values as JSON from the GetSettings route: whether ray tracing is
 * enabled and which temporary directory to use.
 */
using DraraRa.Service.Model;
using DraraRa.Service.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace DraraRa.Service.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class SettingsController : ControllerBase
    {
        private readonly IConfiguration configuration;

        private readonly Services.Settings companySettings;
        private string userId
        {
            get
            {
                return companySettings.Get("currentUserId") ?? Guid.Empty.ToString();
            }
        }
        public SettingsController(IConfiguration configuration)
        {
            this.configuration = configuration;
            companySettings = new Services.Settings(configuration) { user = new User() { Id = Guid.Empty.ToString() } };
        }
        [HttpGet("GetSettings")]
        public ActionResult GetSettings()
        {
            // Each key is read only when its section exists. A missing EnableRayTrace gives false
            // and a missing TempDirectory gives null, so the JSON still carries both properties.
            bool vRayEnabled = this.configuration.GetSection("EnableRayTrace").Exists() ? this.configuration.GetValue<bool>("EnableRayTrace") : false;
            string imageMagicTempDirectory = this.configuration.GetSection("TempDirectory").Exists() ? this.configuration.GetValue<string>("TempDirectory") : null;

            return new JsonResult(new { vRayEnabled, imageMagicTempDirectory });
        }
    }
}
