/*
 * Renders Excel workbooks through Aspose.Cells into JPEG pages, a PDF or a first-sheet preview,
 * recording every written file in a list that Data hands back. The constructor calls
 * FileType.CheckFileExits and EnsureFolderExists before any conversion. ToJpg walks all worksheets
 * through SheetToJpgExtension, which numbers pages across sheets with the shared pageIndex field.
 * ToPdf adds one entry with index 0 for the file at FullFileTargetPath. Entries accumulate across
 * calls on one instance, and Data returns that same list, not a snapshot.
 */
using Aspose.Cells;
using Aspose.Cells.Drawing;
using Aspose.Cells.Rendering;
using Cyrivia.Core.Domain.Storage;
using Cyrivia.Core.FileProcessor.Helper;
using Cyrivia.Core.FileProcessor.Interface;

namespace Cyrivia.Core.FileProcessor.Service.Microsoft
{
    public class Excels : IFileConvertor
    {
        private readonly FileSource fileSource;
        private readonly List<FileSourceConverted> filesConverted;
        /// <summary>
        /// Running page counter across all worksheets and calls. It is never reset, so a second
        /// ToJpg call continues numbering where the first stopped.
        /// </summary>
        private int pageIndex;

        public Excels(FileSource fileSource)
        {
            this.fileSource = fileSource;
            filesConverted = [];
            FileType.CheckFileExits(fileSource.FullFileSourcePath);
            FileType.EnsureFolderExists(fileSource.FileTargetPath);
        }

        public void ToJpg()
        {
            // 200 dpi in each direction; ToPreview repeats the same settings.
            var options = new ImageOrPrintOptions
            {
                HorizontalResolution = 200,
                VerticalResolution = 200,
                ImageType = ImageType.Jpeg
            };

            var workbook = new Workbook(fileSource.FullFileSourcePath);
            foreach (var sheet in workbook.Worksheets) SheetToJpgExtension(options, sheet);

            // Writes the number of pages rendered so far by this instance to the console.
            Console.WriteLine(pageIndex);
        }

        public void ToPdf()
        {
            var workbook = new Workbook(fileSource.FullFileSourcePath);
            workbook.Save(fileSource.FullFileTargetPath, SaveFormat.Pdf);
            AddConvertedFilesToList(0, fileSource.FileTargetPath, fileSource.FileTargetName);
        }

        public void ToPreview()
        {
            var options = new ImageOrPrintOptions
            {
                HorizontalResolution = 200,
                VerticalResolution = 200,
                ImageType = ImageType.Jpeg
            };

            var workbook = new Workbook(fileSource.FullFileSourcePath);
            var sheet = workbook.Worksheets[0];
            SheetToJpgExtension(options, sheet);
            new SheetRender(sheet, options).ToImage(0, fileSource.FullFileTargetPath);

            // SheetToJpgExtension has already listed each rendered page as worksheet_N.jpg, so
            // this adds one more entry with index 0 for the first page written as FileTargetName.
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
        /// Renders every page of one sheet as worksheet_N.jpg in FileTargetPath, where N is
        /// pageIndex + 1 and FileIndex is pageIndex. For example, a first sheet with two pages and
        /// a second with one give worksheet_1 to worksheet_3 with indices 0, 1 and 2.
        /// </summary>
        private void SheetToJpgExtension(ImageOrPrintOptions options, Worksheet sheet)
        {
            var sheetRender = new SheetRender(sheet, options);

            for (var i = 0; i < sheetRender.PageCount; i++)
            {
                var name = "worksheet_" + (pageIndex + 1) + ".jpg";
                var image = $"{fileSource.FileTargetPath}{Path.DirectorySeparatorChar}{name}";

                sheetRender.ToImage(i, image);
                AddConvertedFilesToList(pageIndex, fileSource.FileTargetPath, name, new Dictionary<string, string>());
                pageIndex++;
            }
        }

        /// <summary>
        /// Entries made without metadata get an empty dictionary, so every entry this class records
        /// has a non-null Metadata.
        /// </summary>
        private void AddConvertedFilesToList(int index, string filePath, string fileName)
        {
            AddConvertedFilesToList(index, filePath, fileName, new Dictionary<string, string>());
        }

        private void AddConvertedFilesToList(int index, string filePath, string fileName,
            Dictionary<string, string> metadata)
        {
            filesConverted.Add(new FileSourceConverted
            {
                FileIndex = index,
                FilePath = filePath,
                FileName = fileName,
                Metadata = metadata
            });
        }
    }
}
