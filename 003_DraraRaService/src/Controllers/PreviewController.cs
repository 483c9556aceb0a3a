using DraraRa.Service.Helpers;
using DraraRa.Service.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.IO;
using System.Web;

namespace DraraRa.Service.Controllers
{
    [Route("[controller]")]
    public class PreviewController : Controller
    {
        private readonly Settings settings;
        private readonly IConfiguration configuration;

        public PreviewController(Settings settings, IConfiguration configuration)
        {
            this.settings = settings;
            this.configuration = configuration;
        }

        [Route("{id}")]
        public IActionResult Index(string id)
        {
          // Serves WorkDir/CompanyDomain/{id}/preview.jpg; PhysicalFile needs an absolute path, so
          // WorkDir must be rooted.
          return this.PhysicalFile(Path.Combine(settings.WorkDir,configuration.GetValue<string>("CompanyDomain"),id,"preview.jpg"), "image/jpeg");
        }
    }

}
