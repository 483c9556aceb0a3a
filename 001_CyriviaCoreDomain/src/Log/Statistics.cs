/*
 * A storage size held as a long, with the time it was updated.
 */
using System;

namespace Cyrivia.Core.Domain.Log
{
    public class Statistics
    {
        public string id { get; set; }
        public long storageSize { get; set; }
        public DateTime updatedAt { get; set; }
    }
}
