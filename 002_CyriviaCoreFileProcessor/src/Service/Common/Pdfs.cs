/*
 * Converts PDF documents into page images, a re-saved PDF or a preview JPEG, and attaches a
 * dictionary of key/value metadata to each page image. The Pdfium route takes each page's pairs
 * from the converter's page metadata. The ImageMagick route rasterises with ImageMagick and reads
 * bracketed "[key: value]" tags from the page text through Aspose.Pdf text search. Every output is
 * appended to one list, which Data() returns with the source's identity fields. Entries created
 * without metadata carry an empty dictionary rather than null.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Aspose.Pdf;
using Aspose.Pdf.Devices;
using Aspose.Pdf.Text;
using DraraRa.Pdfium.Process;
using ImageMagick;
using Newtonsoft.Json;
using Cyrivia.Core.Domain.Storage;
using Cyrivia.Core.FileProcessor.Helper;
using Cyrivia.Core.FileProcessor.Interface;

namespace Cyrivia.Core.FileProcessor.Service.Common
{
    public class Pdfs : IFileConvertor
    {
        /// <summary>
        /// Every entry carries a Metadata dictionary, even an empty one, because both overloads
        /// below fill it.
        /// </summary>
        private readonly List<FileSourceConverted> filesConverted;
        private readonly FileSource fileSource;

        public Pdfs(FileSource fileSource)
        {
            this.fileSource = fileSource;
            filesConverted = new List<FileSourceConverted>();
            
            FileType.CheckFileExits(fileSource.FullFileSourcePath);
            FileType.EnsureFolderExists(fileSource.FileTargetPath);
        }

        #region 公共方法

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

        #endregion
        #region 转换文件

        /// <summary>
        /// Renders the PDF through the Pdfium converter with metadata extraction turned on, and
        /// records each output together with that page's metadata.
        /// </summary>
        public void ToJpgPdfium()
        {
            string pdfPath = fileSource.FullFileSourcePath;
            var converter = new PdfConverter();

            var options = new PdfConversionOptions
            {
                Dpi = 150,
                MaxWidth = 2000,
                Timeout = TimeSpan.FromMinutes(30),
                ExtractMetadata = true
            };

            var outputPath = Path.Combine(fileSource.FileTargetPath, "Drawing__IDX_.png");
            // Blocks on the asynchronous conversion; GetResult rethrows the converter's own
            // exception rather than an AggregateException.
            var result = converter.ConvertAsync(pdfPath, outputPath, options).GetAwaiter().GetResult();

            // A failed run throws before anything is recorded, with the converter's error, exit
            // code, output streams and duration as a JSON message.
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

            for (int i = 0; i < result.OutputFiles.Count; i++)
            {
                // PageMetadata is read at the same position as OutputFiles, so the two lists must
                // line up. ToDictionary builds a new Dictionary for the entry.
                AddConvertedFilesToList(i, fileSource.FileTargetPath, Path.GetFileName(result.OutputFiles[i]), result.PageMetadata[i].ToDictionary(k => k.Key, v => v.Value));
            }
        }

        public void ToJpgMagick()
        {
            // Density has to be in the settings before Read, because it sets the resolution at
            // which the pages are rasterised.
            var readSettings = new MagickReadSettings
            {
                Density = new Density(150, 150),
                ColorSpace = ColorSpace.sRGB
            };

            using (var magickImages = new MagickImageCollection())
            {
                magickImages.Read(fileSource.FullFileSourcePath, readSettings);

                // A second reader, Aspose.Pdf, opens the same file only to search each page's text
                // for bracketed key/value tags.
                using (var pdfDocument = new Document(fileSource.FullFileSourcePath))
                {
                    var pdfCustomData = new Dictionary<int, Dictionary<string, string>>();

                    bool extractMetadate = false;

                    // The loop counts Aspose pages but indexes the ImageMagick frames with the
                    // same i, so both readers must yield the same number of pages; a missing frame
                    // makes magickImages[i] throw.
                    for (int i = 0; i < pdfDocument.Pages.Count; i++)
                    {
                        if (extractMetadate == false)
                            pdfCustomData[i] = ExtractMetadata(pdfDocument, i);
                        else
                            pdfCustomData[i] = new Dictionary<string, string>();

                        // Only the first page decides whether later pages are searched. If page 0
                        // yields no pairs, every later page gets an empty dictionary without being
                        // scanned, while a tagged first page keeps the search on for all pages.
                        // For example, a 3-page file whose first page has no tags records three
                        // empty dictionaries.
                        if (pdfCustomData[0].Count <= 0)
                            extractMetadate = true;

                        var magickImage = magickImages[i];

                        // The output is JPEG with an embedded sRGB profile, and ColorAlpha puts
                        // transparent areas onto white because JPEG has no alpha channel.
                        magickImage.Format = MagickFormat.Jpg;
                        magickImage.SetProfile(ColorProfile.SRGB);
                        magickImage.ColorAlpha(MagickColors.White);

                        // Files are named Pdf_0.jpg, Pdf_1.jpg and so on, zero-based like
                        // FileIndex.
                        string fileName = $"Pdf_{i}.jpg";
                        string filePath = $"{fileSource.FileTargetPath}{Path.DirectorySeparatorChar}{fileName}";

                        magickImage.Write(filePath);
                        AddConvertedFilesToList(i, fileSource.FileTargetPath, fileName, pdfCustomData[i]);
                    }
                }
            }
        }

        /// <summary>
        /// The IFileConvertor entry point uses the Pdfium route.
        /// </summary>
        public void ToJpg() => ToJpgPdfium();

        public void ToPdf()
        {
            // The using declaration disposes the document when the method returns, after the entry
            // is recorded.
            using var document = new Document(fileSource.FullFileSourcePath);
            document.Save(fileSource.FullFileTargetPath, Aspose.Pdf.SaveFormat.Pdf);
            AddConvertedFilesToList(0, fileSource.FileTargetPath, fileSource.FileTargetName);
        }

        public void ToPreview()
        {
            // Takes the first embedded image on page 1 (Aspose collections are one-based); a page
            // with no images has no such entry and is rendered instead.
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

            AddConvertedFilesToList(0, fileSource.FileTargetPath, fileSource.FileTargetName);
        }
        #endregion

        #region 私有方法

        /// <summary>
        /// Renders page pageIndex + 1 (Aspose pages start at 1) to Pdf_{pageIndex}.jpg at 150 dpi
        /// and quality 100. It then collects the page's bracketed tags the same way ExtractMetadata
        /// does, except that a fragment whose key comes out empty is not skipped here.
        /// </summary>
        private void PdfDoct2JpgExtension(Document pdfDocument, int pageIndex)
        {
            string fileName = $"Pdf_{pageIndex}.jpg";
            using (var fileStream = new FileStream($"{fileSource.FileTargetPath}{Path.DirectorySeparatorChar}{fileName}", FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                var pdfJpeg = new JpegDevice(new Aspose.Pdf.Devices.Resolution(150), 100);
                pdfJpeg.Process(pdfDocument.Pages[pageIndex + 1], fileStream);
                fileStream.Close();

                var customData = new Dictionary<string, string>();
                // TextSearchOptions(true) makes the absorber treat its phrase as a regular
                // expression, so each bracketed run containing a colon comes back as one fragment.
                var ta = new TextFragmentAbsorber(@"\[[^\[]+:[^\]]+\]");
                var textOptions = new TextSearchOptions(true);
                ta.TextSearchOptions = textOptions;

                pdfDocument.Pages[pageIndex + 1].Accept(ta);
                var textFragmentCollection = ta.TextFragments;

                Regex keyRegex = new Regex(@"\[[ ]*([^\]]+)[ ]*:[ ]*([^\]]+)[ ]*\]");

                foreach (TextFragment textFragment in textFragmentCollection)
                {
                    GroupCollection keyGroup = keyRegex.Match(textFragment.Text).Groups;
                    if (!customData.ContainsKey(keyGroup[1].Value.Trim()))
                    {
                        customData.Add(keyGroup[1].Value.Trim(), keyGroup[2].Value.Trim());
                    }
                }

                AddConvertedFilesToList(pageIndex, fileSource.FileTargetPath, fileName, customData);
            }
        }

        /// <summary>
        /// Collects "[key: value]" pairs from one zero-based page. keyRegex splits each absorbed
        /// fragment and Trim removes the spaces. Because the key group is greedy, the split happens
        /// at the last colon: "[ Sheet : A-101 ]" gives Sheet and A-101, and "[a:b:c]" gives key
        /// "a:b" and value "c". The first occurrence of a key wins, and fragments whose key trims
        /// to empty are skipped.
        /// </summary>
        private Dictionary<string, string> ExtractMetadata(Document pdfDocument, int pageIndex)
        {
            var customData = new Dictionary<string, string>();
            var ta = new TextFragmentAbsorber(@"\[[^\[]+:[^\]]+\]");
            var textOptions = new TextSearchOptions(true);
            ta.TextSearchOptions = textOptions;

            pdfDocument.Pages[pageIndex + 1].Accept(ta);
            var textFragmentCollection = ta.TextFragments;

            Regex keyRegex = new Regex(@"\[[ ]*([^\]]+)[ ]*:[ ]*([^\]]+)[ ]*\]");

            foreach (TextFragment textFragment in textFragmentCollection)
            {
                GroupCollection keyGroup = keyRegex.Match(textFragment.Text).Groups;
                if (!customData.ContainsKey(keyGroup[1].Value.Trim()) && !string.IsNullOrEmpty(keyGroup[1].Value.Trim()))
                {
                    customData.Add(keyGroup[1].Value.Trim(), keyGroup[2].Value.Trim());
                }
            }

            return customData;
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// This three-argument overload gives the entry an empty metadata dictionary.
        /// </summary>
        private void AddConvertedFilesToList(int index, string filePath, string fileName) => AddConvertedFilesToList(index, filePath, fileName, new Dictionary<string, string>());

        private void AddConvertedFilesToList(int index, string filePath, string fileName, Dictionary<string, string> metadata)
        {
            filesConverted.Add(new FileSourceConverted
            {
                FileIndex = index,
                FilePath = filePath,
                FileName = fileName,
                Metadata = metadata
            });
        }
        #endregion
    }
}
