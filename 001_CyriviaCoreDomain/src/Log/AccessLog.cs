/*
 * A second session log shape with lower-case names: company and user ids are strings, the location
 * type comes from the Ping namespace, and loggedAt and lastSeenAt are not nullable, unlike the
 * BlackBox AccessLog.
 */
using System;
using Cyrivia.Core.Domain.Ping;

namespace Cyrivia.Core.Domain.Log
{
    public class AccessLog
    {
        public string client { get; set; }
        public string company { get; set; }
        public string company_id { get; set; }
        public Guid id { get; set; }
        public string ip { get; set; }
        public Location location { get; set; }
        public DateTime loggedAt { get; set; }
        public DateTime lastSeenAt { get; set; }
        public string userid { get; set; }
        public string username { get; set; }
        public string origin { get; set; }
    }
}
