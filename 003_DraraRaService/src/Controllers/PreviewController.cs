using DraraRa.Service.Helpers;
using DraraRa.Service.Services;
using Microsoft.AspNetCore.Mvc;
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

        public PreviewController(Settings settings)
        {
            this.settings = settings;
        }

        [Route("{id}")]
        public IActionResult Index(string id)
        {
          return this.PhysicalFile(Path.Combine(settings.WorkDir,id,"preview.jpg"), "image/jpeg");
        }
    }

}
