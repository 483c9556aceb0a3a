using Cyrivia.Core.Domain.Storage;
using ImageMagick;
using Newtonsoft.Json.Linq;

namespace Cyrivia.Core.FileProcessor.Tests;

/// <summary>
/// Each job through Save.ConvertFileLocal, the service's way into the file processor.
/// </summary>
public class SaveTests : IDisposable
{
    private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FileProcessorTests", Guid.NewGuid().ToString("N"))).FullName;
    private readonly Guid companyId = Guid.NewGuid();
    private readonly Guid fileId = Guid.NewGuid();

    /// <summary>
    /// The "In" folder is created on each call if it is missing.
    /// </summary>
    private string In(string name) => Path.Combine(Directory.CreateDirectory(Path.Combine(root, "In")).FullName, name);

    private List<FilePreview> Convert(string file, out string metadata, out string metadataType)
    {
        // Version 3, container "preview" and the prefix are passed through; the PDF test reads
        // them back from the first preview.
        var previews = new Save(null, companyId).ConvertFileLocal(file, Path.Combine(root, "Previews"), fileId, 3,
            out metadata, out metadataType, "preview", false, prefix: "storage/c/f/3/x");
        // Null stays null, which the unknown-type test expects.
        return previews?.ToList();
    }

    private static MagickImageInfo Info(FilePreview preview) => new(preview.FileSource);

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void Pdf_gives_one_png_per_page()
    {
        var previews = Convert(Inputs.Pdf(In("Sheet.pdf"), "Front", "Back"), out _, out _);

        Assert.Equal([0, 1], previews.Select(p => p.FileIndex));
        Assert.All(previews, p => Assert.Equal((MagickFormat.Png, 621u), (Info(p).Format, Info(p).Width)));
        var first = previews[0];
        Assert.Equal((fileId, companyId, 3, "preview", "storage/c/f/3/x", fileId.ToString()), (first.Id, first.ClientId, first.FileVersion, first.Container, first.Origin, first.FileId));
    }

    [Theory]
    [InlineData("Logo.ai")]
    [InlineData("Sheet.pdf")]
    public void Ai_and_pdf_pages_carry_their_tags(string name)
    {
        // "[Key : Value]" groups in a page's text become that page's metadata, and each page keeps
        // only its own tags.
        var previews = Convert(Inputs.Pdf(In(name), "[Size : M] [Colorway : Red]", "[Season : SS25]"), out _, out _);

        Assert.Equal("M", previews[0].Metadata["Size"]);
        Assert.Equal("Red", previews[0].Metadata["Colorway"]);
        Assert.Equal("SS25", Assert.Single(previews[1].Metadata).Value);
    }

    [Theory]
    [InlineData("Icon.svg")]
    [InlineData("Mark.eps")]
    public void Svg_and_eps_give_the_first_frame_within_2000px(string name)
    {
        var file = name.EndsWith(".svg") ? Inputs.Svg(In(name)) : Inputs.Eps(In(name));

        var preview = Assert.Single(Convert(file, out _, out _));

        Assert.Equal("Frame_0.jpg", Path.GetFileName(preview.FileSource));
        // Both inputs are scaled up to 2000 wide: 400 × 5 for the SVG, 200 × 10 for the EPS, so
        // 1000 high.
        Assert.Equal((MagickFormat.Jpeg, 2000u, 1000u), (Info(preview).Format, Info(preview).Width, Info(preview).Height));
    }

    [Fact]
    public void Illustrators_turns_an_upper_case_svg_into_a_pdf_before_rendering_it()
    {
        var file = Inputs.Svg(In("Logo.SVG"));
        var illustrators = new Service.Adobe.Illustrators(new FileSource { FileSourcePath = Path.GetDirectoryName(file), FileSourceName = "Logo.SVG", FileTargetPath = Path.Combine(root, "Previews") });

        illustrators.ToJpg();

        // Only the content format is checked, PNG, whatever the file's extension.
        Assert.Equal(MagickFormat.Png, new MagickImageInfo(Assert.Single(illustrators.Data().FilesConverted).FullFilePath).Format);
    }

