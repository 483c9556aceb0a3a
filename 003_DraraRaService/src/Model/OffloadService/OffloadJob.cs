/*
 * Job request with user and company ids, a map of input files, name, description, Unix timestamp,
 * raw parameter string, environment, and a queue name that defaults to "default".
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DraraRa.Service.Model.OffloadService
{
    public class OffloadJob
    {
        public string UserId { get; set; }
        public string CompanyId { get; set; }
        public Dictionary<string, string> InputFiles { get; set; }
        public string JobName { get; set; }
        public string Description { get; set; }
        public long UnixTimestamp { get; set; }
        public string Params { get; set; }
        public string Environment { get;  set; }
        public string Queue { get; set; } = "default";
    }
}
