/*
 * Message payload naming a SignalR method, with string key/value data, optional sync options and,
 * for printers, a company domain.
 */
using DraraRa.Service.Model.Communication.Sync;
using System.Collections.Generic;

namespace DraraRa.Service.Model.Communication
{
    public class SignalRMessage
    {
        public string MethodName { get; set; }

        public Dictionary<string, string> Data { get; set; }

        public StartSyncMessage SyncOptions { get; set; }

        // for printers
        public string CompanyDomain { get; set; }
    }
}
