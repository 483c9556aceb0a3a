/*
 * Files produced for a processed directory; the list starts empty rather than null.
 */
using System.Collections.Generic;
using Cyrivia.Core.Domain.Storage;

namespace DraraRa.Service.Model.Communication.Sync
{
    public class FilesResult
    {
        public List<FileStorage> Files { get; set; } = new List<FileStorage>();
    }
}
