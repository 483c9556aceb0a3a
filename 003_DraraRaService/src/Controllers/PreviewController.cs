using DraraRa.Service.Helpers;
using DraraRa.Service.Model.Instruction;
using DraraRa.Service.Model.Sockets;
using DraraRa.Service.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.IO;
using System.Web;
using static DraraRa.Service.Services.ConfigurationSettings;

namespace DraraRa.Service.Controllers
{
    [Route("[controller]")]
    public class PreviewController : Controller
    {
        [Route("{id}")]
        public IActionResult Index(string id)
        {
          return this.PhysicalFile(Path.Combine(SettingsService.WorkDir,id,"preview.jpg"), "image/jpeg");
        }
    }

}
