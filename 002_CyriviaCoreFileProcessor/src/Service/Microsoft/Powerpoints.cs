/*
 * Renders PowerPoint presentations through Aspose.Slides into one JPEG per slide, a PDF or a
 * first-slide preview image, and records each written file. The constructor checks the source and
 * the target folder before any conversion. Each method opens the presentation anew. Data returns
 * the accumulated list itself, so entries from several calls on one instance add up.
 */
using System.Drawing;
using Aspose.Slides;
using Aspose.Slides.Export;
using Cyrivia.Core.Domain.Storage;
using Cyrivia.Core.FileProcessor.Helper;
using Cyrivia.Core.FileProcessor.Interface;

namespace Cyrivia.Core.FileProcessor.Service.Microsoft
{
    public class Powerpoints : IFileConvertor
    {
        private readonly FileSource fileSource;
        private readonly List<FileSourceConverted> filesConverted;

        public Powerpoints(FileSource fileSource)
        {
            this.fileSource = fileSource;
            filesConverted = [];
            FileType.CheckFileExits(fileSource.FullFileSourcePath);
            FileType.EnsureFolderExists(fileSource.FileTargetPath);
        }

        public void ToJpg()
        {
            using var presentation = new Presentation(fileSource.FullFileSourcePath);
            var counter = presentation.Slides.Count;
            for (var i = 0; i < counter; i++)
            {
                using Bitmap bmp = presentation.Slides[i].GetThumbnail(2, 2);
                // File names count from 1 while FileIndex counts from 0, so Slide_1.jpg has index
                // 0.
                var name = string.Format("Slide_{0}.jpg", i + 1);
                var image = $"{fileSource.FileTargetPath}{Path.DirectorySeparatorChar}{name}";
                bmp.Save(image, System.Drawing.Imaging.ImageFormat.Jpeg);
                AddConvertedFilesToList(i, fileSource.FileTargetPath, name);
            }
        }

        public void ToPdf()
        {
            using (var presentation = new Presentation(fileSource.FullFileSourcePath))
            {
                presentation.Save(fileSource.FullFileTargetPath, SaveFormat.Pdf);
            }
            // The whole deck is saved as one PDF at FullFileTargetPath and listed as a single
            // entry with index 0.
            AddConvertedFilesToList(0, fileSource.FileTargetPath, fileSource.FileTargetName);
        }

        public void ToPreview()
        {
            using (var presentation = new Presentation(fileSource.FullFileSourcePath))
            {
                presentation.Slides[0].GetThumbnail(2, 2).Save(fileSource.FullFileTargetPath,
                    System.Drawing.Imaging.ImageFormat.Jpeg);
            }
            AddConvertedFilesToList(0, fileSource.FileTargetPath, fileSource.FileTargetName);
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
        /// Entries made here set no Metadata.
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
