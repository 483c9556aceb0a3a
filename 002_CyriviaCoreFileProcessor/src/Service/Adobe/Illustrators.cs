/*
 * Converts Illustrator-style drawings and SVG files into page images, a PDF or a single preview
 * JPEG. Each written file is recorded in a list that Data() returns along with the source's
 * identity fields. SVG input is first laid out as a PDF with Aspose.Pdf and saved beside the
 * source, so both raster routes read a PDF. ToJpg goes through the external Pdfium converter,
 * while ToJpgMagick rasterises with ImageMagick instead. Every conversion method appends to the
 * same list, so calling several on one instance accumulates all of their outputs.
 */
using System.Drawing.Imaging;
using Cyrivia.Core.FileProcessor.Interface;
using Cyrivia.Core.FileProcessor.Helper;
using System.IO;
using Cyrivia.Core.Domain.Storage;
using ImageMagick;
using System.Collections.Generic;
using Aspose.Pdf;
using Aspose.Pdf.Devices;
using System;
using Newtonsoft.Json;
using DraraRa.Pdfium.Process;
namespace Cyrivia.Core.FileProcessor.Service.Adobe
{
    public class Illustrators : IFileConvertor
    {
        /// <summary>
        /// Outputs recorded so far, in the order the conversion methods wrote them; only
        /// AddConvertedFilesToList adds to it.
        /// </summary>
        private readonly List<FileSourceConverted> filesConverted;
        private readonly FileSource fileSource;

        /// <summary>
        /// Runs the FileType helpers on the source file and on the target folder before any
        /// conversion method can be called.
        /// </summary>
        public Illustrators(FileSource fileSource)
        {
            this.fileSource = fileSource;
            filesConverted = new List<FileSourceConverted>();

            FileType.CheckFileExits(fileSource.FullFileSourcePath);
            FileType.EnsureFolderExists(fileSource.FileTargetPath);
        }

        #region 公共方法

        /// <summary>
        /// Builds a new FileSource with the source's id, paths and names, and sets FilesConverted
        /// to this instance's list, so it reflects the conversions that ran before the call.
        /// </summary>
        public FileSource Data() =>
            new FileSource()
            {
                Id = fileSource.Id,
                FileSourcePath = fileSource.FileSourcePath,
                FileSourceName = fileSource.FileSourceName,
                FileTargetPath = fileSource.FileTargetPath,
                FileTargetName = fileSource.FileTargetName,
                FilesConverted = filesConverted
            };

        /// <summary>
        /// Rasterises every page with ImageMagick and writes Pdf_0.jpg, Pdf_1.jpg and so on into
        /// the target folder, one file per frame read.
        /// </summary>
        public void ToJpgMagick()
        {
            string pdfPath = fileSource.FullFileSourcePath;

            // The comparison ignores case, so ".SVG" takes the SVG path as well.
            if (Path.GetExtension(fileSource.FullFileSourcePath).Equals(".svg", StringComparison.OrdinalIgnoreCase))
            {
                // SVG has no pages of its own, so Aspose.Pdf lays it out as a PDF. AdjustPageSize
                // sizes the page to the drawing, and the zeroed margins on page 1 keep blank
                // borders out of the rendered images.
                var svgLoadOptions = new SvgLoadOptions();
                svgLoadOptions.ConversionEngine = SvgLoadOptions.ConversionEngines.NewEngine;
                svgLoadOptions.AdjustPageSize = true;
                Document document = new Document(fileSource.FullFileSourcePath, svgLoadOptions);

                document.Pages[1].PageInfo.Margin.Top = 0;
                document.Pages[1].PageInfo.Margin.Left = 0;
                document.Pages[1].PageInfo.Margin.Bottom = 0;
                document.Pages[1].PageInfo.Margin.Right = 0;

                // The intermediate PDF is written next to the source and replaces pdfPath, so
                // everything below reads it instead of the SVG.
                pdfPath = Path.GetDirectoryName(fileSource.FullFileSourcePath) + "\\\\" + "svg.pdf";
                document.Save(pdfPath);
            }

            // Density must be set before Read because it fixes the resolution at which the PDF is
            // rasterised; at 150 dpi an A4 page (8.27 x 11.69 in) comes out at about 1240 x 1754
            // px.
            var readSettings = new MagickReadSettings();

            // 指定为打印设置密度
            readSettings.Density = new Density(150, 150);
            // Reading in sRGB matches the sRGB profile that PdfDoct2JpgMagic later embeds in each
            // JPEG.
            readSettings.ColorSpace = ColorSpace.sRGB;

            using (var magickImages = new MagickImageCollection())
            {
                magickImages.Read(pdfPath, readSettings);

                // Frames arrive in page order, so this counter is both the file-name suffix and
                // the recorded FileIndex.
                int pageIndex = 0;
                foreach (MagickImage magickImage in magickImages)
                {
                    PdfDoct2JpgMagic(magickImage, pageIndex);
                    pageIndex++;
                }
            }

        }

