using System.Data.SQLite;
using System.IO.Compression;
using System.Text;
using ImageMagick;

namespace Cyrivia.Core.FileProcessor.Tests;

/// <summary>
/// Makes the input files of the jobs at run time.
/// </summary>
public static class Inputs
{
    public static string Image(string path, uint width = 300, uint height = 200, string color = "red")
    {
        using var image = new MagickImage(new MagickColor(color), width, height);
        // 72 dpi is set explicitly, so the density of the input is fixed.
        image.Density = new Density(72, 72);
        image.Write(path);
        return path;
    }

    public static string Tiff(string path)
    {
        // Red first, blue second; the Tiff test reads a red pixel to prove the first frame was
        // used.
        using var frames = new MagickImageCollection { new MagickImage(MagickColors.Red, 300, 200), new MagickImage(MagickColors.Blue, 300, 200) };
        frames.Write(path, MagickFormat.Tiff);
        return path;
    }

    public static string Psd(string path)
    {
        using var image = new MagickImage(MagickColors.Green, 300, 200);
        image.Write(path, MagickFormat.Psd);
        return path;
    }

    /// <summary>
    /// 400 by 200; scaled by 5 this gives the 2000 by 1000 preview the tests expect.
    /// </summary>
    public static string Svg(string path) => Text(path,
        "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"400\" height=\"200\"><rect width=\"400\" height=\"200\" fill=\"#0000ff\"/><circle cx=\"200\" cy=\"100\" r=\"80\" fill=\"#ffff00\"/></svg>");

    /// <summary>
    /// A 200 by 100 bounding box; scaled by 10 it gives the same 2000 by 1000 preview as the SVG.
    /// </summary>
    public static string Eps(string path) => Text(path,
        "%!PS-Adobe-3.0 EPSF-3.0\n%%BoundingBox: 0 0 200 100\n1 0 0 setrgbcolor 0 0 200 100 rectfill\nshowpage\n%%EOF\n");

    /// <summary>
    /// A PDF with one page per text, each text set in Helvetica on an A6 page.
    /// </summary>
    public static string Pdf(string path, params string[] pageTexts)
    {
        // Object numbers are list index + 1: catalog 1, pages 2, font 3. Entry 1 stays empty until
        // every page is known and is filled in below.
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        var kids = new List<string>();
        foreach (var text in pageTexts)
        {
            // The text goes into a PDF literal string without escaping, so it must not hold
            // unbalanced parentheses or backslashes.
            var content = $"BT /F1 12 Tf 20 380 Td ({text}) Tj ET";
            // /Length counts chars, which match bytes only for ASCII text.
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
            // The content stream was just added, so Count is its object number. For the first text
            // the content is object 4 and this page object 5.
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 298 420] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count} 0 R >>");
            kids.Add($"{objects.Count} 0 R");
        }
        // Written last because /Kids and /Count need all page numbers, such as "5 0 R 7 0 R" for
        // two pages.
        objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {kids.Count} >>";
        File.WriteAllBytes(path, MinimalPdf.Write(objects));
        return path;
    }

    /// <summary>
    /// A zip of the given entries: a byte[] value is the content, a string value the path of a file to add.
    /// </summary>
    public static string Zip(string path, params (string name, object content)[] entries)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, content) in entries)
        {
            using var stream = zip.CreateEntry(name).Open();
            // Any value that is neither a byte[] nor a string throws at the cast.
            stream.Write(content as byte[] ?? File.ReadAllBytes((string)content));
        }
        return path;
    }

    public static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    public static byte[] ImageBytes(MagickFormat format, string color = "red")
    {
        using var image = new MagickImage(new MagickColor(color), 64, 64);
        image.Density = new Density(96, 96);
        return image.ToByteArray(format);
    }

    /// <summary>
    /// A Browzwear style database holding its thumbnail as folder.jpg in file_tree.
    /// </summary>
    public static string Bw(string path)
    {
        // SQLite creates the database file when it does not exist.
        using var connection = new SQLiteConnection($"Data Source={path};Version=3;");
        connection.Open();
        using (var create = new SQLiteCommand("CREATE TABLE file_tree (filename TEXT, content BLOB)", connection))
            create.ExecuteNonQuery();
        using var insert = new SQLiteCommand("INSERT INTO file_tree (filename, content) VALUES (@filename, @content)", connection);
        insert.Parameters.AddWithValue("@filename", "folder.jpg");
        insert.Parameters.AddWithValue("@content", ImageBytes(MagickFormat.Jpeg, "orange"));
        insert.ExecuteNonQuery();
        return path;
    }

    public static string Text(string path, string text)
    {
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Every "images/..." path here must be zipped under the same name by the tests. colorRGB
    /// [200,10,10] becomes the colour code "C80A0A".
    /// </summary>
    public const string TechpackJson = """
        {"ver":2,"garmentId":"g-1","garmentName":"Shirt",
         "images":[{"name":"views","items":[{"file":"images/front.png","preset":"Front"},{"file":"images/back.png","preset":"Back"}]},
                   {"name":"colorways","items":[{"file":"images/red.png","colorway":"Red"}]}],
         "bom":{"1":{"id":1,"name":"Red","groups":[],
           "fabrics":[{"id":7,"name":"Cotton_1","type":"fabric","shapes":[{"id":1,"name":"Front"}],
             "front":{"colorBlending":"multiply","colors":{"diffuse":{"name":"Red","colorRGB":[200,10,10]}},"maps":{"original":{"src":"images/cotton.png"}}}}]}},
         "shapes":{"layout":[{"colorwayName":"Red","file":"images/layout.png","shapes":[{"id":1,"name":"Front","fabricName":"Cotton"}]}]}}
        """;

    /// <summary>
    /// The diffuse colour is comma-separated, which the de-DE test relies on. Texture names carry
    /// no folder, while the tests zip them under "textures/".
    /// </summary>
    public const string Xtex = """
        <?xml version="1.0" encoding="utf-8"?>
        <material name="Denim"><meta><Id>denim-1</Id></meta><size><width>10</width><height>12</height></size>
          <parameters><textures><color>denim_color.jpg</color><normal>denim_normal.png</normal></textures>
          <shading><color_diffuse>0.2,0.3,0.5</color_diffuse><refraction>1.5</refraction></shading></parameters></material>
        """;

    public const string MaterialJson = """
        {"name":"Canvas","description":"Test canvas",
         "front":{"diffuse":{"textureMap":{"imagePath":"diffuse.png","dpi":300,"crop":{"width":10,"height":10},"rotationAngle":0},"blendMode":"multiply","color":{"r":0.8,"g":0.1,"b":0.1}},
                  "normal":{"textureMap":{"imagePath":"normal.jpg","dpi":300,"crop":{"width":10,"height":10}},"depth":0.5}}}
        """;

    public const string U3m = """
        {"schema":"1.0","material":{"id":"m-1","name":"Wool","description":"",
          "front":{"basecolor":{"constant":{"r":0.5,"g":0.5,"b":0.5},"texture":{"image":{"path":"textures/wool.jpg","width":10,"height":10,"dpi":96,"repeat":{"mode":"repeat","rotation":0}},"factor":{"r":1,"g":1,"b":1},"mode":"multiply"}}}},
         "custom":{"Browzwear":{"preview":"preview.png","material":{"physics":"physics.json"}}}}
        """;
}