    [Fact]
    public void Raster_image_becomes_a_jpeg_named_after_the_source()
    {
        var preview = Assert.Single(Convert(Inputs.Image(In("Pic.png"), 3000, 1500), out _, out var type));

        Assert.Equal(Path.Combine(root, "Previews", "Pic.jpg"), preview.FileSource);
        // 3000 by 1500 is halved to 2000 by 1000. A single raster image reports no metadata type.
        Assert.Equal((MagickFormat.Jpeg, 2000u, 1000u), (Info(preview).Format, Info(preview).Width, Info(preview).Height));
        Assert.Null(type);
    }

    [Fact]
    public void Tiff_gives_its_first_frame()
    {
        var preview = Assert.Single(Convert(Inputs.Tiff(In("Scan.tiff")), out _, out _));

        using var image = new MagickImage(preview.FileSource);
        Assert.Equal("Frame_0.jpg", Path.GetFileName(preview.FileSource));
        // Above 200 in red marks the red first frame; the second frame is blue.
        Assert.True(image.GetPixels().GetPixel(10, 10).ToColor()!.R > 200, "first frame is the red one");
    }

    [Fact]
    public void Psd_is_written_under_the_preview_name()
    {
        var preview = Assert.Single(Convert(Inputs.Psd(In("Art.psd")), out _, out _));

        // FileName is lower-cased ("Art.psd" gives "art.jpg"), unlike the source name.
        Assert.Equal("art.jpg", preview.FileName);
        Assert.Equal(2000u, Info(preview).Width);
    }

    [Fact]
    public void Zip_of_images_gives_the_first_jpg()
    {
        var zip = Inputs.Zip(In("Images.zip"), ("a.jpg", Inputs.ImageBytes(MagickFormat.Jpeg)), ("b.jpg", Inputs.ImageBytes(MagickFormat.Jpeg, "blue")));

        var preview = Assert.Single(Convert(zip, out _, out var type));

        Assert.Equal("ZipImage", type);
        Assert.Equal(MagickFormat.Jpeg, Info(preview).Format);
    }

    [Theory]
    [InlineData("scene.gltf", "GLTF")]
    [InlineData("model.mtl", "MTL")]
    public void Zip_of_a_model_and_pictures_gives_each_file_its_own_index(string model, string type)
    {
        var jpg = Inputs.ImageBytes(MagickFormat.Jpeg);
        var zip = Inputs.Zip(In("Model.zip"), (model, Inputs.Bytes("{}")), ("a.jpg", jpg), ("b.jpg", jpg));

        var previews = Convert(zip, out _, out var fileType);

        Assert.Equal(type, fileType);
        // No two previews may share an index, whatever the model file.
        Assert.Equal(previews.Count, previews.Select(p => p.FileIndex).Distinct().Count());
    }

    [Fact]
    public void Techpack_metadata_points_at_its_images()
    {
        var png = Inputs.ImageBytes(MagickFormat.Png);
        var zip = Inputs.Zip(In("Techpack.zip"), ("output.json", Inputs.Bytes(Inputs.TechpackJson)), ("images/front.png", png), ("images/back.png", png),
            ("images/red.png", png), ("images/cotton.png", png), ("images/layout.png", png));

        var previews = Convert(zip, out var metadata, out var type);

        Assert.Equal("Browzwear", type);
        var json = JObject.Parse(metadata);
        Assert.Equal("Shirt", (string)json["name"]);
        // The metadata holds preview indices as strings; this maps one back to its file name.
        string Image(string index) => Path.GetFileName(previews.Single(p => p.FileIndex == int.Parse(index)).FileSource);
        Assert.Equal("front.png", Image((string)json["front"]));
        Assert.Equal("back.png", Image((string)json["back"]));
        Assert.Equal("layout.png", Image((string)json["shapes"]["Red"]["image"]));
        // 200, 10, 10 in hex is C8, 0A, 0A.
        Assert.Equal("C80A0A", (string)json["bom"][0]["colorCode"]);
        Assert.All(previews, p => Assert.True(File.Exists(p.FileSource)));
    }

