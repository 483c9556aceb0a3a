/*
 * A material record: id, name and its fabrics.
 */
using System.Collections.Generic;

namespace Cyrivia.Core.Domain._3dparty.TechpackV2
{
    public class Material
    {
        public int id { get; set; }
        public string name { get; set; }
        public IList<Fabric> fabrics { get; set; }
    }
}
