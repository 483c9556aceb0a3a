// Stands in for Aspose.Cells (not to be used here): the members Microsoft/Excels.cs calls.
// LibreOffice Calc reads the workbook (as flat ODF, which lists its sheets) and prints it to PDF;
// for the pages of one sheet it prints a copy in which every other sheet is hidden. The pages are
// rendered by the pdfium-converter and written by Magick.NET (see OfficeRenderer).
using System.Xml.Linq;
using ImageMagick;

namespace Aspose.Cells
{
    public enum SaveFormat
    {
        Pdf
    }

    public class Workbook
    {
        private static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
        private static readonly XNamespace Style = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
        private static readonly XNamespace Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";

        private readonly string file;
        private readonly XDocument flat;
        private IReadOnlyList<OfficeRenderer> sheetPdfs;

        /// <summary>
        /// Loads the workbook; a file LibreOffice cannot open throws here.
        /// </summary>
        public Workbook(string file)
        {
            this.file = file;
            using (var fods = new MemoryStream(OfficeRenderer.Convert("fods", file)[0]))
                flat = XDocument.Load(fods, LoadOptions.PreserveWhitespace);
            Worksheets = new WorksheetCollection();
            for (var i = 0; i < Sheets(flat).Count; i++) Worksheets.Add(new Worksheet(this, i));
        }

        public WorksheetCollection Worksheets { get; }

        public void Save(string fileName, SaveFormat saveFormat) => File.WriteAllBytes(fileName, OfficeRenderer.Convert("pdf", file)[0]);

        /// <summary>
        /// The PDF of each sheet alone: every sheet gets a table style of its own, shown for the
        /// one sheet and hidden for the others (hidden sheets are not printed). All copies are
        /// printed in one LibreOffice run.
        /// </summary>
        internal OfficeRenderer SheetPdf(int index)
        {
            if (sheetPdfs == null)
            {
                using var folder = new OfficeRenderer.TempFolder();
                var copies = new List<string>();
                for (var i = 0; i < Worksheets.Count; i++)
                {
                    var copy = new XDocument(flat);
                    var styles = copy.Root.Element(Office + "automatic-styles");
                    if (styles == null)
                        copy.Root.Element(Office + "body").AddBeforeSelf(styles = new XElement(Office + "automatic-styles"));
                    var sheets = Sheets(copy);
                    for (var j = 0; j < sheets.Count; j++)
                    {
                        var name = (string)sheets[j].Attribute(Table + "style-name");
                        var own = styles.Elements(Style + "style").FirstOrDefault(s =>
                            (string)s.Attribute(Style + "name") == name && (string)s.Attribute(Style + "family") == "table");
                        var shown = own != null ? new XElement(own) : new XElement(Style + "style", new XAttribute(Style + "family", "table"));
                        shown.SetAttributeValue(Style + "name", "aspose_sheet_" + j);
                        var properties = shown.Element(Style + "table-properties");
                        if (properties == null) shown.Add(properties = new XElement(Style + "table-properties"));
                        properties.SetAttributeValue(Table + "display", j == i ? "true" : "false");
                        styles.Add(shown);
                        sheets[j].SetAttributeValue(Table + "style-name", "aspose_sheet_" + j);
                    }
                    var path = Path.Combine(folder.Path, $"sheet_{i}.fods");
                    copy.Save(path, SaveOptions.DisableFormatting);
                    copies.Add(path);
                }
                sheetPdfs = OfficeRenderer.Convert("pdf", copies.ToArray()).Select(pdf => new OfficeRenderer(pdf)).ToList();
            }
            return sheetPdfs[index];
        }

        private static List<XElement> Sheets(XDocument document) =>
            document.Root.Element(Office + "body").Element(Office + "spreadsheet").Elements(Table + "table").ToList();
    }

    public class WorksheetCollection : List<Worksheet>
    {
    }

    public class Worksheet
    {
        internal Worksheet(Workbook workbook, int index)
        {
            Workbook = workbook;
            Index = index;
        }

        internal Workbook Workbook { get; }
        internal int Index { get; }
    }
}

namespace Aspose.Cells.Drawing
{
    public enum ImageType
    {
        Jpeg
    }
}

namespace Aspose.Cells.Rendering
{
    public class ImageOrPrintOptions
    {
        public int HorizontalResolution { get; set; }
        public int VerticalResolution { get; set; }
        public Drawing.ImageType ImageType { get; set; }
    }

    /// <summary>
    /// The printed pages of one sheet.
    /// </summary>
    public class SheetRender
    {
        private readonly ImageOrPrintOptions options;
        private readonly OfficeRenderer pdf;

        public SheetRender(Worksheet worksheet, ImageOrPrintOptions options)
        {
            this.options = options;
            pdf = worksheet.Workbook.SheetPdf(worksheet.Index);
            PageCount = pdf.PageCount;
        }

        public int PageCount { get; }

        public void ToImage(int pageIndex, string fileName)
        {
            using var image = pdf.Image(pageIndex, options.HorizontalResolution);
            if (options.VerticalResolution != options.HorizontalResolution)
                image.Resize(new MagickGeometry(image.Width, (uint)Math.Round((double)image.Height * options.VerticalResolution / options.HorizontalResolution)) { IgnoreAspectRatio = true });
            image.Write(fileName, MagickFormat.Jpeg);
        }
    }
}
