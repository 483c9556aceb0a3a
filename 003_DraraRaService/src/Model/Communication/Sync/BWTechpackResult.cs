/*
 * Sync result holding metadata text and a preview list that starts empty rather than null.
 */
using System.Collections.Generic;
using Cyrivia.Core.Domain.Storage;

namespace DraraRa.Service.Model.Communication.Sync
{
    public class BWTechpackResult
    {
        public string Metadata { get; set; }
        public List<FilePreview> Previews { get; set; } = new List<FilePreview>();
    }
}
