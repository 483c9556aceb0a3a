using System.Diagnostics;
using Cyrivia.Core.Domain.Storage;
using ImageMagick;

namespace Cyrivia.Core.FileProcessor.Office.Tests;

/// <summary>
/// Office documents through Save.ConvertFileLocal (Processor → Service/Office → Microsoft/*), and
/// the PDF and preview outputs through Service/Office. The inputs are flat ODF text turned into
/// OOXML by LibreOffice at run time.
/// </summary>
public class OfficeTests : IDisposable
{
    private const string Ns = "xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\" xmlns:style=\"urn:oasis:names:tc:opendocument:xmlns:style:1.0\" xmlns:fo=\"urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0\" xmlns:draw=\"urn:oasis:names:tc:opendocument:xmlns:drawing:1.0\" xmlns:svg=\"urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0\" office:version=\"1.2\"";

    /// <summary>
    /// A fresh folder per test. xUnit builds a new instance for every test, so tests never share
    /// files, and Dispose deletes the folder with all LibreOffice wrote.
    /// </summary>
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "office-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// A flat ODF document whose pages (master page "Standard" or "Default") have the given size,
    /// turned into the format of the name by LibreOffice.
    /// </summary>
    private string Make(string name, string mimetype, string page, string styles, string body)
    {
        // Only the master page picked here gets the page layout; text documents use "Standard",
        // the other kinds "Default".
        var master = mimetype == "text" ? "Standard" : "Default";
        // With a null page no styles are written at all, so LibreOffice's own page size applies;
        // the slide test relies on that.
        if (page != null) body = $"<office:automatic-styles>{styles}<style:page-layout style:name=\"pm1\"><style:page-layout-properties {page}/></style:page-layout></office:automatic-styles>" +
            $"<office:master-styles><style:master-page style:name=\"{master}\" style:page-layout-name=\"pm1\"/></office:master-styles>{body}";
        // The flat file takes the target's base name because LibreOffice names its output after
        // its input: "report.flat" converted to docx gives "report.docx", the path returned below.
        var flat = Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + ".flat");
        File.WriteAllText(flat, $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><office:document {Ns} office:mimetype=\"application/vnd.oasis.opendocument.{mimetype}\">{body}</office:document>");
        var start = new ProcessStartInfo("soffice") { RedirectStandardOutput = true, RedirectStandardError = true };
        // A profile inside the test folder keeps LibreOffice off the user's default profile and is
        // removed with the folder. "[1..]" drops the dot: ".xlsx" gives "xlsx".
        foreach (var arg in new[] { $"-env:UserInstallation=file://{dir}/profile", "--headless", "--convert-to", Path.GetExtension(name)[1..], "--outdir", dir, flat })
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Two minutes at most. Only the exit is checked, not the exit code or the output file.
        Assert.True(process.WaitForExit(120_000));
        return Path.Combine(dir, name);
    }

    /// <summary>
    /// At 200 dpi this page is 8.5 × 200 = 1700 by 11 × 200 = 2200 pixels, the size the Docx and
    /// Xlsx tests expect.
    /// </summary>
    private const string Letter = "fo:page-width=\"8.5in\" fo:page-height=\"11in\"";

    /// <summary>
    /// Style "B" breaks before its paragraph, so the document has exactly two pages.
    /// </summary>
    private string Docx() => Make("report.docx", "text", Letter,
        "<style:style style:name=\"B\" style:family=\"paragraph\"><style:paragraph-properties fo:break-before=\"page\"/></style:style>",
        "<office:body><office:text><text:p>Page one</text:p><text:p text:style-name=\"B\">Page two</text:p></office:text></office:body>");

    /// <summary>
    /// The 80 repeated rows overflow one printed page, so the first sheet gives two pages and the
    /// second sheet one.
    /// </summary>
    private string Xlsx() => Make("book.xlsx", "spreadsheet", Letter, "",
        "<office:body><office:spreadsheet>" +
        "<table:table table:name=\"First\"><table:table-row table:number-rows-repeated=\"80\"><table:table-cell><text:p>A</text:p></table:table-cell></table:table-row></table:table>" +
        "<table:table table:name=\"Second\"><table:table-row><table:table-cell><text:p>B</text:p></table:table-cell></table:table-row></table:table>" +
        "</office:spreadsheet></office:body>");

    private string Pptx() => Make("deck.pptx", "presentation", null, "",
        "<office:body><office:presentation>" + string.Concat(new[] { "one", "two" }.Select(t =>
            $"<draw:page draw:name=\"{t}\"><draw:frame svg:x=\"2cm\" svg:y=\"2cm\" svg:width=\"10cm\" svg:height=\"3cm\"><draw:text-box><text:p>Slide {t}</text:p></draw:text-box></draw:frame></draw:page>")) +
        "</office:presentation></office:body>");

    /// <summary>
    /// Version 1; the metadata outputs are discarded.
    /// </summary>
    private List<FilePreview> Convert(string file) =>
        new Save(null, Guid.NewGuid()).ConvertFileLocal(file, Path.Combine(dir, "out"), Guid.NewGuid(), 1, out _, out _).ToList();

    /// <summary>
    /// The target folder "pdf" or "preview" sits beside the source; only "pdf" gives a .pdf name,
    /// every other target a .jpg.
    /// </summary>
    private static FileSource Source(string file, string target) => new()
    {
        FileSourcePath = Path.GetDirectoryName(file),
        FileSourceName = Path.GetFileName(file),
        FileTargetPath = Path.GetDirectoryName(file) + "/" + target,
        FileTargetName = Path.GetFileNameWithoutExtension(file) + (target == "pdf" ? ".pdf" : ".jpg")
    };

    /// <summary>
    /// Sizes may be off by up to 2 pixels either way. Width and height must be at least 2, because
    /// the uint subtraction would wrap. Density is checked only when dpi is given.
    /// </summary>
    private static void AssertJpeg(string path, uint width, uint height, double? dpi = null)
    {
        using var image = new MagickImage(path);
        Assert.Equal(MagickFormat.Jpeg, image.Format);
        Assert.InRange(image.Width, width - 2, width + 2);
        Assert.InRange(image.Height, height - 2, height + 2);
        if (dpi != null) Assert.Equal(dpi, image.Density.X);
    }

    /// <summary>
    /// Only the 5-byte "%PDF-" signature is checked; a shorter file makes GetString throw.
    /// </summary>
    private static void AssertPdf(string path) =>
        Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 5));

    [Fact]
    public void Docx_GivesOneJpegPerPageAt200Dpi_PdfAndPreview()
    {
        var file = Docx();

        var previews = Convert(file);

        // File names count from 1, while FileIndex counts from 0.
        Assert.Equal(new[] { "Page_1.jpg", "Page_2.jpg" }, previews.Select(p => Path.GetFileName(p.FileSource)));
        Assert.Equal(new[] { 0, 1 }, previews.Select(p => p.FileIndex));
        foreach (var p in previews) AssertJpeg(p.FileSource, 1700, 2200, 200);

        var pdf = new Service.Office(Source(file, "pdf"));
        pdf.ToPdf();
        AssertPdf(pdf.Data().FilesConverted.Single().FullFilePath);
        var preview = new Service.Office(Source(file, "preview"));
        preview.ToPreview();
        AssertJpeg(preview.Data().FilesConverted.Single().FullFilePath, 1700, 2200, 200);
    }

    [Fact]
    public void Xlsx_GivesTheSheetPagesOfEverySheet_PdfAndPreview()
    {
        var file = Xlsx();

        var previews = Convert(file);

        // 80 rows print on two pages, the second sheet on one; the names keep counting.
        Assert.Equal(new[] { "worksheet_1.jpg", "worksheet_2.jpg", "worksheet_3.jpg" }, previews.Select(p => Path.GetFileName(p.FileSource)));
        Assert.Equal(new[] { 0, 1, 2 }, previews.Select(p => p.FileIndex));
        foreach (var p in previews) AssertJpeg(p.FileSource, 1700, 2200, 200);

        var pdf = new Service.Office(Source(file, "pdf"));
        pdf.ToPdf();
        AssertPdf(pdf.Data().FilesConverted.Single().FullFilePath);
        // The pages of the first sheet, then the entry named after the target.
        var preview = new Service.Office(Source(file, "preview"));
        preview.ToPreview();
        Assert.Equal(new[] { "worksheet_1.jpg", "worksheet_2.jpg", "book.jpg" }, preview.Data().FilesConverted.Select(f => f.FileName));
        AssertJpeg(preview.Data().FilesConverted.Last().FullFilePath, 1700, 2200, 200);
    }

    [Fact]
    public void Pptx_GivesOneJpegPerSlideAtScale2_PdfAndPreview()
    {
        var file = Pptx();

        var previews = Convert(file);

        // 28 / 2.54 × 144 ≈ 1587.4, so 1588 wide; 15.75 / 2.54 × 144 ≈ 893.0 high; AssertJpeg
        // allows 2 pixels either way.
        Assert.Equal(new[] { "Slide_1.jpg", "Slide_2.jpg" }, previews.Select(p => Path.GetFileName(p.FileSource)));
        // Impress's default 28 by 15.75 cm slide at 144 dpi.
        foreach (var p in previews) AssertJpeg(p.FileSource, 1588, 893);

        var pdf = new Service.Office(Source(file, "pdf"));
        pdf.ToPdf();
        AssertPdf(pdf.Data().FilesConverted.Single().FullFilePath);
        var preview = new Service.Office(Source(file, "preview"));
        preview.ToPreview();
        AssertJpeg(preview.Data().FilesConverted.Single().FullFilePath, 1588, 893);
    }

    [Fact]
    public void OneNote_FailsCleanly()
    {
        // A OneNote header: the file format GUID followed by the zeroed fields of an empty section.
        var file = Path.Combine(dir, "notes.one");
        // 16 GUID bytes plus 1008 zero bytes make a 1024-byte file.
        File.WriteAllBytes(file, Guid.Parse("7B5C52E4-D88C-4DA7-AEB1-5378D02996D3").ToByteArray().Concat(new byte[1008]).ToArray());

        var watch = Stopwatch.StartNew();
        var error = Assert.Throws<InvalidDataException>(() => Convert(file));

        Assert.Contains("notes.one", error.Message);
        // The error must name the file and come within a minute, not after a long wait on the
        // converter.
        Assert.True(watch.Elapsed < TimeSpan.FromMinutes(1));
    }
}
