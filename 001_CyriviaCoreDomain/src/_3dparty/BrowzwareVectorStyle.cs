/*
 * Classes for a 3D garment style document. BrowzwareStyle holds a format version, a garment id and
 * name, a bill of materials of colorways keyed by string, image sets, shape export options with
 * layouts, and annotation threads. Each Colorway or Material lists fabrics, and a Fabric carries
 * asset library details, dimensions, its shapes, and a front and back side with colours and
 * texture maps. Front.IsSpecialColor is the only method, and it tests the front's diffuse colour
 * against its blending mode.
 */
using System.Collections.Generic;
using System.Linq;

namespace Cyrivia.Core.Domain._3dparty
{
    public class Shape
    {
        public int id { get; set; }
        public string name { get; set; }
        public string layoutImage { get; set; }
        public string bakedImage { get; set; }
    }

    public class Diffuse
    {
        /// <summary>
        /// Held as a list of ints, one per channel; no length or range is enforced here.
        /// </summary>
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
        /// <summary>
        /// Width and height are floats, unlike the double positions and factors elsewhere.
        /// </summary>
        public float width { get; set; }
        public float height { get; set; }
    }

    public class Maps
    {
        public Original original { get; set; }
        public DiffuseMap diffuse { get; set; }
    }

    public class Front
    {
        /// <summary>
        /// Both Front and Back carry a front flag; only Front has colorBlending and IsSpecialColor.
        /// </summary>
        public bool front { get; set; }
        public string colorBlending { get; set; }
        public double normalMapFactor { get; set; }
        public double opacity { get; set; }
        public Colors colors { get; set; }
        public Maps maps { get; set; }

        /// <summary>
        /// Returns true when every diffuse channel is 255 for "multiply", or when every channel is
        /// 127 or every channel is 128 for "overlay". Any other blending value, including null or a
        /// different case such as "Multiply", gives false.
        /// </summary>
        public bool IsSpecialColor()
        {
            bool EvaluateColorRGB(IList<int> colors, int exceptColor)
            {
                // True when no channel differs from exceptColor. This also holds for an empty
                // list, and for a null list, because the null result of Any falls back to false
                // before it is negated.
                return !(colors?.Any(el => el != exceptColor) ?? false);
            }

            if (colorBlending == "multiply")
                return EvaluateColorRGB(this.colors?.diffuse?.colorRGB, 255);
            // Each value is tested on its own, so [127,127,127] or [128,128,128] passes but a
            // mixed [127,128,127] fails.
            if (colorBlending == "overlay")
                return EvaluateColorRGB(this.colors?.diffuse?.colorRGB, 127) || EvaluateColorRGB(this.colors?.diffuse?.colorRGB, 128);
            return false;
        }

    }

    public class Back
    {
        public bool front { get; set; }
        public double normalMapFactor { get; set; }
        public double opacity { get; set; }
        public Colors colors { get; set; }
        public Maps maps { get; set; }
    }

     public class AssetLibrary
    {
        public string library_id { get; set; }
        public string asset_remote_id { get; set; }
        public string version { get; set; }
    }


    public class Fabric
    {
        public int id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// The library id, remote asset id and version are all strings.
        /// </summary>
        public AssetLibrary  asset_library { get; set; }
        public string databaseName { get; set; }
        public string fiberDescription { get; set; }
        public int physicalUid { get; set; }
        public string type { get; set; }
        public IList<double> dimensions { get; set; }
        public IList<Shape> shapes { get; set; }
        public Front front { get; set; }
        public Back back { get; set; }
    }

    public class Material
    {
        public int id { get; set; }
        public string name { get; set; }
        public IList<Fabric> fabrics { get; set; }
    }

    public class Colorway
    {
        public int id { get; set; }
        public string name { get; set; }
        public IList<Fabric> fabrics { get; set; }
    }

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

    public class ShapeDetail
    {
        public int id { get; set; }
        public string name { get; set; }
        public int fabric { get; set; }
        public string fabricName { get; set; }
        public double posX { get; set; }
        public double posY { get; set; }
    }

    public class Layout
    {
        public string file { get; set; }
        public IList<ShapeDetail> shapes { get; set; }
    }

    /// <summary>
    /// Within this namespace File names this class; code that also imports System.IO must qualify
    /// whichever one it means.
    /// </summary>
    public class File
    {
        public string colorway { get; set; }
        public int shape { get; set; }
        public string file { get; set; }
    }

    public class Shapes
    {
        public bool exportPdf { get; set; }
        public bool includeTextures { get; set; }
        public bool lottaDrawings { get; set; }
        public bool attachments { get; set; }
        public bool includeAllowance { get; set; }
        public bool allSizes { get; set; }
        public bool drawRulers { get; set; }
        /// <summary>
        /// Layouts are keyed by string, each with a file and its shape positions.
        /// </summary>
        public Dictionary<string, Layout> layout { get; set; }
        public IList<File> files { get; set; }
    }

    public class Entry
    {
        public int id { get; set; }
        public string text { get; set; }
        public double posX { get; set; }
        public double posY { get; set; }
        public string userID { get; set; }
        public string userName { get; set; }
        public string userImagePath { get; set; }
        public int timestamp { get; set; }
    }

    public class Annotation
    {
        public string avatarType { get; set; }
        public string avatar { get; set; }
        public string pose { get; set; }
        public string size { get; set; }
        public string colorway { get; set; }
        public string file { get; set; }
        public int colorId { get; set; }
        public int id { get; set; }
        public IList<Entry> entries { get; set; }
    }

    public class BrowzwareStyle
    {
        public int ver { get; set; }
        public string garmentId { get; set; }
        public string garmentName { get; set; }
        /// <summary>
        /// Colorways keyed by string; each key's Colorway also carries its own int id and name.
        /// </summary>
        public Dictionary<string, Colorway> bom { get; set; }
        public IList<Image> images { get; set; }
        public Shapes shapes { get; set; }
        public IList<Annotation> annotations { get; set; }
    }
}
