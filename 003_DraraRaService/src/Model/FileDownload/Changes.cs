/*
 * Change set as a string-to-string map plus a changesUpTo marker string.
 */
using System.Collections.Generic;

namespace DraraRa.Service.Model.FileDownload
{
    public class Changes
    {
        public Dictionary<string,string> changes { get; set; } 
        public string changesUpTo { get; set; }
    }
}
