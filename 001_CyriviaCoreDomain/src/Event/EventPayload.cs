/*
 * Describes an event: its type and object type, the header, folder, application and page it
 * concerns as string ids and names, the acting user and a time. Extra data goes in a string-keyed
 * payload of objects, and the runtime types of those objects depend on how the instance was
 * filled.
 */
using System;
using System.Collections.Generic;
using Cyrivia.Core.Domain.Event.Enum;

namespace Cyrivia.Core.Domain.Event
{
    public class EventPayload
    {
        public string subscriptionId { get; set; }
        public EventType eventType { get; set; }
        public EventObjectType objectType { get; set; }
        public string headerId { get; set; }
        public string headerNumber { get; set; }
        public string headerName { get; set; }
        public string folderId { get; set; }
        public string folderName { get; set; }
        public string applicationId { get; set; }
        public string applicationName { get; set; }
        public string pageId { get; set; }
        public Dictionary<string, object> payload { get; set; }
        public EventUserInfo user { get; set; }
        public System.DateTime date { get; set; }
    }
    public class EventUserInfo
    {
        public string id { get; set; }
        public string userName { get; set; }
    }
}
