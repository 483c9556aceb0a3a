/*
 * Accepts a posted message on the msg route, hands its body to the named-pipe helper and then logs
 * the message's separate log text. Each controller instance builds its own Settings from
 * configuration, with a user whose id is the empty Guid string.
 */
using DraraRa.Service.Model;
using DraraRa.Service.Services;
using DraraRa.Service.Services.Communication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace DraraRa.Service.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class NotificationController : ControllerBase
    {
        private readonly IConfiguration configuration;
        private readonly ILogger<Program> _logger;

        private readonly Services.Settings companySettings;
        private string userId
        {
            get
            {
                return companySettings.Get("currentUserId") ?? Guid.Empty.ToString();
            }
        }
        public NotificationController(IConfiguration configuration, ILogger<Program> logger)
        {
            this.configuration = configuration;
            this._logger = logger;
            companySettings = new Services.Settings(configuration) { user = new User() { Id = Guid.Empty.ToString() } };
        }

        [HttpPost("msg")]
        public ActionResult GetSettings([FromBody] Message msg)
        {
            NamedPipes.SendMessage(msg.body);
            // Carriage returns and line feeds become spaces so that a posted log text stays on one
            // log line. A missing logMessage passes null to the logger.
            _logger.LogInformation("{LogMessage}", msg.logMessage?.Replace("\r", " ").Replace("\n", " "));

            return Ok();
        }

        public class Message
        {
            public string body { get; set; }
            public string logMessage { get; set; }

        }
    }
}
