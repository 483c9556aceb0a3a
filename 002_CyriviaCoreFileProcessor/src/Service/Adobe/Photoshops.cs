/*
 * Wraps one Photoshop-type source file for the converter interface. The constructor checks that
 * the source exists and creates the target folder. Each To method writes one output with
 * ImageMagick or Aspose.Imaging and records it in filesConverted. Data returns the source
 * description together with that list.
 */
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using Aspose.Imaging;
using Aspose.Imaging.ImageOptions;
using Aspose.Pdf;
using Cyrivia.Core.Domain;
using Cyrivia.Core.Domain.Storage;
using Cyrivia.Core.FileProcessor.Interface;
using Cyrivia.Core.FileProcessor.Helper;
using AsposeDocument = Aspose.Pdf.Document;
using Document = Aspose.Pdf.Document;

namespace Cyrivia.Core.FileProcessor.Service.Adobe
{
    public class Photoshops : IFileConvertor
    {
        private readonly FileSource fileSource;
        private readonly List<FileSourceConverted> filesConverted;

        public Photoshops(FileSource fileSource)
        {
            this.fileSource = fileSource;
            filesConverted = new List<FileSourceConverted>();
            // Construction throws when the source file is missing, so a converter is never built
            // for an absent file.
            FileType.CheckFileExits(fileSource.FullFileSourcePath);
            FileType.EnsureFolderExists(fileSource.FileTargetPath);
        }

        public void ToJpg()
        {
            int fileIndex = 0;

            // Construct the output file name and output file path
            var newFileName = fileSource.FileTargetName;
            var newFileout = $"{fileSource.FileTargetPath}{Path.DirectorySeparatorChar}{newFileName}";

            using (ImageMagick.MagickImage image = new ImageMagick.MagickImage(fileSource.FullFileSourcePath))
            {
                // MagickGeometry(2000) is a 2000 by 2000 box. With the aspect ratio kept, a 4000
                // by 3000 image becomes 2000 by 1500.
                ImageMagick.MagickGeometry size = new ImageMagick.MagickGeometry(2000);

                size.IgnoreAspectRatio = false;

                // The output is written as PNG with a transparent background, under the target
                // name as given.
                image.Format = ImageMagick.MagickFormat.Png;
                image.BackgroundColor = ImageMagick.MagickColors.Transparent;
                image.Resize(size);
                image.Write(newFileout);
            }
            AddConvertedFilesToList(fileIndex, fileSource.FileTargetPath, newFileName);
        }

        public void ToPdf()
        {
            using var image = new ImageMagick.MagickImage(this.fileSource.FullFileSourcePath);
            // ImageMagick writes the whole image to the target path as a PDF.
            image.Write(this.fileSource.FullFileTargetPath, ImageMagick.MagickFormat.Pdf);

            AddConvertedFilesToList(index: 0, filePath: this.fileSource.FileTargetPath, fileName: this.fileSource.FileTargetName);
        }

        /// <summary>
        /// Aspose.Imaging loads the source and saves it as JPEG at the target path with default
        /// JpegOptions.
        /// </summary>
        public void ToPreview()
        {
            // Instantiate Image by calling static Load method of Image class
            // and specifying the input file as argument
            using (Aspose.Imaging.Image image = Aspose.Imaging.Image.Load(fileSource.FullFileSourcePath))
            {
                // Save the image with JPG Image Format
                image.Save(fileSource.FullFileTargetPath, new JpegOptions());
                AddConvertedFilesToList(0, fileSource.FileTargetPath, fileSource.FileTargetName);
            }
        }

        /// <summary>
        /// The returned object shares the same filesConverted list, so entries added by later
        /// conversions also show up in it.
        /// </summary>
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
        /// Each output is recorded with its folder and file name separately, and the index tells
        /// outputs of one run apart.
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
    }
}
