using System;
using System.IO;
using System.Collections.Generic;
using DraraRa.Service.Helpers;
using DraraRa.Service.Model.Pagination;
using DraraRa.Service.Model.FileDownload;
using Microsoft.AspNetCore.Mvc;
using RestSharp;
using System.Linq;
using System.Net.Http;
using DraraRa.Service.Services;
using Microsoft.Extensions.Configuration;

namespace DraraRa.Service.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class FilesController : ControllerBase
    {
        private readonly IConfiguration configuration;
        private readonly DownloadDbService service;

        public FilesController(IConfiguration configuration, DownloadDbService service)
        {
            this.configuration = configuration;
            this.service = service;
        }

        /// <summary>
        /// Rebuilt on every access; when currentUserId is unset, this falls back to the Guid.Empty
        /// string, so it is never null.
        /// </summary>
        private string UserId => new Settings(configuration) { user = new Model.User { Id = Guid.Empty.ToString() } }.Get("currentUserId") ?? Guid.Empty.ToString();

        [HttpGet("List")]
        public ActionResult<IEnumerable<MaterialRecord>> List()
        {
            // Read once so every tag lookup below uses the same user.
            var userId = UserId;
            // Tags are fetched with one service call per record, then the list is sorted
            // newest-modified first.
            return service.GetMaterialRecords(userId).Select(x =>
            {
                x.Tags = service.GetTagsByMaterialId(x.Id, userId)
                    .Select(n => n.TagName).ToList();
                return x;
            }).OrderByDescending(x=>x.ModifiedDate).ToList();
        }

        [HttpPost("List")]
        public ActionResult<IEnumerable<MaterialRecord>> List([FromBody] Pagination pagination)
        {
            // Unlike the GET list, this page carries no tags and no sort; Skip and Take apply to
            // the service's own order.
            return service.GetMaterialRecords(UserId)
                .Skip(pagination.Skip)
                .Take(pagination.Take).ToList();
        }

        [HttpGet("ListFiles")]
        public ActionResult<IEnumerable<FilePath>> ListFiles(String preffix)
        {
            var list = new List<FilePath>();

            var path = Path.Join(@"C:\", preffix);
            var info = new DirectoryInfo(path);
            // Directories are listed before files.
            var directories = info.GetDirectories();
            foreach (var directory in directories)
                {
                    // The path is the prefix joined directly to the name with no separator added;
                    // ids are new on every call, so they cannot identify an entry across requests.
                    list.Add(new FilePath() { path = preffix + directory.Name, id = Guid.NewGuid().ToString(),type="DIRECTORY" });
                }

            var files = info.GetFiles();
            foreach (var file in files)
            {
                list.Add(new FilePath() {  path = preffix + file.Name, id = Guid.NewGuid().ToString(),type="FILE" });
            }

            return list.ToList();
        }

        [HttpGet("{id}")]
        [ActionName("Delete")]
        public void Delete(int id)
        {
            throw new NotImplementedException("Not Implemented");
        }

        public class FilePath
        {
            public string path { get; set; }
            public string id { get; set; }
            public string type { get; set; }
        }

    }
    }
