using System;
using System.IO;
using System.Collections.Generic;
using DraraRa.Service.Helpers;
using DraraRa.Service.Model.Pagination;
using DraraRa.Service.Model.SyncFiles;
using Microsoft.AspNetCore.Mvc;
using RestSharp;
using System.Linq;
using System.Net.Http;
using DraraRa.Service.Services;

namespace DraraRa.Service.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class FilesController : ControllerBase
    {
        [HttpGet("List")]
        public ActionResult<IEnumerable<SyncFile>> List()
        {
            lock (PersistentDBContext.Lock)
            {
                using var context = new PersistentDBContext();
                return context.Files.ToList().Select(x =>
                {
                    x.Tags = context.Tags.Where(t => t.MaterialId == x.Id)
                        .Select(n => n.TagName).ToList();
                    return x;
                }).OrderByDescending(x=>x.ModifiedDate).ToList();
            }
        }

        [HttpPost("List")]
        public ActionResult<IEnumerable<SyncFile>> List([FromBody] Pagination pagination)
        {
            lock (PersistentDBContext.Lock)
            {
                using var context = new PersistentDBContext();
                return context.Files
                    .Skip(pagination.Skip)
                    .Take(pagination.Take).ToList();
            }
        }

        [HttpGet("ListFiles")]
        public ActionResult<IEnumerable<FilePath>> ListFiles(String preffix)
        {
            var list = new List<FilePath>();

            var path = Path.Join(@"C:\", preffix);
            var info = new DirectoryInfo(path);
            var directories = info.GetDirectories();
            foreach (var directory in directories)
                {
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
