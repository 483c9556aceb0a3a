using System.Collections.Generic;
using Cyrivia.Core.Domain.Storage;

namespace DraraRa.Service.Model.Communication.Sync
{
    public class TurntableResult
    {
        /// <summary>
        /// A missing Files means no groups were produced.
        /// </summary>
        public Dictionary<string, List<FilePreview>> Files { get; set; } // key is name of the group
    }
}