    [Theory]
    [InlineData("{\"value\":null}")]
    [InlineData("{\"value\":\"{}\"}")]
    public void Techpack_without_style_colours_in_its_garment_info_still_converts(string info)
    {
        var png = Inputs.ImageBytes(MagickFormat.Png);
        // Puts a GarmentInfo object ahead of "ver"; its value is JSON null in one case and the
        // string "{}" in the other.
        var json = Inputs.TechpackJson.Replace("\"ver\":2", $"\"GarmentInfo\":{{\"drarara\":{info}}},\"ver\":2");
        var zip = Inputs.Zip(In("Techpack.zip"), ("output.json", Inputs.Bytes(json)), ("images/front.png", png), ("images/cotton.png", png));

        Convert(zip, out var metadata, out _);

        // The name read back is "Cotton", although the BOM names the fabric "Cotton_1".
        Assert.Equal("Cotton", (string)JObject.Parse(metadata)["fabrics"][0]["Name"]);
    }

    [Fact]
    public void Xtex_material_becomes_a_u3ma_with_its_textures()
    {
        var zip = Inputs.Zip(In("Denim.zip"), ("denim.xtex", Inputs.Bytes(Inputs.Xtex)), ("denim.png", Inputs.ImageBytes(MagickFormat.Png, "navy")),
            ("textures/denim_color.jpg", Inputs.ImageBytes(MagickFormat.Jpeg, "navy")), ("textures/denim_normal.png", Inputs.ImageBytes(MagickFormat.Png, "violet")));

        var previews = Convert(zip, out _, out var type);

        Assert.Equal("u3m", type);
        // The .u3ma lands in root, one level above the Previews folder.
        Assert.True(File.Exists(Path.Combine(root, "denim.u3ma")));
        // The preview comes first, then the textures in order; the PNG inputs come out as JPEGs.
        Assert.Equal(["preview.jpg", "denim_color.jpg", "denim_normal.jpg"], previews.Select(p => Path.GetFileName(p.FileSource)));
        Assert.All(previews, p => Assert.Equal(MagickFormat.Jpeg, Info(p).Format));
        var u3m = JObject.Parse(previews[0].Metadata["u3m"])["material"];
        Assert.Equal("{denim-1}", (string)u3m["id"]);
        // Texture paths are replaced by preview indices: 0 is the preview, so colour is "1" and
        // normal "2".
        Assert.Equal("1", (string)u3m["front"]["basecolor"]["texture"]["image"]["path"]);
        Assert.Equal("2", (string)u3m["front"]["normal"]["texture"]["image"]["path"]);
        Assert.Equal(0.5, (double)u3m["front"]["basecolor"]["constant"]["b"]);
    }

