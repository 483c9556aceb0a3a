/*
 * Downloads the Swagger document of the service at the configured PAPIUrl, rewrites it and returns
 * it as text. Index empties the security sections, retitles the document and points host and
 * schemes at the incoming request. It then moves company-scoped routes under papi and drops each
 * operation's company parameter. Rename performs the route change by replacing a JSON property
 * with a new one that holds the same value, because a JProperty's name cannot be changed in place.
 * Parameter and Schema give the shape of a Swagger parameter entry.
 */
using DraraRa.Service.Model;
using DraraRa.Service.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http.Json;

namespace DraraRa.Service.Controllers
{
    public class Parameter
    {
        public string? @in { get; set; }
        public string? name { get; set; }
        public Schema? schema { get; set; }
        public string? @default { get; set; }
    }

    public class Schema
    {
        public string? type { get; set; }
        public string? format { get; set; }
        public string? @required { get; set; }
    }

    [Route("api/[controller]")]
    [Route("[controller]")]
    [ApiController]
    public class PublicAPIController : ControllerBase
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

        private readonly HttpClient _client;

        public PublicAPIController(IConfiguration configuration)
        {
            this.configuration = configuration;
            companySettings = new Services.Settings(configuration) { user = new User() { Id = Guid.Empty.ToString() } };
            // Redirects are not followed, so a 3xx answer from the upstream reaches
            // EnsureSuccessStatusCode and throws.
            _client = new HttpClient(new HttpClientHandler() { AllowAutoRedirect = false });
        }

        [HttpGet]
        public async Task<IActionResult> Index()
        {
            // TrimEnd makes a base URL that ends in a slash still produce a single slash before
            // swagger.
            HttpResponseMessage response = await _client.GetAsync($"{companySettings.PAPIUrl.TrimEnd('/')}/swagger/v1/swagger.json");
            response.EnsureSuccessStatusCode();
            string json = await response.Content.ReadAsStringAsync();

            // Parse JSON and modify swagger
            JObject swagger = JObject.Parse(json);

            // Remove security section
            swagger["security"] = new JObject();

            // Remove options from security schemes
            swagger["components"]["securitySchemes"] = new JObject();

            // Rename a few other elements 
            swagger["info"]["title"] = "DraraRa Sync Public API";
            // Host and schemes come from the current request, so clients of the returned document
            // address this service rather than the upstream one.
            swagger["host"] = Request.Host.ToString();
            var schemes = new List<string> { Request.Scheme };
            swagger["schemes"] = JToken.FromObject(schemes);

            // Remove company route paramater by first converting all routes containing "api/{company}/" to "/papi"
            JToken paths = swagger["paths"];

            // ToList snapshots the properties first, because Rename replaces each one inside the
            // collection being looped over. For example, /api/{company}/orders becomes
            // /papi/orders.
            foreach (JProperty path in paths.Children().ToList())
            {
                Rename(path, path.Name.Replace("api/{company}/", "papi/"));
            }

            // Iterate over each path and remove route parameter "company"
            foreach (var path in paths.Children())
            {
                try
                {
                    // Descends from the path property to its value, then to the operation
                    // properties and their objects, and finally takes each operation's parameters
                    // value.
                    var _params = path.Children().Children().Children()["parameters"];
                    // Each operation of the path (get, post, ...) has its own parameter list.
                    foreach (var allParams in _params.Select(p => p.Value<JArray>()).ToList())
                    for (int i = 0; i < allParams.Count; i++)
                    {
                        var name = allParams[i]["name"].Value<string>();
                        if (name == "company")
                        {
                            // Only the first company entry per operation is removed. The break
                            // leaves the loop right after RemoveAt, so no shifted index is read.
                            allParams.RemoveAt(i);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {

                }
            }
            return Ok(swagger.ToString());
        }

        private static void Rename(JToken token, string newName)
        {
            if (token == null)
            {
                throw new ArgumentNullException("token", "Cannot rename a null token");
            }

            JProperty property;

            // Make sure we are operating on a JProperty
            // as we can not rename JValues directly
            if (token.Type == JTokenType.Property)
            {
                if (token.Parent == null)
                {
                    throw new InvalidOperationException("Cannot rename a property with no parent");
                }

                property = (JProperty)token;
            }
            else
            {
                if (token.Parent == null || token.Parent.Type != JTokenType.Property)
                {
                    throw new InvalidOperationException("This token's parent is not a JProperty; cannot rename");
                }

                property = (JProperty)token.Parent;
            }

            var value = property.Value;

            // Setting the value to null detaches the token from the old property, so the new
            // property takes that token as its child. Replace then puts the new property at the
            // old one's position.
            property.Value = null;

            var newProperty = new JProperty(newName, value);

            property.Replace(newProperty);
        }
    }
}
