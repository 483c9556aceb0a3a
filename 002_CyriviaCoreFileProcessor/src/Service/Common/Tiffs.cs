/*
 * Converts TIFF images into a bounded JPEG, a PDF or a preview JPEG, and records each output for
 * Data() to return. ToJpg uses ImageMagick and rescales the stored resolution along with the
 * pixels, so the printed size is kept. ToPdf and ToPreview load the file with Aspose.Imaging and
 * save it with default options.
 */
using System.Collections.Generic;
using System.IO;
using ImageMagick;
using Cyrivia.Core.Domain.Storage;
using Cyrivia.Core.FileProcessor.Interface;
using Cyrivia.Core.FileProcessor.Helper;
using Aspose.Imaging;
using Aspose.Imaging.ImageOptions;

namespace Cyrivia.Core.FileProcessor.Service.Common
{
    public class Tiffs : IFileConvertor
    {
        private readonly FileSource fileSource;
        private readonly List<FileSourceConverted> filesConverted;

        public Tiffs(FileSource fileSource)
        {
            this.fileSource = fileSource;
            filesConverted = new List<FileSourceConverted>();

            FileType.CheckFileExits(fileSource.FullFileSourcePath);
            FileType.EnsureFolderExists(fileSource.FileTargetPath);
        }

        #region 转换文件

        /// <summary>
        /// Writes one file, Frame_0.jpg, into the target folder and records it with index 0.
        /// </summary>
        public void ToJpg()
        {
            int index = 0;
            string fileName = $"Frame_{index}.jpg";
            string filePath = $"{fileSource.FileTargetPath}{Path.DirectorySeparatorChar}{fileName}";

            using (var image = new MagickImage(fileSource.FullFileSourcePath))
            {
                // Fits the image inside 2000 x 2000 while keeping its proportions; smaller images
                // are enlarged until one side reaches 2000.
                var size = new MagickGeometry(2000, 2000);
                size.IgnoreAspectRatio = false;

                image.Format = MagickFormat.Jpeg;

                // The dimensions are captured before Scale changes them, because the density
                // update needs the ratio of new size to old size.
                var originalWidth = image.Width;
                var originalHeight = image.Height;

                image.Scale(size);
                // Density scales by the same factor as the pixels, so the physical size stays the
                // same. For example, a 4000 x 3000 scan at 300 dpi becomes 2000 x 1500 at 150 dpi
                // (2000 x 300 / 4000).
                image.Density = new Density(
                    image.Width * image.Density.X / originalWidth,
                    image.Height * image.Density.Y / originalHeight);
                image.Write(filePath);
            }

            AddConvertedFilesToList(index, fileSource.FileTargetPath, fileName);
        }

        public void ToPdf()
        {
            using (Image image = Image.Load(fileSource.FullFileSourcePath))
            { 
                // The entry is added after Save returns, so a failed save records nothing.
                image.Save(fileSource.FullFileTargetPath, new PdfOptions());
                AddConvertedFilesToList(0, fileSource.FileTargetPath, fileSource.FileTargetName);
            }
        }

        public void ToPreview()
        {
            using (Image image = Image.Load(fileSource.FullFileSourcePath))
            {

                image.Save(fileSource.FullFileTargetPath, new JpegOptions());
                AddConvertedFilesToList(0, fileSource.FileTargetPath, fileSource.FileTargetName);
            }
        }
        #endregion

        #region 公共方法

        /// <summary>
        /// Returns the source's identity fields together with this instance's list of recorded
        /// outputs.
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
