/*
 * A named image set whose items each give a file, colorway, preset and a multipack flag.
 */
using System.Collections.Generic;

namespace Cyrivia.Core.Domain._3dparty.TechpackV2
{
    public class Item
    {
        public string file { get; set; }
        public bool multipack { get; set; }
        public string colorway { get; set; }
        public string preset { get; set; }
    }

    public class Image
    {
        public string name { get; set; }
        public IList<Item> items { get; set; }
    }
}
