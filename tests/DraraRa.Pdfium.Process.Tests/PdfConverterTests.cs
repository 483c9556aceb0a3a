using System.Buffers.Binary;
using System.Text;

namespace DraraRa.Pdfium.Process.Tests;

public class PdfConverterTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own unique folder, and
    /// Dispose deletes it with everything in it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pdfium-tests-").FullName;
    private readonly string _pdf;

    public PdfConverterTests()
    {
        // Page 1 is Letter portrait with two tags, page 2 Letter landscape with one.
        _pdf = Path.Combine(_dir, "two pages.pdf");
        // Sizes are in PDF points, 72 per inch, so 612x792 is 8.5x11 inches.
        File.WriteAllBytes(_pdf, MakePdf((612, 792, "[Size : M] [Colorway : Red]"), (792, 612, "[Season : SS25]")));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task ConvertAsync_RendersEachPageSizedForDpiAndMaxWidth_WithTags()
    {
        var result = await new PdfConverter().ConvertAsync(_pdf, Path.Combine(_dir, "page_{n}.png"),
            new PdfConversionOptions { Dpi = 150, MaxWidth = 1000, ExtractMetadata = true });

        Assert.True(result.Success, result.Error);
        Assert.Equal(2, result.PageCount);
        Assert.Equal([Path.Combine(_dir, "page_1.png"), Path.Combine(_dir, "page_2.png")], result.OutputFiles);
        // 150 dpi gives 1275x1650 and 1650x1275; both are scaled down to 1000 wide.
        Assert.Equal((1000, 1294), PngSize(result.OutputFiles[0]));
        // 1650x1275 scaled to 1000 wide gives a height of 1275*1000/1650 = 772.7. Expecting 773
        // means the height is rounded, not truncated.
        Assert.Equal((1000, 773), PngSize(result.OutputFiles[1]));
        Assert.Equal(2, result.PageMetadata.Count);
        Assert.Equal("M", result.PageMetadata[0]["Size"]);
        Assert.Equal("Red", result.PageMetadata[0]["Colorway"]);
        Assert.Equal("SS25", Assert.Single(result.PageMetadata[1]).Value);
    }

    [Fact]
    public async Task ConvertAsync_FileProcessorTemplate_ReplacesIdx_WithoutWidthLimit()
    {
        // The file processor passes "Drawing__IDX_.png"; MaxWidth 0 keeps the DPI size.
        var result = await new PdfConverter().ConvertAsync(_pdf, Path.Combine(_dir, "Drawing__IDX_.png"),
            new PdfConversionOptions { Dpi = 72, MaxWidth = 0 });

        Assert.True(result.Success, result.Error);
        // The whole "_IDX_" token is replaced, so "Drawing_" plus "1" gives "Drawing_1.png".
        Assert.Equal(["Drawing_1.png", "Drawing_2.png"], result.OutputFiles.Select(Path.GetFileName));
        // At 72 dpi one pixel is one point, so each image has the size of its MediaBox.
        Assert.Equal((612, 792), PngSize(result.OutputFiles[0]));
        Assert.Equal((792, 612), PngSize(result.OutputFiles[1]));
    }

    [Fact]
    public async Task ConvertAsync_RelativePaths_ResolveAgainstTheCurrentDirectory()
    {
        // The folder is under the current directory, not under _dir, so only the finally below
        // removes it. The GUID keeps runs apart.
        var folder = Path.GetRelativePath(Directory.GetCurrentDirectory(), Directory.CreateDirectory("pdfium-relative-" + Guid.NewGuid().ToString("N")).FullName);
        try
        {
            File.Copy(_pdf, Path.Combine(folder, "in.pdf"));
            var result = await new PdfConverter().ConvertAsync(Path.Combine(folder, "in.pdf"), Path.Combine(folder, "page_{n}.png"), new PdfConversionOptions { Dpi = 72 });

            Assert.True(result.Success, result.Error);
            // Sorted, because Directory.GetFiles guarantees no order.
            Assert.Equal(["page_1.png", "page_2.png"], Directory.GetFiles(folder, "*.png").Select(Path.GetFileName).Order());
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task ExtractMetadataAsync_OnePage_GivesOnlyThatPagesTags()
    {
        // Page 1 yields the second page's tag, so the number is zero-based. The other page still
        // gets an entry, and it is empty.
        var result = await new PdfConverter().ExtractMetadataAsync(_pdf, 1);

        Assert.True(result.Success, result.Error);
        Assert.Equal(2, result.PageCount);
        Assert.Empty(result.OutputFiles);
        Assert.Empty(result.PageMetadata[0]);
        Assert.Equal("SS25", result.PageMetadata[1]["Season"]);
    }

    [Fact]
    public async Task ConvertAsync_MissingInput_FailsWithError()
    {
        var result = await new PdfConverter().ConvertAsync(Path.Combine(_dir, "missing.pdf"), Path.Combine(_dir, "x_{n}.png"));

        Assert.False(result.Success);
        Assert.False(string.IsNullOrWhiteSpace(result.Error));
        Assert.Empty(Directory.GetFiles(_dir, "*.png"));
    }

    private static (int, int) PngSize(string path)
    {
        // The PNG signature is 8 bytes, and its bytes 1 to 3 spell "PNG". IHDR follows, with the
        // big-endian width at offset 16 and the height at offset 20.
        var head = File.ReadAllBytes(path)[..24];
        Assert.Equal("PNG", Encoding.ASCII.GetString(head, 1, 3));
        return (BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(20)));
    }

    /// <summary>A minimal PDF: one page per entry, its text drawn in Helvetica.</summary>
    private static byte[] MakePdf(params (int Width, int Height, string Text)[] pages)
    {
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "" };
        var kids = new List<string>();
        foreach (var (width, height, text) in pages)
        {
            var content = $"BT /F1 20 Tf 72 {height - 100} Td ({text}) Tj ET";
            // An object's number is its list index + 1. The font comes last at 2n + 3, which is 7
            // for two pages. The stream follows its page, so it is Count + 2.
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] /Resources << /Font << /F1 {pages.Length * 2 + 3} 0 R >> >> /Contents {objects.Count + 2} 0 R >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
            kids.Add($"{objects.Count - 1} 0 R");
        }
        // The Pages object is filled in last, because its kids are known only after the loop.
        objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {pages.Length} >>";
        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        return MinimalPdf.Write(objects);
    }
}
