/*
 * Group fabric item: id, name and its own colors.
 */
namespace Cyrivia.Core.Domain._3dparty.TechpackV2
{
    public class FabricItem
    {
        public int id { get; set; }
        public string name { get; set; }
        public Colors colors { get; set; }
    }
}
