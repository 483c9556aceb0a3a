/*
 * Groups an ordered list of pages, each with a URL, a landscape flag, a title and a payload
 * string, together with receiver, name, item and callback strings.
 */
using System.Collections.Generic;

namespace Cyrivia.Core.Domain.FileProcessor
{
    public class TechPack
    {
        public List<Page> data { get; set; }
        public string receiver { get; set; }
        public string name { get; set; }
        public string item { get; set; }
        public string callback { get; set; }

        public class Page
        {
            public string url { get; set; }
            public bool landscape { get; set; }
            public string payload { get; set; }
            public string title { get; set; }
        }
    }
}
