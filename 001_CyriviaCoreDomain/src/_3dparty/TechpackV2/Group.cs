/*
 * A named, typed group of fabrics with a library reference; unlike in Fabric, front and back here
 * are plain strings, and its fabrics are GroupFabric entries with items.
 */
using System.Collections.Generic;

namespace Cyrivia.Core.Domain._3dparty.TechpackV2
{
    public class Group
    {
        public int id { get; set; }
        public string name { get; set; }
        public AssetLibrary asset_library { get; set; }
        public string type { get; set; }
        public string complexType { get; set; }
        public string front { get; set; }
        public string back { get; set; }
        public IList<GroupFabric> fabrics { get; set; }
    }

    
}
