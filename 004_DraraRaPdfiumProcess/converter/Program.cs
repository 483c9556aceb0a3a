using System.Text.Json;
using System.Text.RegularExpressions;

namespace DraraRa.Pdfium.Converter;

/// <summary>
/// pdfium-converter: renders PDF pages to PNG and reads the pages' [Key : Value] tags, as
/// DraraRa.Pdfium.Process.PdfConverter starts it. Writes one JSON object on stdout
/// {success, code, pages, files, error, pageMetadata}; the exit code equals code
/// (0 ok, 1 bad arguments, 10 + FPDF_GetLastError() when the document does not open, 20 page errors).
/// </summary>
internal static unsafe class Program
{
    // The same expressions as Pdfs.ExtractMetadata in the file processor.
    private static readonly Regex TagRegex = new(@"\[[^\[]+:[^\]]+\]");
    /// <summary>
    /// Group 1 is the key and group 2 the value. Both can keep inner spaces, hence the Trim in
    /// ReadTags.
    /// </summary>
    private static readonly Regex KeyRegex = new(@"\[[ ]*([^\]]+)[ ]*:[ ]*([^\]]+)[ ]*\]");

    private static int Main(string[] args)
    {
        string? input = null, output = null;
        // Defaults: 150 dpi, at most 2000 px wide, and -1 for the metadata page, meaning every
        // page.
        int dpi = 150, maxWidth = 2000, metadataPage = -1;
        bool metadata = false, metadataOnly = false;

        for (var i = 0; i < args.Length; i++)
        {
            var hasValue = i + 1 < args.Length;
            switch (args[i])
            {
                // An option missing its value, or with a number that does not parse, falls to
                // default and exits with code 1. For example "--dpi abc" is reported as invalid
                // argument "--dpi".
                case "--input" when hasValue: input = args[++i]; break;
                case "--output" when hasValue: output = args[++i]; break;
                case "--dpi" when hasValue && int.TryParse(args[i + 1], out dpi): i++; break;
                case "--max-width" when hasValue && int.TryParse(args[i + 1], out maxWidth): i++; break;
                case "--metadata-page" when hasValue && int.TryParse(args[i + 1], out metadataPage): i++; break;
                case "--metadata": metadata = true; break;
                // --metadata-only implies --metadata and makes --output optional.
                case "--metadata-only": metadataOnly = metadata = true; break;
                default: return Report(1, 0, [], null, $"Invalid argument: {args[i]}");
            }
        }
        // A max width of 0 turns the width limit off.
        if (input == null || (!metadataOnly && string.IsNullOrEmpty(output)) || dpi <= 0 || maxWidth < 0)
        {
            return Report(1, 0, [], null, "Usage: pdfium-converter --input <pdf> (--output <template with {n} or _IDX_> [--dpi N] [--max-width N] [--metadata] | --metadata-only) [--metadata-page N]");
        }

        Pdfium.FPDF_InitLibrary();
        var doc = Pdfium.FPDF_LoadDocument(input, null);
        if (doc == IntPtr.Zero)
        {
            // The exit code carries the PDFium error: a password error, 4, gives 14.
            var err = (int)Pdfium.FPDF_GetLastError();
            return Report(10 + err, 0, [], null, $"Cannot open '{input}': {ErrorText(err)}");
        }

        var pageCount = Pdfium.FPDF_GetPageCount(doc);
        var files = new List<string>();
        var pageMetadata = new List<Dictionary<string, string>>();
        try
        {
            // Pages are processed in order. The first failure ends the run with code 20, and files
            // then lists only the pages already rendered.
            for (var i = 0; i < pageCount; i++)
            {
                var page = Pdfium.FPDF_LoadPage(doc, i);
                if (page == IntPtr.Zero)
                {
                    return Report(20, pageCount, files, metadata ? pageMetadata : null, $"Cannot load page {i + 1}");
                }
                try
                {
                    if (metadata)
                    {
                        // One entry per page, empty for pages other than metadataPage, so entry i
                        // always belongs to page i (0-based).
                        pageMetadata.Add(metadataPage < 0 || metadataPage == i ? ReadTags(page) : []);
                    }
                    if (!metadataOnly)
                    {
                        // {n} and _IDX_ become the 1-based page number: out_{n}.png gives
                        // out_3.png for the third page. A template with neither gives every page
                        // the same path.
                        var path = Path.GetFullPath(output!.Replace("{n}", $"{i + 1}").Replace("_IDX_", $"{i + 1}"));
                        Render(page, path, dpi, maxWidth);
                        files.Add(path);
                    }
                }
                finally
                {
                    Pdfium.FPDF_ClosePage(page);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, including a failed bitmap, ends the run with code 20 and the partial
            // results.
            return Report(20, pageCount, files, metadata ? pageMetadata : null, ex.Message);
        }
        finally
        {
            Pdfium.FPDF_CloseDocument(doc);
        }

        return Report(0, pageCount, files, metadata ? pageMetadata : null, null);
    }

    private static void Render(IntPtr page, string path, int dpi, int maxWidth)
    {
        // PDF sizes are in points, 72 per inch: an A4 width of 595.3 pt at 150 dpi gives about
        // 1240 px.
        double width = Pdfium.FPDF_GetPageWidthF(page) * dpi / 72.0;
        double height = Pdfium.FPDF_GetPageHeightF(page) * dpi / 72.0;
        // Both sides are scaled to keep the aspect ratio: 3000x4000 with a max of 2000 becomes
        // 2000x2667.
        if (maxWidth > 0 && width > maxWidth)
        {
            height = height * maxWidth / width;
            width = maxWidth;
        }
        // At least 1 px, so a tiny or zero-sized page still gets a bitmap.
        var w = Math.Max(1, (int)Math.Round(width));
        var h = Math.Max(1, (int)Math.Round(height));

        var bitmap = Pdfium.FPDFBitmap_Create(w, h, 0);
        if (bitmap == IntPtr.Zero)
        {
            throw new InvalidOperationException($"Cannot create a {w}x{h} bitmap");
        }
        try
        {
            // Filled white first, because the bitmap has no alpha and the page may not paint every
            // pixel.
            Pdfium.FPDFBitmap_FillRect(bitmap, 0, 0, w, h, 0xFFFFFFFF);
            Pdfium.FPDF_RenderPageBitmap(bitmap, page, 0, 0, w, h, 0, Pdfium.FPDF_ANNOT);
            Png.Write(path, Pdfium.FPDFBitmap_GetBuffer(bitmap), Pdfium.FPDFBitmap_GetStride(bitmap), w, h);
        }
        finally
        {
            Pdfium.FPDFBitmap_Destroy(bitmap);
        }
    }

    /// <summary>
    /// Tags as Pdfs.ExtractMetadata reads them: every [Key : Value] in the page text, trimmed,
    /// empty keys skipped, the first occurrence of a key kept.
    /// </summary>
    private static Dictionary<string, string> ReadTags(IntPtr page)
    {
        var tags = new Dictionary<string, string>();
        var textPage = Pdfium.FPDFText_LoadPage(page);
        if (textPage == IntPtr.Zero)
        {
            return tags;
        }
        string text;
        try
        {
            var count = Pdfium.FPDFText_CountChars(textPage);
            // One extra unit for the terminator. written includes it, hence the - 1; a result of 0
            // gives an empty string.
            var buffer = new ushort[count + 1];
            fixed (ushort* p = buffer)
            {
                var written = Pdfium.FPDFText_GetText(textPage, 0, count, p);
                text = new string((char*)p, 0, Math.Max(0, written - 1));
            }
        }
        finally
        {
            Pdfium.FPDFText_ClosePage(textPage);
        }

        foreach (Match match in TagRegex.Matches(text))
        {
            var groups = KeyRegex.Match(match.Value).Groups;
            var key = groups[1].Value.Trim();
            // Empty keys are skipped and the first value of a repeated key is kept.
            if (!string.IsNullOrEmpty(key) && !tags.ContainsKey(key))
            {
                tags.Add(key, groups[2].Value.Trim());
            }
        }
        return tags;
    }

    private static string ErrorText(int err) => err switch
    {
        2 => "file not found or could not be opened",
        3 => "not a PDF or corrupted",
        4 => "password required or incorrect",
        5 => "unsupported security scheme",
        6 => "page not found or content error",
        _ => "unknown error"
    };

    private static int Report(int code, int pages, IEnumerable<string> files, List<Dictionary<string, string>>? pageMetadata, string? error)
    {
        // Disposing the writer flushes the JSON to stdout; the newline after it ends the line for
        // the reader.
        using (var json = new Utf8JsonWriter(Console.OpenStandardOutput()))
        {
            json.WriteStartObject();
            // success is true exactly when code is 0.
            json.WriteBoolean("success", code == 0);
            json.WriteNumber("code", code);
            json.WriteNumber("pages", pages);
            json.WriteStartArray("files");
            foreach (var file in files) json.WriteStringValue(file);
            json.WriteEndArray();
            // Without an error the key is still written, as JSON null.
            if (error == null) json.WriteNull("error"); else json.WriteString("error", error);
            json.WriteStartArray("pageMetadata");
            // Without --metadata, pageMetadata is null and an empty array is written.
            foreach (var tags in pageMetadata ?? [])
            {
                json.WriteStartObject();
                foreach (var (key, value) in tags) json.WriteString(key, value);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteEndObject();
        }
        Console.Out.WriteLine();
        // The error also goes to stderr, after the JSON on stdout.
        if (error != null) Console.Error.WriteLine(error);
        return code;
    }
}
