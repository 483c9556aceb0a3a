/*
 * Front-side fabric settings, plus a check of whether the diffuse color is uniform at a value tied
 * to the blend mode.
 */
using System.Collections.Generic;
using System.Linq;

namespace Cyrivia.Core.Domain._3dparty.TechpackV2
{
    public class Front
    {
        public bool front { get; set; }
        public string colorBlending { get; set; }
        public double normalMapFactor { get; set; }
        public double opacity { get; set; }
        public Colors colors { get; set; }
        public Maps maps { get; set; }
        public IList<VectorColorMap> vectorColorsMap { get; set; }

        public bool IsSpecialColor()
        {
            // True when the list is null, empty, or every element equals x.
            var checker = new System.Func<IList<int>, int, bool>((list, x) =>
                (list != null && list.Any(el => el != x)) == false);

            // Matches exact lowercase strings; a missing color also passes. Overlay with
            // [128,128,128] gives true, [127,128,127] gives false.
            if ((colorBlending == "multiply" && checker(colors?.diffuse?.colorRGB, 255)) ||
                (colorBlending == "overlay" && (checker(colors?.diffuse?.colorRGB, 127) || checker(colors?.diffuse?.colorRGB, 128))))
                return true;
            else
                return false;
        }
    }
}
