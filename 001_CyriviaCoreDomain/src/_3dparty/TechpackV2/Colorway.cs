/*
 * A named colorway listing its fabrics and fabric groups; both lists start null, so readers must
 * check them.
 */
using System.Collections.Generic;

namespace Cyrivia.Core.Domain._3dparty.TechpackV2
{
    public class Colorway
    {
        public int id { get; set; }
        public string name { get; set; }
        public IList<Fabric> fabrics { get; set; } = null;
        public IList<Group> groups { get; set; } = null;
    }
}
