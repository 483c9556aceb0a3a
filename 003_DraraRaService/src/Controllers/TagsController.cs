using System.Collections.Generic;
using System.Linq;
using DraraRa.Service.Helpers;
using DraraRa.Service.Model.Pagination;
using DraraRa.Service.Model.FileDownload;
using DraraRa.Service.Tasks;
using Microsoft.AspNetCore.Mvc;
using DraraRa.Service.Services;
using Hangfire;
using Microsoft.Extensions.Configuration;

namespace DraraRa.Service.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class TagsController : ControllerBase
    {
        private readonly IConfiguration configuration;
        private readonly DownloadDbService service;

        public TagsController(IConfiguration configuration, DownloadDbService service)
        {
            this.configuration = configuration;
            this.service = service;
        }

        private string UserId => new Settings(configuration) { user = new Model.User { Id = Guid.Empty.ToString() } }.Get("currentUserId") ?? Guid.Empty.ToString();

        [HttpGet("List")]
        public ActionResult<IEnumerable<Tag>> List()
        {
            var company = configuration.GetValue<string>("CompanyDomain");
            var comparer = new TagClassComparer();
            // Several tags can share a name, so duplicates are dropped by name before the
            // alphabetical sort.
            return service.GetTags(UserId, company).Distinct(comparer).OrderBy(tag=>tag.TagName).ToList();
        }


        /// <summary>
        /// Equality is by TagName only; Distinct keeps the first tag seen for each name.
        /// </summary>
        class TagClassComparer : EqualityComparer<Tag>
        {
            public override bool Equals(Tag tagA, Tag tagB)
            {
                return tagA.TagName == tagB.TagName;
            }

            public override int GetHashCode(Tag obj)
            {
                // A null tag hashes to 0.
                return obj?.TagName.GetHashCode() ?? 0;
            }
        }

        [HttpDelete("{tag}")]
        [ActionName("Delete")]
        public IActionResult Delete(string tag)
        {
            // Deletion runs later as a Hangfire job, so Ok only means the job was queued; UserId
            // is evaluated now and stored with the job.
            BackgroundJob.Enqueue<Sync3DMaterials>(_ => _.DeleteTagFiles(UserId, tag));
            return Ok();
        }
    }
    }
