/*
 * Material record combining origin and preview strings, its tag list, the header and folder it
 * belongs to, and an update time.
 */
using DraraRa.Service.Model.FileDownload;
using System;
using System.Collections.Generic;

namespace DraraRa.Service.Model.DraraRa
{
    public class DraraRaMaterial
    {
        public string Origin { get; set; }

        public string Preview { get; set; }

        /// <summary>
        /// Reuses the Tag type from the FileDownload model.
        /// </summary>
        public List<Tag> Tags { get; set; }

        public string HeaderId { get; set; }
        public string HeaderNumber { get; set; }
        public string HeaderName { get; set; }

        public string FolderId { get; set; }

        public string FolderName { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
