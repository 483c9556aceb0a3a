/*
 * Dispatches raster images to the converter for their extension and collects the files they write.
 * ToJpg, ToPdf and ToPreview switch on the extension read from FileSourceName. jpg, jpeg, gif, png
 * and bmp go to Common.Jpegs, tif and tiff to Common.Tiffs, and psd to Adobe.Photoshops. Each call
 * creates a fresh inner converter, runs one conversion and copies its entries into this instance's
 * list. That list only grows and is shared with every FileSource that Data returns. Bw uses this
 * class to turn its extracted preview.jpg into output.
 */
using Cyrivia.Core.Domain.Storage;
using Cyrivia.Core.FileProcessor.Helper;
using Cyrivia.Core.FileProcessor.Interface;
using Adobe = Cyrivia.Core.FileProcessor.Service.Adobe;
using Common = Cyrivia.Core.FileProcessor.Service.Common;

namespace Cyrivia.Core.FileProcessor.Service
{
    public class Raster : IFileConvertor
    {
        private readonly FileSource fileSource;
        private readonly string fileType;
        /// <summary>
        /// Appended to by every conversion on this instance and never cleared.
        /// </summary>
        private readonly List<FileSourceConverted> filesConverted;

        public Raster(FileSource fileSource)
        {
            // The constructor only reads the extension; it does not look at the file itself.
            this.fileSource = fileSource;
            fileType = FileType.GetFileExtention(fileSource.FileSourceName);
            filesConverted = [];
        }

        /// <summary>
        /// Each copy keeps index, path and name and gets a new Guid. Metadata from the inner
        /// converter is not carried over, unlike the copies made in Office and Vector.
        /// </summary>
        private void GetFiles(List<FileSourceConverted> files)
        {
            foreach (var f in files)
                filesConverted.Add(new FileSourceConverted
                {
                    FileIndex = f.FileIndex,
                    FilePath = f.FilePath,
                    FileName = f.FileName,
                    Id = Guid.NewGuid()
                });
        }

        private void ConvertPsdToJpeg()
        {
            var photoshops = new Adobe.Photoshops(fileSource);
            photoshops.ToJpg();
            GetFiles(photoshops.Data().FilesConverted);
        }

        private void ConvertTiffToJpeg()
        {
            var tiffs = new Common.Tiffs(fileSource);
            tiffs.ToJpg();
            GetFiles(tiffs.Data().FilesConverted);
        }

        private void ConvertJpegToJpeg()
        {
            var jpegs = new Common.Jpegs(fileSource);
            jpegs.ToJpg();
            GetFiles(jpegs.Data().FilesConverted);
        }


        private void ConvertPsdToPdf()
        {
            var photoshops = new Adobe.Photoshops(fileSource);
            photoshops.ToPdf();
            GetFiles(photoshops.Data().FilesConverted);
        }

        private void ConvertTiffToPdf()
        {
            var tiffs = new Common.Tiffs(fileSource);
            tiffs.ToPdf();
            GetFiles(tiffs.Data().FilesConverted);
        }

        private void ConvertJpegToPdf()
        {
            var jpegs = new Common.Jpegs(fileSource);
            jpegs.ToPdf();
            GetFiles(jpegs.Data().FilesConverted);
        }


        private void ConvertPsdToPreview()
        {
            var photoshops = new Adobe.Photoshops(fileSource);
            photoshops.ToPreview();
            GetFiles(photoshops.Data().FilesConverted);
        }

        private void ConvertTiffToPreview()
        {
            var tiffs = new Common.Tiffs(fileSource);
            tiffs.ToPreview();
            GetFiles(tiffs.Data().FilesConverted);
        }

        private void ConvertJpegToPreview()
        {
            var jpegs = new Common.Jpegs(fileSource);
            jpegs.ToPreview();
            GetFiles(jpegs.Data().FilesConverted);
        }

        /// <summary>
        /// Each call creates a new FileSource but hands over the same list, so entries added after
        /// the call still appear in it.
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
                case "jpg":
                case "jpeg":
                case "gif":
                case "png":
                case "bmp":
                    ConvertJpegToJpeg();
                    break;
                case "tif":
                case "tiff":
                    ConvertTiffToJpeg();
                    break;
                case "psd":
                    ConvertPsdToJpeg();
                    break;
                // ToJpg falls back to Jpegs for any extension it doesn't list, such as "webp",
                // whereas ToPdf and ToPreview throw ArgumentException for it.
                default:
                    ConvertJpegToJpeg();
                    break;
            }
        }

        public void ToPdf()
        {
            switch (fileType)
            {
                case "jpg":
                case "jpeg":
                case "gif":
                case "png":
                case "bmp":
                    ConvertJpegToPdf();
                    break;
                case "tif":
                case "tiff":
                    ConvertTiffToPdf();
                    break;
                case "psd":
                    ConvertPsdToPdf();
                    break;
                default:
                    // The message shows the extension in upper case; for example, "webp" gives
                    // "Can't load file type: WEBP".
                    throw new ArgumentException($"Can't load file type: {fileType.ToUpper()}");
            }
        }

        public void ToPreview()
        {
            switch (fileType)
            {
                case "jpg":
                case "jpeg":
                case "gif":
                case "png":
                case "bmp":
                    ConvertJpegToPreview();
                    break;
                case "tif":
                case "tiff":
                    ConvertTiffToPreview();
                    break;
                case "psd":
                    ConvertPsdToPreview();
                    break;
                default:
                    throw new ArgumentException($"Can't load file type: {fileType.ToUpper()}");
            }
        }
    }
}
