/*
 * Pairs the original sync request with the list of processed-directory results.
 */
using System.Collections.Generic;
using Cyrivia.Core.Domain.Storage;

namespace DraraRa.Service.Model.Communication.Sync
{
    public class SyncResultMessage
    {
        public StartSyncMessage Request { get; set; }
        public List<ProcessedDirectory> Result { get; set; }
    }
}
