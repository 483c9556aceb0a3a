/*
 * Back-side fabric settings: normal map factor, opacity, colors and maps.
 */
namespace Cyrivia.Core.Domain._3dparty.TechpackV2
{
    public class Back
    {
        public bool front { get; set; }
        public double normalMapFactor { get; set; }
        public double opacity { get; set; }
        public Colors colors { get; set; }
        public Maps maps { get; set; }
    }
}
