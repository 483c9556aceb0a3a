/*
 * Holds a map of changes from one string to another, plus a changesUpTo marker kept as a string.
 */
using System.Collections.Generic;

namespace DraraRa.Service.Model.SyncFiles
{
    public class Changes
    {
        public Dictionary<string, string> changes { get; set; }
        public string changesUpTo { get; set; }
    }
}
