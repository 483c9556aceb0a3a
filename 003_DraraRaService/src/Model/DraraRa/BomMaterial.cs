/*
 * Material entry with number, name, origin, preview and Browzwear type, a group flag and its
 * colorways; each Colorway holds an id, a color number and name, RGB components as doubles and a
 * hex code.
 */
using System.Collections.Generic;

namespace DraraRa.Service.Model.DraraRa
{
    public class BomMaterial
    {
        public string MaterialNumber { get; set; }
        public string MaterialName { get; set; }
        public string Origin { get; set; }
        public string Preview { get; set; }
        public string BrowzwearType { get; set; }
        public bool IsGroupMaterial { get; set; }
        public IEnumerable<Colorway> Colorways { get; set; }
    }

    public class Colorway
    {
        public string Id { get; set; }
        public string ColorNumber { get; set; }
        public string ColorName { get; set; }
        public double RgbR { get; set; }
        public double RgbG { get; set; }
        public double RgbB { get; set; }
        public string Hex { get; set; }
    }
}
