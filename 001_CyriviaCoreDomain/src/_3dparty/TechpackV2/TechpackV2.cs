/*
 * A second copy of the shape, colour and map classes in their own namespace; a file importing both
 * this and the parent _3dparty namespace must qualify or alias the shared names. Shape adds a size
 * string, and VectorColorMap wraps a Colors so that a diffuse and specular pair stands on its own.
 */
using System.Collections.Generic;

namespace Cyrivia.Core.Domain._3dparty.TechpackV2
{
    public class Shape
    {
        public int id { get; set; }
        public string name { get; set; }
        public string layoutImage { get; set; }
        public string bakedImage { get; set; }
        public string size { get; set; }
    }

    public class Diffuse
    {
        public IList<int> colorRGB { get; set; }
        public string name { get; set; }
    }

    public class Specular
    {
        public IList<int> colorRGB { get; set; }
        public string name { get; set; }
        public double factor { get; set; }
    }

    public class Colors
    {
        public Diffuse diffuse { get; set; }
        public Specular specular { get; set; }
    }

    public class Original
    {
        public string src { get; set; }
    }

    public class DiffuseMap
    {
        public string src { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public class Maps
    {
        public Original original { get; set; }
        public DiffuseMap diffuse { get; set; }
    }

    public class VectorColorMap
    {
        public Colors colors { get; set; }
    }
}
