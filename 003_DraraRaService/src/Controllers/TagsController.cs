using System.Collections.Generic;
using System.Linq;
using DraraRa.Service.Helpers;
using DraraRa.Service.Model.Pagination;
using DraraRa.Service.Model.SyncFiles;
using DraraRa.Service.Tasks;
using Microsoft.AspNetCore.Mvc;
using DraraRa.Service.Services;

namespace DraraRa.Service.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class TagsController : ControllerBase
    {

        [HttpGet("List")]
        public ActionResult<IEnumerable<Tag>> List()
        {
            var company = SettingsService.companyName;
            var comparer = new TagClassComparer();
            lock (PersistentDBContext.Lock)
            {
                using var context = new PersistentDBContext();
                return context.Tags.Where(_=>_.Company == company).ToList().Distinct(comparer).OrderBy(tag=>tag.TagName).ToList();
            }
        }


        class TagClassComparer : EqualityComparer<Tag>
        {
            public override bool Equals(Tag tagA, Tag tagB)
            {
                return tagA.TagName == tagB.TagName;
            }

            public override int GetHashCode(Tag obj)
            {
                return obj?.TagName.GetHashCode() ?? 0;
            }
        }

        [HttpGet("{tag}")]
        [ActionName("Delete")]
        public IActionResult Delete(string tag)
        {
            BgJob.dlClient.Enqueue<SyncMaterials>(_ => _.DeleteTagFiles(tag));
            return Ok();
        }
    }
    }
