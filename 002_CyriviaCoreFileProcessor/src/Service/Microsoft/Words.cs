/*
 * Converts Word documents with Aspose.Words into one JPEG per page, a PDF, or a JPEG of the first
 * page as a preview, and records each output for Data() to return. Page images are rendered at 200
 * dpi with JPEG quality 100.
 */
using System.Drawing.Imaging;
using Cyrivia.Core.FileProcessor.Interface;
using Cyrivia.Core.FileProcessor.Helper;
using Cyrivia.Core.Domain.Storage;
using Aspose.Words;
using Aspose.Words.Saving;
using System.Collections.Generic;
using System.IO;

namespace Cyrivia.Core.FileProcessor.Service.Microsoft
{
    public class Words : IFileConvertor
    {
        private readonly FileSource fileSource;
        private readonly List<FileSourceConverted> filesConverted;

        public Words(FileSource fileSource)
        {
            this.fileSource = fileSource;
            filesConverted = new List<FileSourceConverted>();

            FileType.CheckFileExits(fileSource.FullFileSourcePath);
            FileType.EnsureFolderExists(fileSource.FileTargetPath);
        }

        #region 转换文件

        /// <summary>
        /// The document is loaded once and rendered page by page, with PageSet picking a single
        /// zero-based page for each Save.
        /// </summary>
        public void ToJpg()
        {
            Document document = new Document(fileSource.FullFileSourcePath);
            int pageCount = document.PageCount;

            for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
            {
                // A fresh options object for each page means one iteration's page selection never
                // carries into the next.
                ImageSaveOptions options = new ImageSaveOptions(SaveFormat.Jpeg);
                options.JpegQuality = 100;
                options.Resolution = 200;
                options.PageSet = new PageSet(pageIndex);
                // File names count from 1 while FileIndex counts from 0, so the third page is
                // saved as Page_3.jpg and recorded with index 2.
                string fileName = $"Page_{pageIndex + 1}.jpg";
                string filePath = $"{fileSource.FileTargetPath}{Path.DirectorySeparatorChar}{fileName}";

                document.Save(filePath, options);
                AddConvertedFilesToList(pageIndex, fileSource.FileTargetPath, fileName);
            }
        }

        public void ToPdf()
        {
            // Saves the whole document as PDF to the full target path and records it with index 0.
            new Document(fileSource.FullFileSourcePath).Save(fileSource.FullFileTargetPath, SaveFormat.Pdf);
            AddConvertedFilesToList(0, fileSource.FileTargetPath, fileSource.FileTargetName);
        }

        public void ToPreview()
        {
            ImageSaveOptions options = new ImageSaveOptions(SaveFormat.Jpeg);
            // Only the first page (index 0) is rendered, at the same quality and resolution as
            // ToJpg, and written to the full target path.
            options.PageSet = new PageSet(0);
            options.JpegQuality = 100;
            options.Resolution = 200;

            new Document(fileSource.FullFileSourcePath).Save(fileSource.FullFileTargetPath, options);
            AddConvertedFilesToList(0, fileSource.FileTargetPath, fileSource.FileTargetName);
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
               Id = this.fileSource.Id,
               FileSourcePath = this.fileSource.FileSourcePath,
               FileSourceName = this.fileSource.FileSourceName,
               FileTargetPath = this.fileSource.FileTargetPath,
               FileTargetName = this.fileSource.FileTargetName,
               FilesConverted = this.filesConverted
           };

        private void AddConvertedFilesToList(int index, string filePath, string fileName)
        {
            filesConverted.Add(new FileSourceConverted { FileIndex = index, FilePath = filePath, FileName = fileName });
        }
        #endregion
    }
}
