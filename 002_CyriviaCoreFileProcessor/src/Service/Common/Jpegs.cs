/*
 * Turns a raster image into a bounded JPEG, a PDF or a preview JPEG, and records the single output
 * of each call for Data() to return. ToJpg uses ImageMagick to orient, fit and flatten the
 * picture, while ToPdf and ToPreview go through Aspose.Imaging.
 */
using System.Collections.Generic;
using Aspose.Imaging;
using Aspose.Imaging.ImageOptions;
using ImageMagick;
using Cyrivia.Core.Domain.Storage;
using Cyrivia.Core.FileProcessor.Interface;
using Cyrivia.Core.FileProcessor.Helper;

namespace Cyrivia.Core.FileProcessor.Service.Common
{
    public class Jpegs : IFileConvertor
    {
        private readonly FileSource fileSource;
        private readonly List<FileSourceConverted> filesConverted;

        public Jpegs(FileSource fileSource)
        {
            this.fileSource = fileSource;
            filesConverted = new List<FileSourceConverted>();

            FileType.CheckFileExits(fileSource.FullFileSourcePath);
            FileType.EnsureFolderExists(fileSource.FileTargetPath);
        }

        #region 转换文件

        /// <summary>
        /// Writes straight to FullFileTargetPath and records FileTargetName with index 0.
        /// </summary>
        public void ToJpg()
        {
            using (var image = new MagickImage(fileSource.FullFileSourcePath))
            {
                // Fits the image into a 2000 x 2000 box while keeping its proportions, so 4000 x
                // 3000 becomes 2000 x 1500.
                var geometry = new MagickGeometry(2000, 2000);
                geometry.IgnoreAspectRatio = false; 

                // Applying the orientation tag before scaling fits the box to the image as it is
                // displayed, and the written JPEG no longer depends on viewers honouring that tag.
                image.AutoOrient();

                image.Format = MagickFormat.Jpeg;
                image.Scale(geometry);
                // The background colour must be set first: Alpha(Background) gives fully
                // transparent pixels this white, so they come out white once JPEG drops the alpha
                // channel.
                image.BackgroundColor = new MagickColor(MagickColor.FromRgb(255, 255, 255));
                image.Alpha(AlphaOption.Background);
                image.Write(fileSource.FullFileTargetPath);
            }

            AddConvertedFilesToList(0, fileSource.FileTargetPath, fileSource.FileTargetName);
        }

        public void ToPdf()
        {
            // The entry is added after Save returns, so a failed save records nothing.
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
