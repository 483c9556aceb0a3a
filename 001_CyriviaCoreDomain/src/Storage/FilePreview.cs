using System.Collections.Generic;

namespace Cyrivia.Core.Domain.Storage
{
    /// <summary>
    /// Stored preview of a file: one page or image made from it.
    /// </summary>
    public class FilePreview : FileStorage
    {
        public int FileIndex { get; set; }
        public string Origin { get; set; }
        public Dictionary<string, string> Metadata { get; set; }
        public string PageName { get; set; }
        public int Total { get; set; }
        private string fileId;
        /// <summary>Id of the stored file as text; the previews made outside Save give only Id.</summary>
        public string FileId { get => fileId ?? Id.ToString(); set => fileId = value; }
    }
}
