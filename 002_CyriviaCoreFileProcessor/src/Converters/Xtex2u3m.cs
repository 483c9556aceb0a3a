/*
 * Converts an XTEX material file into a U3M material JSON string and fills an output folder with
 * the images it refers to. Convert reads the XML, turns it into JSON with Json.NET and
 * deserializes that into the nested Xtex classes. It then copies a matching PNG preview, converts
 * each texture to JPG through ConvertImage, copies it into the output's textures folder and
 * attaches it to the material's front side with the PopulateTexture extensions. Shading values
 * afterwards set constants on the same front-side slots. GetTexturePath rejects any texture name
 * that resolves outside the source's textures folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using u3m;
using Cyrivia.Core.Domain.Storage;
using Cyrivia.Core.FileProcessor.Interface;
using Cyrivia.Core.FileProcessor.Service.Adobe;
using Newtonsoft.Json;

namespace Cyrivia.Core.FileProcessor.Converters
{
    public static class Xtex2u3m
    {
        /// <summary>
        /// xtexFullPath is the XML file, and u3maFullPath is used as an output folder, not a file,
        /// which is created if missing. Textures are looked up and converted in a textures folder
        /// beside the XTEX file. The returned string is only the JSON and is not written to disk
        /// here.
        /// </summary>
        public static string Convert(string xtexFullPath, string u3maFullPath)
        {
            var Folder_Path = Path.GetDirectoryName(xtexFullPath);
            var outputU3M = u3maFullPath;

            // Front is created at once because every texture and shading case below writes into
            // Material.Front.
            var u3mMaterial = new u3m.U3mMaterial() { Material = new u3m.Material() { Front = new Visualisation() } };
            string fileContents, result;
            using (StreamReader objReader = new StreamReader(xtexFullPath))
            {
                fileContents = objReader.ReadToEnd();
                //xml to json  
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.LoadXml(fileContents);
                // SerializeXmlNode keeps the root element as the top JSON key, so the XML root has
                // to be material for xtex.material to be filled. Attributes come out as "@" keys,
                // and the text replace turns every "@name" in the JSON into "name" so a name
                // attribute binds to the name property.
                var xtex = Newtonsoft.Json.JsonConvert.DeserializeObject<Xtex>(Newtonsoft.Json.JsonConvert.SerializeXmlNode(doc).Replace("@name", "name"));
                u3mMaterial.Material.Name = u3mMaterial.Material.Description = xtex.material.name ?? string.Empty;
                // A meta map that is missing or has no Id key gets a fresh GUID, so the Id differs
                // on each run. Either way the value is wrapped in braces, e.g. meta Id "abc" gives
                // "{abc}".
                u3mMaterial.Material.Id = "{" + (xtex.material.meta?.ContainsKey("Id") != true ? Guid.NewGuid().ToString() : xtex.material.meta["Id"]) + "}";

                // This must run before the first File.Copy, which does not create folders.
                if (!Directory.Exists(outputU3M))
                {
                    Directory.CreateDirectory(outputU3M);
                }

                // The preview is the XTEX's own base name, lowercased, with .png, e.g.
                // "Denim.xtex" looks for denim.png in the same folder.
                string baseImagePath = Path.GetFileNameWithoutExtension(xtexFullPath).ToLower() + ".png";
                if (File.Exists(Path.Combine(Folder_Path, baseImagePath)))
                {
                    // File.Copy without overwrite throws if the preview already exists in the
                    // output folder, so a second run into the same folder fails here.
                    File.Copy(Path.Combine(Folder_Path, baseImagePath), Path.Combine(outputU3M, baseImagePath));
                    // Custom is set only when the preview was found; otherwise it is left as
                    // created.
                    u3mMaterial.Custom = new Dictionary<string, object> {
                        { "Browzwear", new CustomPreview<string>(baseImagePath) }
                    };
                }

                // Every texture entry with a filename that is not blank is converted and copied,
                // even under a key the switch below does not know. Only the six listed keys are
                // attached to the material.
                if (xtex?.material?.parameters?.textures?.Keys?.Count > 0)
                {
                    foreach (string key in xtex?.material?.parameters?.textures?.Keys)
                    {
                        string textureFilename = xtex?.material?.parameters?.textures[key];
                        if (!string.IsNullOrWhiteSpace(textureFilename))
                        {
                            string lowerTextureFilename = textureFilename.ToLower();
                            if (!Directory.Exists(Path.Combine(outputU3M, "textures")))
                            {
                                Directory.CreateDirectory(Path.Combine(outputU3M, "textures"));
                            }
                            // ConvertImage writes textures/<lowercase name>.jpg next to the XTEX,
                            // or for an input already ending in .jpg returns the source file
                            // itself. That file is copied to the output's textures folder under
                            // the lowercased name, e.g. "Denim_Color.PNG" becomes
                            // textures/denim_color.jpg. GetTexturePath throws for a name outside
                            // the textures folder, and File.Copy throws if the target exists, e.g.
                            // when two keys name the same image.
                            File.Copy(ConvertImage(GetTexturePath(Folder_Path, textureFilename), 0, Path.Combine(Folder_Path, "textures", Path.GetFileNameWithoutExtension(lowerTextureFilename) + ".jpg")).FullFilePath, Path.Combine(outputU3M, "textures", Path.GetFileNameWithoutExtension(lowerTextureFilename) + ".jpg"));
                            // The DPI comes from the copied JPG's horizontal resolution; the
                            // loaded image is disposed at the end of this texture.
                            using var textureImage = System.Drawing.Image.FromFile(Path.Combine(outputU3M, "textures", Path.GetFileNameWithoutExtension(lowerTextureFilename) + ".jpg"));
                            float dpi = textureImage.HorizontalResolution;
                            // The physical width and height passed on are the material's size from
                            // the XTEX and are the same for every texture. Only the dpi differs
                            // per image.
                            switch (key)
                            {
                                case "color":
                                    u3mMaterial.Material.Front.Basecolor = u3mMaterial.Material.Front.Basecolor ?? new TextureAndColor();
                                    // PopulateTexture gets the filename as written in the XTEX and
                                    // rebuilds the .jpg path from it, which matches the file
                                    // copied just above.
                                    u3mMaterial.Material.Front.Basecolor.PopulateTexture(xtex?.material?.parameters?.textures[key], xtex.material.size.width, xtex.material.size.height, dpi);
                                    break;
                                case "specular":
                                    u3mMaterial.Material.Front.SpecularValue = u3mMaterial.Material.Front.SpecularValue ?? new TextureAndNumber();
                                    u3mMaterial.Material.Front.SpecularValue.PopulateTexture(xtex?.material?.parameters?.textures[key], xtex.material.size.width, xtex.material.size.height, dpi);
                                    break;
                                case "rough":
                                    u3mMaterial.Material.Front.Roughness = u3mMaterial.Material.Front.Roughness ?? new TextureAndNumber();
                                    u3mMaterial.Material.Front.Roughness.PopulateTexture(xtex?.material?.parameters?.textures[key], xtex.material.size.width, xtex.material.size.height, dpi);
                                    break;
                                case "normal":
                                    u3mMaterial.Material.Front.Normal = u3mMaterial.Material.Front.Normal ?? new TextureAndNumber();
                                    u3mMaterial.Material.Front.Normal.PopulateTexture(xtex?.material?.parameters?.textures[key], xtex.material.size.width, xtex.material.size.height, dpi);
                                    break;
                                case "displacement":
                                    u3mMaterial.Material.Front.Displacement = u3mMaterial.Material.Front.Displacement ?? new TextureAndNumber();
                                    u3mMaterial.Material.Front.Displacement.PopulateTexture(xtex?.material?.parameters?.textures[key], xtex.material.size.width, xtex.material.size.height, dpi);
                                    break;
                                case "alpha":
                                    u3mMaterial.Material.Front.Alpha = u3mMaterial.Material.Front.Alpha ?? new TextureAndNumber();
                                    u3mMaterial.Material.Front.Alpha.PopulateTexture(xtex?.material?.parameters?.textures[key], xtex.material.size.width, xtex.material.size.height, dpi);
                                    break;

                            }
                        }
                    }
                }

                // This runs after the texture loop, so each ?? below reuses a slot a texture
                // already created and only sets its Constant. Keys other than those listed are
                // ignored, and fresnel is ignored explicitly.
                if (xtex?.material?.parameters?.shading?.Keys?.Count > 0)
                {
                    foreach (string key in xtex?.material?.parameters?.shading?.Keys)
                    {
                        switch (key)
                        {
                            // A missing or non-numeric value makes double.Parse throw, which ends
                            // the whole conversion after the files have already been copied.
                            case "disp_height":
                                u3mMaterial.Material.Front.Displacement = u3mMaterial.Material.Front.Displacement ?? new TextureAndNumber();
                                // The shading values are parsed with the invariant culture, so a
                                // decimal point is read the same on every machine.
                                u3mMaterial.Material.Front.Displacement.Constant = double.Parse(xtex?.material?.parameters?.shading[key], CultureInfo.InvariantCulture);
                                break;
                            case "color_diffuse":
                                u3mMaterial.Material.Front.Basecolor = u3mMaterial.Material.Front.Basecolor ?? new TextureAndColor();
                                string[] color = xtex?.material?.parameters?.shading[key].Split(',');
                                // The value is "r,g,b", e.g. "0.8,0.2,0.1" gives R 0.8, G 0.2, B
                                // 0.1. With fewer than three parts the indexing throws, and any
                                // extra parts are ignored.
                                u3mMaterial.Material.Front.Basecolor.Constant = new ColorRgb() { R = double.Parse(color[0], CultureInfo.InvariantCulture), G = double.Parse(color[1], CultureInfo.InvariantCulture), B = double.Parse(color[2], CultureInfo.InvariantCulture) };
                                break;
                            case "color_specular":
                                // color_specular goes with the specular texture: the specular
                                // value is a number, so it takes the mean of the three parts.
                                u3mMaterial.Material.Front.SpecularValue = u3mMaterial.Material.Front.SpecularValue ?? new TextureAndNumber();
                                color = xtex?.material?.parameters?.shading[key].Split(',');
                                // For example, "0.2,0.4,0.6" gives (0.2 + 0.4 + 0.6) / 3 = 0.4.
                                u3mMaterial.Material.Front.SpecularValue.Constant = (double.Parse(color[0], CultureInfo.InvariantCulture) + double.Parse(color[1], CultureInfo.InvariantCulture) + double.Parse(color[2], CultureInfo.InvariantCulture)) / 3;
                                break;
                            case "refraction":
                                // refraction becomes the index of refraction constant.
                                u3mMaterial.Material.Front.Ior = u3mMaterial.Material.Front.Ior ?? new TextureAndNumber();
                                u3mMaterial.Material.Front.Ior.Constant = double.Parse(xtex?.material?.parameters?.shading[key], CultureInfo.InvariantCulture);
                                break;
                            case "anisotropy":
                                u3mMaterial.Material.Front.AnisotropyValue = u3mMaterial.Material.Front.AnisotropyValue ?? new TextureAndNumber();
                                u3mMaterial.Material.Front.AnisotropyValue.Constant = double.Parse(xtex?.material?.parameters?.shading[key], CultureInfo.InvariantCulture);
                                break;
                            case "subsurface_scattering":
                                u3mMaterial.Material.Front.SubsurfaceValue = u3mMaterial.Material.Front.SubsurfaceValue ?? new TextureAndNumber();
                                u3mMaterial.Material.Front.SubsurfaceValue.Constant = double.Parse(xtex?.material?.parameters?.shading[key], CultureInfo.InvariantCulture);
                                break;
                            case "fresnel":
                                break;

                        }
                    }
                }
                // By this point the output folder already holds the preview and the texture JPGs.
                // The serialized material refers to them by relative path.
                result = Serialize.ToJson(u3mMaterial);
            }
            return result;
        }

        /// <summary>
        /// Fills the color slot's texture with a white (1,1,1) factor. The stored path is a
        /// relative, backslash-separated textures\&lt;lowercase base name&gt;.jpg whatever the
        /// original extension, e.g. "Weave.TIF" becomes textures\weave.jpg, which matches where
        /// Convert copies the image. Repeat is left null.
        /// </summary>
        public static void PopulateTexture(this TextureAndColor self, string path, double width, double height, double dpi, TextureMode mode = TextureMode.Texture)
        {
            self.Texture = new TextureAndColorTexture()
            {
                Mode = mode,
                Factor = new ColorRgb() { R = 1, G = 1, B = 1 },
                Image = new u3m.Image
                {
                    Path = "textures\\" + Path.GetFileNameWithoutExtension(path).ToLower() + ".jpg",
                    Width = width,
                    Height = height,
                    Dpi = dpi,
                    Repeat = null,
                }
            };
        }

        /// <summary>
        /// This is the numeric counterpart: the factor is 1 and the image path follows the same
        /// lowercase .jpg rule as the color version.
        /// </summary>
        public static void PopulateTexture(this TextureAndNumber self, string path, double width, double height, double dpi, TextureMode mode = TextureMode.Texture)
        {
            self.Texture = new TextureAndNumberTexture()
            {
                Factor = 1,
                Image = new u3m.Image
                {
                    Path = "textures\\" + Path.GetFileNameWithoutExtension(path).ToLower() + ".jpg",
                    Width = width,
                    Height = height,
                    Dpi = dpi,
                    Repeat = null,
                }
            };
        }

        /// <summary>
        /// Mirrors the JSON made from the XTEX XML. Property names are lowercase to match element
        /// names, the texture and shading maps are keyed by child element name, and meta is
        /// searched for an Id key.
        /// </summary>
        internal class Xtex
        {
            public Material material { get; set; }

            public class Material
            {
                public string name { get; set; }
                public Dictionary<string, string> meta { get; set; }
                public Size size { get; set; }
                public Parameters parameters { get; set; }

                public class Size
                {
                    public double width { get; set; }
                    public double height { get; set; }
                }
                public class Parameters
                {
                    public Dictionary<string, string> textures { get; set; }
                    public Dictionary<string, string> shading { get; set; }
                }
            }
        }
        /// <summary>
        /// Resolves textureFilename against &lt;folderPath&gt;/textures and returns the full path
        /// only if it lies strictly inside that folder. The relative path back from the folder
        /// decides: "fabric.png" gives "fabric.png" and passes, and "../x.png" gives ".." plus a
        /// separator and throws. A name on another drive gives a rooted path and throws, and "."
        /// (the folder itself) and ".." are rejected too.
        /// </summary>
        private static string GetTexturePath(string folderPath, string textureFilename)
        {
            var texturesFolder = Path.GetFullPath(Path.Combine(folderPath, "textures"));
            var texturePath = Path.GetFullPath(Path.Combine(texturesFolder, textureFilename));
            var relativePath = Path.GetRelativePath(texturesFolder, texturePath);
            if (relativePath == "." || relativePath == ".." || Path.IsPathRooted(relativePath)
                || relativePath.StartsWith(".." + Path.DirectorySeparatorChar)
                || relativePath.StartsWith(".." + Path.AltDirectorySeparatorChar))
            {
                throw new ArgumentException(string.Format("Texture {0} is outside of the textures folder!", textureFilename));
            }
            return texturePath;
        }

        /// <summary>
        /// Returns an entry describing a JPG for imgPath. Only the exact lowercase ".jpg" extension
        /// skips conversion, so ".JPG" or ".jpeg" are converted too. Other files are passed to
        /// Processor with convertedFileName as target, and the first converted entry is returned
        /// tagged with fileIndex, or null when there is none. A .jpg input is not copied: the entry
        /// points at the source file itself.
        /// </summary>
        private static FileSourceConverted ConvertImage(string imgPath, int fileIndex, string convertedFileName)
        {
            if(Path.GetExtension(imgPath) != ".jpg")
            {
                var fileConversion = new FileSource
                {
                    Id = Guid.NewGuid(),
                    FileSourcePath = Path.GetDirectoryName(imgPath),
                    FileSourceName = Path.GetFileName(imgPath),
                    FileTargetPath = Path.GetDirectoryName(convertedFileName),
                    FileTargetName = Path.GetFileName(convertedFileName),
                };
                var fileSource = new Processor(fileConversion).Convert();
                var fileSourceConverted = fileSource?.FilesConverted?.FirstOrDefault();
                if(fileSourceConverted != null)
                {
                    fileSourceConverted.FileIndex = fileIndex;
                    return fileSourceConverted;
                }
                return null;
            }
            else
            {
                return new FileSourceConverted()
                {
                    Id = Guid.NewGuid(),
                    FileIndex = fileIndex,
                    FileName = Path.GetFileName(imgPath),
                    FilePath = Path.GetDirectoryName(imgPath),
                    Metadata = null
                };
            }
           
        }
    }
}
