/*
 * Dispatches Office documents to the matching Microsoft converter by file extension and collects
 * what they produce. Each To* method switches on the extension taken from FileSourceName.
 * Spreadsheets go to Excels, doc, docx and "one" files to Words, and presentations to Powerpoints.
 * Project and Visio extensions are accepted but produce nothing, and anything else throws
 * ArgumentException. Every dispatch builds a fresh inner converter, runs one conversion and copies
 * its entries into this class's own list through GetFiles. That list only grows, so calling
 * several To* methods on one instance returns all their entries together from Data.
 */
using Cyrivia.Core.Domain.Storage;
using Cyrivia.Core.FileProcessor.Helper;
using Cyrivia.Core.FileProcessor.Interface;
using Microsoft = Cyrivia.Core.FileProcessor.Service.Microsoft;

namespace Cyrivia.Core.FileProcessor.Service
{
    public class Office : IFileConvertor
    {
        private readonly FileSource fileSource;
        private readonly string fileType;
        /// <summary>
        /// Shared by every conversion on this instance; Data hands out this same list.
        /// </summary>
        private readonly List<FileSourceConverted> filesConverted;

        public Office(FileSource fileSource)
        {
            this.fileSource = fileSource;
            // Read once here. The switches compare it exactly against lower-case labels.
            fileType = FileType.GetFileExtention(fileSource.FileSourceName);
            filesConverted = [];
        }

        /// <summary>
        /// Copies each inner entry, keeping index, path, name and the same Metadata dictionary but
        /// assigning a new Guid, so the inner converter's Id is not kept.
        /// </summary>
        private void GetFiles(List<FileSourceConverted> files)
        {
            foreach (var f in files)
                filesConverted.Add(new FileSourceConverted
                {
                    FileIndex = f.FileIndex,
                    FilePath = f.FilePath,
                    FileName = f.FileName,
                    Metadata = f.Metadata,
                    Id = Guid.NewGuid()
                });
        }

        private void ConvertPptToJpeg()
        {
            // The inner converter receives this instance's FileSource unchanged, so its output
            // paths come from the same FileTargetPath and FileTargetName.
            var powerpoints = new Microsoft.Powerpoints(fileSource);
            powerpoints.ToJpg();
            GetFiles(powerpoints.Data().FilesConverted);
        }

        private void ConvertDocToJpeg()
        {
            var words = new Microsoft.Words(fileSource);
            words.ToJpg();
            GetFiles(words.Data().FilesConverted);
        }

        private void ConvertXlsToJpeg()
        {
            var excels = new Microsoft.Excels(fileSource);
            excels.ToJpg();
            GetFiles(excels.Data().FilesConverted);
        }


        private void ConvertPptToPdf()
        {
            var powerpoints = new Microsoft.Powerpoints(fileSource);
            powerpoints.ToPdf();
            GetFiles(powerpoints.Data().FilesConverted);
        }

        private void ConvertDocToPdf()
        {
            var words = new Microsoft.Words(fileSource);
            words.ToPdf();
            GetFiles(words.Data().FilesConverted);
        }

        private void ConvertXlsToPdf()
        {
            var excels = new Microsoft.Excels(fileSource);
            excels.ToPdf();
            GetFiles(excels.Data().FilesConverted);
        }

        private void ConvertPptToPreview()
        {
            var powerpoints = new Microsoft.Powerpoints(fileSource);
            powerpoints.ToPreview();
            GetFiles(powerpoints.Data().FilesConverted);
        }

        private void ConvertDocToPreview()
        {
            var words = new Microsoft.Words(fileSource);
            words.ToPreview();
            GetFiles(words.Data().FilesConverted);
        }

        private void ConvertXlsToPreview()
        {
            var excels = new Microsoft.Excels(fileSource);
            excels.ToPreview();
            GetFiles(excels.Data().FilesConverted);
        }


        /// <summary>
        /// A new FileSource is built on each call, but it shares the filesConverted list, so later
        /// conversions also show up in an object returned earlier.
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

        public void ToJpg()
        {
            switch (fileType)
            {
                case "xls":
                case "xlsx":
                    ConvertXlsToJpeg();
                    break;
                case "doc":
                case "one":
                case "docx":
                    ConvertDocToJpeg();
                    break;
                case "ppt":
                case "pptx":
                    ConvertPptToJpeg();
                    break;
                // These four extensions are accepted without any work: the call returns normally
                // and Data reports no entries for them.
                case "mpp":
                case "mpx":
                case "vsd":
                case "vsdx":
                    //do nothing
                    break;
                default:
                    // Unknown extensions fail before any converter is created; for example, "txt"
                    // throws with "Can't load file type: TXT".
                    throw new ArgumentException($"Can't load file type: {fileType.ToUpper()}");
            }
        }

        /// <summary>
        /// ToPdf and ToPreview use the same grouping as ToJpg, so a new extension has to be added
        /// to all three switches.
        /// </summary>
        public void ToPdf()
        {
            switch (fileType)
            {
                case "xls":
                case "xlsx":
                    ConvertXlsToPdf();
                    break;
                case "doc":
                case "one":
                case "docx":
                    ConvertDocToPdf();
                    break;
                case "ppt":
                case "pptx":
                    ConvertPptToPdf();
                    break;
                case "mpp":
                case "mpx":
                case "vsd":
                case "vsdx":
                    //do nothing
                    break;
                default:
                    throw new ArgumentException($"Can't load file type: {fileType.ToUpper()}");
            }
        }

        public void ToPreview()
        {
            switch (fileType)
            {
                case "xls":
                case "xlsx":
                    ConvertXlsToPreview();
                    break;
                case "doc":
                case "one":
                case "docx":
                    ConvertDocToPreview();
                    break;
                case "ppt":
                case "pptx":
                    ConvertPptToPreview();
                    break;
                case "mpp":
                case "mpx":
                case "vsd":
                case "vsdx":
                    //do nothing
                    break;
                default:
                    throw new ArgumentException($"Can't load file type: {fileType.ToUpper()}");
            }
        }
    }
}
