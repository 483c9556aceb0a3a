/*
 * Serves a material catalogue over HTTP under api/bw as a chain of lookups: libraries, then the
 * collections for one library id, then the assets for that id, plus per-asset preview, manifest
 * and archive downloads. Data comes from two sources: the persistent database (tags linking to
 * files, plus .u3ma archives on disk under WorkDir) and the in-memory BOM list for the current
 * style held by Tasks.SyncStyle. The special id "__LIVE__" selects the in-memory source. Live
 * material ids are "__LIVE__" plus the material number's hash code, and the download endpoints
 * recompute that hash to find the material. Database reads all run under PersistentDBContext.Lock
 * with a fresh context.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using static DraraRa.Service.Services.SettingsService;

namespace DraraRa.Service.Controllers
{
    [Route("api/bw")]
    [ApiController]
    public class BWPluginController : ControllerBase
    {
        [HttpGet]
        [Route("libraries")]
        public IActionResult Libraries()
        {
            // Holds one entry per distinct tag, preceded by a single live entry when a current
            // style is set.
            List<object> libraries = new List<object>();
            var companyName = DraraRa.Service.Services.SettingsService.companyName;
            // The lock is the static shared by every database read here, so requests read the
            // context one at a time; the context is disposed before the lock is released.
            lock (Helpers.PersistentDBContext.Lock)
            {
                using (var context = new Helpers.PersistentDBContext())
                {
                    // Keeps only tags attached to a file flagged IsU3m, then takes distinct names;
                    // tag "A" on two u3m files plus tag "B" on a non-u3m file yields just "A". The
                    // query is deferred and runs in the loop below while the context is still
                    // open.
                    var tags = context.Tags.Where(t => context.Files.FirstOrDefault(f => f.Id == t.MaterialId) != null && context.Files.First(f => f.Id == t.MaterialId).IsU3m).Select(t => t.TagName).Distinct();

                    // The live entry's id is the style's HeaderNumber, but its catalog id is
                    // "__LIVE__", the value that Collections and Assets treat as the in-memory
                    // source.
                    if (!string.IsNullOrEmpty(Tasks.SyncStyle.CurrentStyle?.HeaderName))
                    {
                        libraries.Add(new
                        {
                            id = $"{Tasks.SyncStyle.CurrentStyle.HeaderNumber}",
                            thumbnail = "favicon.png",
                            catalog = new
                            {
                                version = "1.0.1",
                                id = "__LIVE__",
                                name = companyName
                            },
                            library = new
                            {
                                vendor = "DraraRa",
                                url = "https//www.drarara.com",
                                width = 1000,
                                height = 800,
                                options = new
                                {
                                    resize = true,
                                    fullscreen = true,
                                    hideHeader = true,
                                    defaultSize = new
                                    {
                                        width = 1000,
                                        height = 800
                                    }
                                }
                            },
                            browzwear = new
                            {
                                name = "DraraRa Library",
                                homepage = "https//www.drarara.com/",
                                width = 1000,
                                height = 800,
                                options = new
                                {
                                    resize = true,
                                    fullscreen = true,
                                    hideHeader = true,
                                    defaultSize = new
                                    {
                                        width = 1000,
                                        height = 800
                                    }
                                }
                            }
                        });
                    }

                    // Both id and catalog id are the tag name, so the name itself is the value
                    // that Collections and Assets filter on.
                    foreach (var tag in tags)
                    {
                        libraries.Add(new
                        {
                            id = $"{tag}",
                            thumbnail = "favicon.png",
                            catalog = new
                            {
                                version = "1.0.1",
                                id = tag,
                                name = companyName
                            },
                            library = new
                            {
                                vendor = "DraraRa",
                                url = "https//www.drarara.com",
                                width = 1000,
                                height = 800,
                                options = new
                                {
                                    resize = true,
                                    fullscreen = true,
                                    hideHeader = true,
                                    defaultSize = new
                                    {
                                        width = 1000,
                                        height = 800
                                    }
                                }
                            },
                            browzwear = new
                            {
                                name = "DraraRa Library",
                                homepage = "https//www.drarara.com/",
                                width = 1000,
                                height = 800,
                                options = new
                                {
                                    resize = true,
                                    fullscreen = true,
                                    hideHeader = true,
                                    defaultSize = new
                                    {
                                        width = 1000,
                                        height = 800
                                    }
                                }
                            }
                        });
                    }
                }
            }
            // With no matching tags and no current style the response is an empty JSON array.
            return new JsonResult(libraries);
        }

        [HttpGet]
        [Route("collections/{tag}")]
        public IActionResult Collections(string tag)
        {
            List<object> collections = new List<object>();
            // The live branch reads only Tasks.SyncStyle.currentStyleBoms and never opens the
            // database.
            if (tag == "__LIVE__")
            {
                // One collection per BOM tuple, named by its first item; materials use the same
                // "__LIVE__" plus hash format as the keys in Assets, so the two line up. A null
                // material list gives materials null.
                Tasks.SyncStyle.currentStyleBoms.ForEach(materials => collections.Add(new
                {
                    id = $"{materials.Item1}",
                    name = materials.Item1,
                    materials = materials.Item2?.Select(bm => $"__LIVE__{bm.MaterialNumber.GetHashCode()}")
                }));

                return new JsonResult(collections);
            }

            lock (Helpers.PersistentDBContext.Lock)
            {
                using (var context = new Helpers.PersistentDBContext())
                {
                    // A deferred subquery of material ids for the tag, reused by both the folder
                    // query and each per-folder query.
                    var files = context.Tags.Where(t => t.TagName == tag).Select(t => t.MaterialId);
                    // Distinct (FolderId, FolderName) pairs sorted by name; the same FolderId
                    // stored with two names would appear as two collections.
                    var folders = context.Files.Where(f => files.Contains(f.Id)).Select(f => new
                    {
                        f.FolderId,
                        f.FolderName
                    }).Distinct().OrderBy(f => f.FolderName);

                    foreach (var folder in folders)
                    {
                        // Each collection lists HeaderIds, the same keys Assets uses for database
                        // materials. This also includes files that are not u3m, which Assets
                        // leaves out.
                        collections.Add(new
                        {
                            id = folder.FolderId,
                            name = folder.FolderName,
                            materials = context.Files.Where(f => f.FolderId == folder.FolderId && files.Contains(f.Id)).Select(f => f.HeaderId).ToList(),
                        });
                    }

                    return new JsonResult(collections);
                }
            }
        }

        [HttpGet]
        [Route("assets/{tag}")]
        public IActionResult Assets(string tag)
        {
            // Keyed by id, so a material that appears in several BOMs, or a repeated HeaderId,
            // ends up as one entry holding the last value written.
            var materials = new Dictionary<string, object>();
            if (tag == "__LIVE__")
            {
                // A null BOM list is treated as empty, giving the JSON object {}.
                foreach (var mats in Tasks.SyncStyle.currentStyleBoms ?? new List<(string, List<Tasks.SyncStyle.BomMaterial>)>())
                {
                    foreach (var m in mats.Item2)
                    {
                        // For a material number whose hash is -123, the key is "__LIVE__-123" and
                        // assetUrl is "live-assets/__LIVE__-123". The live endpoints strip the
                        // prefix and compare "-123" with each material's hash.
                        materials[$"__LIVE__{m.MaterialNumber.GetHashCode()}"] = new
                        {
                            id = $"__LIVE__{m.MaterialNumber.GetHashCode()}",
                            name = m.MaterialName,
                            version = "1.0",
                            type = m.BrowzwearType,
                            deleted = false,
                            assetUrl = $"live-assets/__LIVE__{m.MaterialNumber.GetHashCode()}",
                            thumbnail = $"__LIVE__{m.MaterialNumber.GetHashCode()}/preview.jpg"
                        };
                    }
                }
                return new JsonResult(materials);
            }

            lock (Helpers.PersistentDBContext.Lock)
            {
                using (var context = new Helpers.PersistentDBContext())
                {
                    // The material ids carrying the requested tag, checked against each file
                    // below.
                    var tags = context.Tags.Where(t => t.TagName == tag).Select(t => t.MaterialId);
                    // Walks every file and keeps only those flagged IsU3m that carry the tag.
                    foreach (var f in context.Files)
                    {
                        if (f.IsU3m && tags.Contains(f.Id))
                        {
                            // The archive must be under WorkDir/HeaderId at any depth, and the
                            // first .u3ma found is used. A file with no such folder or archive is
                            // left out of the result.
                            var dirPath = Path.Combine(WorkDir, f.HeaderId);
                            if (Directory.Exists(dirPath))
                            {
                                var file = Directory.GetFiles(dirPath, "*.u3ma", SearchOption.AllDirectories).FirstOrDefault();
                                if (file != null)
                                {
                                    // Any exception while opening the archive or reading its
                                    // metadata drops only that file; the loop goes on to the rest.
                                    try
                                    {
                                        using (var archive = ZipFile.Open(file, ZipArchiveMode.Read))
                                        {
                                            // This type is kept when neither metadata entry is
                                            // present.
                                            string type = "fabric";
                                            //search for metadata
                                            var zipentry = archive.Entries.FirstOrDefault(e => e.FullName == e.Name && e.Name.StartsWith("group") && Path.GetExtension(e.Name) == ".json");
                                            // First choice is a top-level entry (FullName equal to
                                            // Name means it is not in a subfolder) named
                                            // group*.json, read at custom, then the vendor key,
                                            // then type.
                                            if (zipentry != null)
                                            {
                                                using (var stream = zipentry.Open())
                                                using (StreamReader sr = new StreamReader(stream))
                                                {
                                                    dynamic json = JsonConvert.DeserializeObject(sr.ReadToEnd());
                                                    type = json["custom"]["Browzwear"]["type"];
                                                }
                                            }
                                            else
                                            {
                                                // As a fallback, the first top-level .u3m entry is
                                                // read one level deeper under material, and a null
                                                // type becomes "fabric".
                                                zipentry = archive.Entries.FirstOrDefault(e => e.FullName == e.Name && Path.GetExtension(e.Name) == ".u3m");
                                                if (zipentry != null)
                                                {
                                                    using (var stream = zipentry.Open())
                                                    using (StreamReader sr = new StreamReader(stream))
                                                    {
                                                        dynamic json = JsonConvert.DeserializeObject(sr.ReadToEnd());
                                                        type = json["custom"]["Browzwear"]["material"]["type"] ?? "fabric";
                                                    }
                                                }
                                            }
                                            // The entry is keyed and addressed by HeaderId, while
                                            // HeaderNumber serves as the display name. The asset
                                            // and thumbnail paths are relative to that id.
                                            materials[f.HeaderId] = new
                                            {
                                                id = f.HeaderId,
                                                name = f.HeaderNumber,
                                                version = "1.0",
                                                type = type,
                                                deleted = false,
                                                assetUrl = f.HeaderId,
                                                thumbnail = $"{f.HeaderId}/preview.jpg"
                                            };
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }
                    }
                    return new JsonResult(materials);
                }
            }
        }

        [HttpGet]
        [Route("live-assets/{id}/preview.jpg")]
        public async Task<IActionResult> GetLivePreview(string id)
        {
            // Scans every material of every BOM, and the first material whose hash matches wins.
            foreach (var mats in Tasks.SyncStyle.currentStyleBoms)
            {
                foreach (var m in mats.Item2)
                {
                    // "__LIVE__-123" becomes "-123", which is compared with the decimal string of
                    // each material number's hash.
                    string hash = id.Replace("__LIVE__", "");
                    if (m.MaterialNumber.GetHashCode().ToString() == hash)
                    {
                        using (WebClient wc = new WebClient())
                        {
                            // Downloads the image from the material's Preview address during the
                            // request and returns the bytes as JPEG.
                            byte[] bytes = wc.DownloadData(m.Preview);
                            return File(bytes, "image/jpeg");
                        }
                    }
                }
            }

            // Reached when no BOM material's hash matches the id.
            return NotFound();
        }

        [HttpGet]
        [Route("live-assets/{id}/resource.json")]
        public async Task<IActionResult> GetMaterialJson(string id)
        {
            // The manifest is the same for every id and names only u3m.u3ma, the file served by
            // the route below.
            return new JsonResult(new[] { new {
                id="u3m.u3ma"
            }
            });
        }


        [HttpGet]
        [Route("live-assets/{id}/u3m.u3ma")]
        public async Task<IActionResult> GetLiveMaterials(string id)
        {
            // Uses the same hash match as the preview endpoint, but downloads from Origin instead
            // of Preview.
            foreach (var mats in Tasks.SyncStyle.currentStyleBoms)
            {
                foreach (var m in mats.Item2)
                {
                    string hash = id.Replace("__LIVE__", "");
                    if (m.MaterialNumber.GetHashCode().ToString() == hash)
                    {
                        using (WebClient wc = new WebClient())
                        {
                            // The archive bytes are fetched in full and returned as a generic
                            // binary download.
                            byte[] bytes = wc.DownloadData(m.Origin);
                            return File(bytes, "application/octet-stream");
                        }
                    }
                }
            }

            return NotFound();
        }

        [HttpGet]
        [Route("sync-back")]
        public IActionResult SyncBack()
        {
            // Queues SyncCurrentStyleBack as a Hangfire job on BgJob.dlClient and returns 200 at
            // once, without waiting for the job to run.
            Hangfire.BackgroundJobClientExtensions.Enqueue<Tasks.SyncStyle>(BgJob.dlClient, _ => _.SyncCurrentStyleBack());
            return Ok();
        }
    }
}
