/*
 * Converts an EPS-type image into a single JPEG, a PDF or a preview JPEG, and records each output
 * for Data() to return. The JPEG route uses ImageMagick and fits the picture into a 2000-pixel
 * box. The PDF and preview routes load the file with Aspose.Imaging and save it with that format's
 * default options.
 */
using System.Collections.Generic;
using System.IO;
using Aspose.Imaging;
using Aspose.Imaging.ImageOptions;
using ImageMagick;
using Cyrivia.Core.Domain.Storage;
using Cyrivia.Core.FileProcessor.Interface;
using Cyrivia.Core.FileProcessor.Helper;

namespace Cyrivia.Core.FileProcessor.Service.Common
{
    public class Epss : IFileConvertor
    {
        private readonly FileSource fileSource;
        private readonly List<FileSourceConverted> filesConverted;

        public Epss(FileSource fileSource)
        {
            this.fileSource = fileSource;
            filesConverted = new List<FileSourceConverted>();

            FileType.CheckFileExits(fileSource.FullFileSourcePath);
            FileType.EnsureFolderExists(fileSource.FileTargetPath);
        }

        #region 转换文件

        /// <summary>
        /// Writes a single file named Frame_0.jpg into the target folder and records it with index
        /// 0.
        /// </summary>
        public void ToJpg()
        {
            int index = 0;
            string fileName = $"Frame_{index}.jpg";
            string filePath = $"{fileSource.FileTargetPath}{Path.DirectorySeparatorChar}{fileName}";

            using (var image = new MagickImage(fileSource.FullFileSourcePath))
            {
                // The single value sets both width and height, and because the aspect ratio is
                // kept the image fits inside 2000 x 2000. For example, a 3000 x 1500 drawing
                // becomes 2000 x 1000, and a smaller one is enlarged until one side reaches 2000.
                var size = new MagickGeometry(2000);
                size.IgnoreAspectRatio = false;

                image.Format = MagickFormat.Jpeg;
                image.Resize(size);
                image.Write(filePath);
            }

            AddConvertedFilesToList(index, fileSource.FileTargetPath, fileName);
        }

        public void ToPdf()
        {
            // The entry is added inside the using block after Save returns, so a failed save
            // records nothing.
            using (Image image = Image.Load(fileSource.FullFileSourcePath))
            {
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
