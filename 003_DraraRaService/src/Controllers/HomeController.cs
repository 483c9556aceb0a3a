/*
 * Serves a plain status text at the root and an error view. The class requires an authorized user,
 * but Index opts out so it answers without credentials.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System.Diagnostics;
using DraraRa.Service.Model;

namespace DraraRa.Service.Controllers
{
    [Authorize]
    public class HomeController : Controller
    {
        private readonly IConfiguration configuration;

        public HomeController(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        [AllowAnonymous]
        public IActionResult Index()
        {
            return Content("DraraRa Sync Client is running...", "text/html");
        }

        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error()
        {
            // Uses the current Activity id when tracing is active and otherwise the request's
            // trace identifier, so the error view can show an id either way.
            return View(new ErrorViewModel
            {
                RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier
            });
        }
    }
}
