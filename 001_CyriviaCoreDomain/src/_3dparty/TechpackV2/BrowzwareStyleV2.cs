/*
 * Top-level style record joining garment id and name, colorways keyed in bom, images, shape export
 * data and annotations, with raw garment info kept as JObject values.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Cyrivia.Core.Domain._3dparty.TechpackV2
{
    public class BrowzwareStyleV2
    {
        /// <summary>
        /// Starts as an empty dictionary, unlike the other collections here, which stay null until
        /// assigned.
        /// </summary>
        public Dictionary<string, JObject> GarmentInfo { get; set; } = new Dictionary<string, JObject>();
        public int ver { get; set; }
        public string garmentId { get; set; }
        public string garmentName { get; set; }
        public Dictionary<string, Colorway> bom { get; set; }
        public IList<Image> images { get; set; }
        public Shapes shapes { get; set; }
        public IList<Annotation> annotations { get; set; }
    }
}