        /// <summary>
        /// Uses the same SVG preparation as ToJpgMagick, then hands the PDF to the Pdfium converter
        /// and records the files it reports back.
        /// </summary>
        public void ToJpgPdfium()
        {
            string pdfPath = fileSource.FullFileSourcePath;

            if (Path.GetExtension(fileSource.FullFileSourcePath).Equals(".svg", StringComparison.OrdinalIgnoreCase))
            {
                var svgLoadOptions = new SvgLoadOptions();
                svgLoadOptions.ConversionEngine = SvgLoadOptions.ConversionEngines.NewEngine;
                svgLoadOptions.AdjustPageSize = true;
                Document document = new Document(fileSource.FullFileSourcePath, svgLoadOptions);

                document.Pages[1].PageInfo.Margin.Top = 0;
                document.Pages[1].PageInfo.Margin.Left = 0;
                document.Pages[1].PageInfo.Margin.Bottom = 0;
                document.Pages[1].PageInfo.Margin.Right = 0;

                pdfPath = Path.GetDirectoryName(fileSource.FullFileSourcePath) + "\\\\" + "svg.pdf";
                document.Save(pdfPath);
            }

            var converter = new PdfConverter();

            var options = new PdfConversionOptions
            {
                Dpi = 150,
                MaxWidth = 2000,
                Timeout = TimeSpan.FromMinutes(30)
            };

            // The names actually written are taken from result.OutputFiles below, not built from
            // this pattern.
            var outputPath = Path.Combine(fileSource.FileTargetPath, "Drawing__IDX_.png");
            // Blocks on the asynchronous conversion; GetResult rethrows the converter's own
            // exception rather than an AggregateException.
            var result = converter.ConvertAsync(pdfPath, outputPath, options).GetAwaiter().GetResult();

            // On failure, the converter's error, exit code, output streams and duration are
            // serialised to JSON as the exception message, and no files are recorded.
            if (!result.Success)
            {
                throw new Exception(JsonConvert.SerializeObject(new
                {
                    result.Error,
                    result.ExitCode,
                    result.StandardOutput,
                    result.StandardError,
                    result.Duration
                }));
            }

            // Only the file name is kept from each output path, and the folder recorded is always
            // FileTargetPath. Each file's position in OutputFiles becomes its FileIndex.
            for (int i = 0; i < result.OutputFiles.Count; i++)
            {
                AddConvertedFilesToList(i, fileSource.FileTargetPath, Path.GetFileName(result.OutputFiles[i]));
            }
        }

        #endregion
        #region 转换文件

        /// <summary>
        /// The IFileConvertor entry point uses the Pdfium route.
        /// </summary>
        public void ToJpg() => ToJpgPdfium();

        /// <summary>
        /// SVG is loaded through SvgLoadOptions and any other file is opened as a PDF. The result
        /// is saved as PDF to the full target path, and one entry with index 0 is recorded.
        /// </summary>
        public void ToPdf()
        {
            (Path.GetExtension(fileSource.FullFileSourcePath).Equals(".svg", StringComparison.OrdinalIgnoreCase)
                ? new Document(fileSource.FullFileSourcePath, new SvgLoadOptions())
                : new Document(fileSource.FullFileSourcePath)).Save(fileSource.FullFileTargetPath, Aspose.Pdf.SaveFormat.Pdf);
            AddConvertedFilesToList(0, fileSource.FileTargetPath, fileSource.FileTargetName);
        }

        public void ToPreview()
        {
            // Takes the first embedded image on page 1 (Aspose collections are one-based); a page
            // without images is rendered instead.
            var page = new Document(fileSource.FullFileSourcePath).Pages[1];
            using (var fileStream = new FileStream(fileSource.FullFileTargetPath, FileMode.Create))
            {
                // The JpegDevice fallback renders the whole page at 150 dpi with quality 100.
                if (page.Resources.Images.Count > 0)
                    page.Resources.Images[1].Save(fileStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                else
                    new JpegDevice(new Aspose.Pdf.Devices.Resolution(150), 100).Process(page, fileStream);
                fileStream.Close();
            }

            // The entry is added only after the stream block ends, so an exception during the save
            // leaves the list untouched.
            AddConvertedFilesToList(0, fileSource.FileTargetPath, fileSource.FileTargetName);
        }
        #endregion

        #region 私有方法

        /// <summary>
        /// Renders one page with Aspose's JpegDevice at 150 dpi and quality 100 into
        /// Drawing_{pageIndex}.jpg. pageIndex is zero-based and shifted by one because Aspose page
        /// collections start at 1, so pageIndex 0 renders Pages[1].
        /// </summary>
        private void PdfDoct2JpgExtension(Document pdfDocument, int pageIndex)
        {
            string fileName = $"Drawing_{pageIndex}.jpg";
            using (var fileStream = new FileStream($"{fileSource.FileTargetPath}{Path.DirectorySeparatorChar}{fileName}", FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                var pdfJpeg = new JpegDevice(new Aspose.Pdf.Devices.Resolution(150), 100);
                pdfJpeg.Process(pdfDocument.Pages[pageIndex + 1], fileStream);
                fileStream.Close();

                AddConvertedFilesToList(pageIndex, fileSource.FileTargetPath, fileName);
            }
        }

        /// <summary>
        /// ImageMagic
        /// </summary>
        /// <param name="magickImage"></param>
        /// <param name="pageIndex"></param>
        private void PdfDoct2JpgMagic(MagickImage magickImage, int pageIndex)
        {
            // Transparent areas are flattened onto white because JPEG has no alpha channel. The
            // sRGB profile is embedded so the colours are read the same way everywhere.
            magickImage.Format = MagickFormat.Jpg;
            magickImage.SetProfile(ColorProfile.SRGB);
            magickImage.ColorAlpha(MagickColors.White);

            string fileName = $"Pdf_{pageIndex}.jpg";
            string filePath = $"{fileSource.FileTargetPath}{Path.DirectorySeparatorChar}{fileName}";

            magickImage.Write(filePath);
            AddConvertedFilesToList(pageIndex, fileSource.FileTargetPath, fileName);
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// Each entry pairs the output file name with the folder it was written to and its position
        /// in the output sequence.
        /// </summary>
        private void AddConvertedFilesToList(int index, string filePath, string fileName)
        {
            filesConverted.Add(new FileSourceConverted
            {
                FileIndex = index,
                FilePath = filePath,
                FileName = fileName
            });
        }
        #endregion
    }
}
