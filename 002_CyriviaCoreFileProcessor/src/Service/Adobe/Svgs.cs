/*
 * Wraps one SVG source file for the converter interface, with the same constructor checks and
 * output list as the other converters. ToJpg rasterizes with ImageMagick, and ToPdf and ToPreview
 * go through Aspose.Pdf's SVG import. ToJpgOld first turns an SVG into a PDF and then writes one
 * JPG per page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing.Imaging;
using Aspose.Pdf;
using Aspose.Imaging.ImageOptions;
using ImageMagick;
using Cyrivia.Core.Domain.Storage;
using Cyrivia.Core.FileProcessor.Interface;
using Cyrivia.Core.FileProcessor.Helper;
using AsposeDocument = Aspose.Pdf.Document;
using AsposeImage = Aspose.Imaging.Image;
using Document = Aspose.Pdf.Document;

namespace Cyrivia.Core.FileProcessor.Service.Adobe
{
    public class Svgs : IFileConvertor
    {
        private readonly List<FileSourceConverted> filesConverted;
        private readonly FileSource fileSource;

        public Svgs(FileSource fileSource)
        {
            this.fileSource = fileSource;
            filesConverted = new List<FileSourceConverted>();
            // Construction throws when the source is missing and creates the target folder.
            FileType.CheckFileExits(fileSource.FullFileSourcePath);
            FileType.EnsureFolderExists(fileSource.FileTargetPath);
        }

        public FileSource Data()
        {
            return new FileSource
            {
                Id = fileSource.Id,
                FileSourcePath = fileSource.FileSourcePath,
                FileSourceName = fileSource.FileSourceName,
                FileTargetPath = fileSource.FileTargetPath,
                FileTargetName = fileSource.FileTargetName,
                FilesConverted = filesConverted
            };
        }

        /// <summary>
        /// The output name is always Frame_0.jpg in the target folder, whatever FileTargetName
        /// says, and the image is fitted into a 2000-pixel box with its aspect ratio kept.
        /// </summary>
        public void ToJpg()
        {
            int fileIndex = 0;
            
            // Construct the output file name and output file path
            var newFileName = $"Frame_{fileIndex}.jpg";
            var newFileout = $"{fileSource.FileTargetPath}{Path.DirectorySeparatorChar}{newFileName}";

            using (ImageMagick.MagickImage image = new ImageMagick.MagickImage(fileSource.FullFileSourcePath))
            {
                ImageMagick.MagickGeometry size = new ImageMagick.MagickGeometry(2000);

                size.IgnoreAspectRatio = false;

                image.Format = ImageMagick.MagickFormat.Jpe;
                image.Resize(size);
                image.Write(newFileout);
            }
            AddConvertedFilesToList(fileIndex, fileSource.FileTargetPath, newFileName);
        }

        /// <summary>
        /// A .svg source becomes a one-page PDF first, and any other source is read as it is. Each
        /// page is then rasterized at 150 DPI in sRGB and written as Pdf_&lt;page&gt;.jpg, starting
        /// at Pdf_0.jpg.
        /// </summary>
        public void ToJpgOld()
        {
            var curConvfile = fileSource.FullFileSourcePath;

            // A .svg extension in any casing takes this route.
            if (Path.GetExtension(fileSource.FullFileSourcePath).Equals(".svg", StringComparison.OrdinalIgnoreCase))
            {
                var options = new SvgLoadOptions();
                options.ConversionEngine = SvgLoadOptions.ConversionEngines.NewEngine;
                options.AdjustPageSize = true;               
                var pdf = new AsposeDocument(fileSource.FullFileSourcePath, options);
                // AdjustPageSize fits the page to the drawing, and zero margins keep the first
                // page (one-based in Aspose.Pdf) from adding a border.
                pdf.Pages[1].PageInfo.Margin.Top = 0;
                pdf.Pages[1].PageInfo.Margin.Left = 0;
                pdf.Pages[1].PageInfo.Margin.Bottom = 0;
                pdf.Pages[1].PageInfo.Margin.Right = 0;
                // The intermediate PDF is written beside the source as svg.pdf, a name that every
                // SVG in that folder shares.
                curConvfile = Path.Combine(Path.GetDirectoryName(fileSource.FullFileSourcePath), "svg.pdf");
                pdf.Save(curConvfile);
            }

            var imageReadSettings = new ImageMagick.MagickReadSettings();
            imageReadSettings.Density = new ImageMagick.Density(150, 150);
            imageReadSettings.ColorSpace = ImageMagick.ColorSpace.sRGB;
            using (var mw = new ImageMagick.MagickImageCollection())
            {
                mw.Read(curConvfile, imageReadSettings);
                // ImageMagick reads every page into the collection, and the Aspose document is
                // opened here only for its page count. The loop relies on both seeing the same
                // number of pages.
                using (var srcPdfDoc = new Document(curConvfile))
                {
                    Dictionary<int, Dictionary<string, string>> dicPage = new Dictionary<int, Dictionary<string, string>>();
                    for (int i = 0; i < srcPdfDoc.Pages.Count; ++i)
                    {
                        dicPage[i] = new Dictionary<string, string>();
                        ImageMagick.IMagickImage<byte> page = mw[i];
                        page.Format = ImageMagick.MagickFormat.Jpeg;
                        page.SetProfile(ImageMagick.ColorProfile.SRGB);
                        // Transparent areas are filled with white before saving, since JPEG has no
                        // alpha channel.
                        page.ColorAlpha(ImageMagick.MagickColors.White);
                        string newFileName = String.Format("Pdf_{0}.jpg", i);
                        string newFileout = $"{fileSource.FileTargetPath}{Path.DirectorySeparatorChar}{newFileName}";

                        page.Write(newFileout);
                        AddConvertedFilesToList(i, fileSource.FileTargetPath, newFileName);
                    }
                }
            }
        }

        public void ToPdf()
        {
            // Aspose.Pdf imports the SVG with default load options and saves it as PDF to the
            // target path.
            var document = new AsposeDocument(this.fileSource.FullFileSourcePath, new SvgLoadOptions());
            document.Save(this.fileSource.FullFileTargetPath, SaveFormat.Pdf);
            AddConvertedFilesToList(index: 0, filePath: this.fileSource.FileTargetPath, fileName: this.fileSource.FileTargetName);
        }

        public void ToPreview()
        {
            var doc = new Document(fileSource.FullFileSourcePath, new SvgLoadOptions());
            // Aspose.Pdf collections are one-based, so this is the first image on the first page;
            // a page without images is rendered instead.
            var page = doc.Pages[1];
            {
                // FileMode.Create replaces any earlier preview at the target path.
                using (FileStream imageStream = new FileStream(fileSource.FullFileTargetPath, FileMode.Create))
                {
                    if (page.Resources.Images.Count > 0)
                        page.Resources.Images[1].Save(imageStream, ImageFormat.Jpeg);
                    else
                        new Aspose.Pdf.Devices.JpegDevice(new Aspose.Pdf.Devices.Resolution(150), 100).Process(page, imageStream);
                    imageStream.Close();
                }
                AddConvertedFilesToList(0, fileSource.FileTargetPath, fileSource.FileTargetName);
                return;
            }
        }

        private void AddConvertedFilesToList(int index, string filePath, string fileName)
        {
            filesConverted.Add(new FileSourceConverted
            {
                FileIndex = index,
                FilePath = filePath,
                FileName = fileName
            });
        }
    }
}