    [Fact]
    public void Xtex_keeps_its_diffuse_colour_and_upper_case_texture_names_under_a_comma_culture()
    {
        var xtex = Inputs.Xtex.Replace("denim_color", "Denim_Color").Replace("</shading>", "<color_specular>0.9,0.9,0.9</color_specular></shading>");
        var zip = Inputs.Zip(In("Denim.zip"), ("denim.xtex", Inputs.Bytes(xtex)), ("textures/Denim_Color.jpg", Inputs.ImageBytes(MagickFormat.Jpeg, "navy")),
            ("textures/denim_normal.png", Inputs.ImageBytes(MagickFormat.Png, "violet")));
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // de-DE writes decimals with a comma, so culture-dependent parsing would misread "0.2".
        // The finally block restores the culture so later tests on this thread are unaffected.
        System.Globalization.CultureInfo.CurrentCulture = new("de-DE");
        try
        {
            var previews = Convert(zip, out _, out _);

            Assert.All(previews, p => Assert.True(File.Exists(p.FileSource), p.FileSource));
            var front = JObject.Parse(previews[0].Metadata["u3m"])["material"]["front"];
            // r and b come from "0.2,0.3,0.5" and the ior from refraction 1.5.
            Assert.Equal((0.2, 0.5, 1.5), ((double)front["basecolor"]["constant"]["r"], (double)front["basecolor"]["constant"]["b"], (double)front["ior"]["constant"]));
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void Material_json_becomes_a_u3ma_previewed_by_its_base_colour()
    {
        var zip = Inputs.Zip(In("Canvas.zip"), ("material.json", Inputs.Bytes(Inputs.MaterialJson)),
            ("diffuse.png", Inputs.ImageBytes(MagickFormat.Png)), ("normal.jpg", Inputs.ImageBytes(MagickFormat.Jpeg, "violet")));

        var previews = Convert(zip, out _, out var type);

        Assert.Equal("u3m", type);
        Assert.True(File.Exists(Path.Combine(root, "material.u3ma")));
        // diffuse.jpg appears twice: once as the preview built from the base colour, once as the
        // texture itself.
        Assert.Equal(["diffuse.jpg", "diffuse.jpg", "normal.jpg"], previews.Select(p => Path.GetFileName(p.FileSource)));
        Assert.All(previews, p => Assert.True(File.Exists(p.FileSource)));
        var front = JObject.Parse(previews[0].Metadata["u3m"])["material"]["front"];
        Assert.Equal("multiply", (string)front["basecolor"]["texture"]["mode"]);
        Assert.Equal("repeat", (string)front["normal"]["texture"]["image"]["repeat"]["mode"]);
        Assert.Equal(0.8, (double)front["basecolor"]["texture"]["factor"]["r"]);
    }

    [Fact]
    public void Material_json_may_use_one_image_on_front_and_back()
    {
        const string map = "{\"textureMap\":{\"imagePath\":\"d.png\",\"crop\":{\"width\":10,\"height\":10}}}";
        var json = $"{{\"name\":\"Twill\",\"front\":{{\"diffuse\":{map}}},\"back\":{{\"diffuse\":{map}}}}}";
        var zip = Inputs.Zip(In("Twill.zip"), ("material.json", Inputs.Bytes(json)), ("d.png", Inputs.ImageBytes(MagickFormat.Png)));

        var previews = Convert(zip, out _, out _);

        // The back gets index 2 although it uses the same image as the front.
        Assert.Equal("2", (string)JObject.Parse(previews[0].Metadata["u3m"]).SelectToken("material.back.basecolor.texture.image.path"));
    }

    [Fact]
    public void U3ma_gives_preview_textures_and_physics()
    {
        var zip = Inputs.Zip(In("Wool.u3ma"), ("wool.u3m", Inputs.Bytes(Inputs.U3m)), ("preview.png", Inputs.ImageBytes(MagickFormat.Png, "gray")),
            ("textures/wool.jpg", Inputs.ImageBytes(MagickFormat.Jpeg, "gray")), ("physics.json", Inputs.Bytes("{\"bending\":1}")));

        var previews = Convert(zip, out _, out var type);

        Assert.Equal("u3m", type);
        // physics.json is kept as it is, and its text goes into the metadata below.
        Assert.Equal(["preview.jpg", "wool.jpg", "physics.json"], previews.Select(p => Path.GetFileName(p.FileSource)));
        Assert.Equal("{\"bending\":1}", previews[2].Metadata["physics"]);
        Assert.Equal("1", (string)JObject.Parse(previews[0].Metadata["u3m"]).SelectToken("material.front.basecolor.texture.image.path"));
    }

    [Fact]
    public void Json_file_is_its_own_preview_with_its_text()
    {
        var file = Inputs.Text(In("Data.json"), "{\"a\":1}");

        var preview = Assert.Single(Convert(file, out _, out _));

        Assert.Equal(file, preview.FileSource);
        Assert.Equal("{\"a\":1}", preview.Metadata["Json"]);
    }

    [Fact]
    public void Bw_gives_its_stored_thumbnail()
    {
        var preview = Assert.Single(Convert(Inputs.Bw(In("Style.bw")), out _, out var type));

        Assert.Equal("BW", type);
        Assert.Equal(MagickFormat.Jpeg, Info(preview).Format);
    }

    [Fact]
    public void Bw_that_is_no_database_fails_and_leaves_the_file_closed()
    {
        var file = Inputs.Text(In("Style.bw"), new string('x', 4096));

        Assert.Throws<System.Data.SQLite.SQLiteException>(() => Convert(file, out _, out _));

        // /proc/self/fd exists only on Linux. Every open descriptor of this process links to its
        // file, so none may point at the input once the conversion has failed.
        Assert.DoesNotContain(file, Directory.GetFiles("/proc/self/fd").Select(fd => new FileInfo(fd).LinkTarget));
    }

    [Fact]
    public void Unknown_type_gives_no_previews()
    {
        var previews = Convert(Inputs.Text(In("Notes.xyz"), "x"), out var metadata, out var type);

        // An unknown extension gives null, not an empty list.
        Assert.Null(previews);
        Assert.Null(metadata);
        Assert.Null(type);
    }
}
