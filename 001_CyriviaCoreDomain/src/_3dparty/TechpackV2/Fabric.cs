/*
 * Fabric record with a library reference, metadata, dimensions, shapes and separate Front and Back
 * side settings, plus size groups and a width and height per size. GroupFabric extends it with a
 * list of items, each carrying its own colors, and is what a Group holds.
 */
using System.Collections.Generic;

namespace Cyrivia.Core.Domain._3dparty.TechpackV2
{
    public class Fabric
    {
        public int id { get; set; }
        public string name { get; set; }
        public AssetLibrary asset_library { get; set; }
        public string databaseName {get; set;}
        public string fiberDescription {get; set;}
        public string userMetadata {get; set;}
        public int physicalUid {get; set;}
        public string type { get; set; }
        public IList<double> dimensions { get; set; }
        public IList<Shape> shapes { get; set; }
        public Front front { get; set; }
        public Back back { get; set; }

        public System.Collections.Generic.List<System.Collections.Generic.List<string>> sizeGroups { get; set; }
        public System.Collections.Generic.List<SizeDimension> sizeDimensions { get; set; }
    }

    public class GroupFabric : Fabric
    {
        /// <summary>
        /// A public field rather than a property, and null until assigned.
        /// </summary>
        public System.Collections.Generic.List<FabricItem> items;
    }

    public class SizeDimension
    {
        public double width { get; set; }
        public double height { get; set; }
        public string size { get; set; }
    }
}
