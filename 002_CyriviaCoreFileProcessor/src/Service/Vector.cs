/*
 * Dispatches vector and page-description files to the converter for their extension and collects
 * what they produce. Each To* method switches on the extension from FileSourceName. pdf goes to
 * Common.Pdfs, eps and ps to Common.Epss, and svg to Adobe.Svgs. ai goes to Pdfs for JPEG output
 * but to Adobe.Illustrators for PDF and preview, and any other extension throws ArgumentException.
 * Every dispatch uses a fresh inner converter whose entries are copied, Metadata included, into
 * this instance's list. The list only grows across calls and is shared with each FileSource that
 * Data returns.
 */
using Cyrivia.Core.Domain.Storage;
using Cyrivia.Core.FileProcessor.Helper;
using Cyrivia.Core.FileProcessor.Interface;
using Adobe = Cyrivia.Core.FileProcessor.Service.Adobe;
using Common = Cyrivia.Core.FileProcessor.Service.Common;

namespace Cyrivia.Core.FileProcessor.Service
{
    public class Vector : IFileConvertor
    {
        private readonly FileSource fileSource;
        private readonly string fileType;
        /// <summary>
        /// Filled only through GetFiles; every conversion on this instance appends here.
        /// </summary>
        private readonly List<FileSourceConverted> filesConverted;

        public Vector(FileSource fileSource)
        {
            this.fileSource = fileSource;
            fileType = FileType.GetFileExtention(fileSource.FileSourceName);
            filesConverted = [];
        }

        /// <summary>
        /// Copies each inner entry with a new Guid and keeps the same Metadata dictionary, not a
        /// copy, so whatever the inner converter stored there reaches callers of Data.
        /// </summary>
        private void GetFiles(List<FileSourceConverted> files)
        {
            foreach (var f in files)
                filesConverted.Add(new FileSourceConverted
                {
                    FileIndex = f.FileIndex,
                    FilePath = f.FilePath,
                    FileName = f.FileName,
                    Id = Guid.NewGuid(),
                    Metadata = f.Metadata
                });
        }

        /// <summary>
        /// PDFs go to Pdfs, whose ToJpg also reads the tags of each page.
        /// </summary>
        private void ConvertPdfToJpeg()
        {
            var pdfs = new Common.Pdfs(fileSource);
            pdfs.ToJpg();
            GetFiles(pdfs.Data().FilesConverted);
        }

        /// <summary>
        /// AI files go to Pdfs as well, so their pages carry their tags too.
        /// </summary>
        private void ConvertAiToJpeg()
        {
            var pdfs = new Common.Pdfs(fileSource);
            pdfs.ToJpg();
            GetFiles(pdfs.Data().FilesConverted);
        }

        private void ConvertEpsToJpeg()
        {
            var epss = new Common.Epss(fileSource);
            epss.ToJpg();
            GetFiles(epss.Data().FilesConverted);
        }

        private void ConvertSvgToJpeg()
        {
            var svgs = new Adobe.Svgs(fileSource);
            svgs.ToJpg();
            GetFiles(svgs.Data().FilesConverted);
        }


        private void ConvertPdfToPdf()
        {
            var pdfs = new Common.Pdfs(fileSource);
            pdfs.ToPdf();
            GetFiles(pdfs.Data().FilesConverted);
        }

        /// <summary>
        /// For PDF and preview output an AI file goes to Illustrators, so the JPEG and PDF results
        /// for one AI file come from different converters.
        /// </summary>
        private void ConvertAiToPdf()
        {
            var illustrators = new Adobe.Illustrators(fileSource);
            illustrators.ToPdf();
            GetFiles(illustrators.Data().FilesConverted);
        }

        private void ConvertEpsToPdf()
        {
            var epss = new Common.Epss(fileSource);
            epss.ToPdf();
            GetFiles(epss.Data().FilesConverted);
        }

        private void ConvertSvgToPdf()
        {
            var svgs = new Adobe.Svgs(fileSource);
            svgs.ToPdf();
            GetFiles(svgs.Data().FilesConverted);
        }


        private void ConvertPdfToPreview()
        {
            var pdfs = new Common.Pdfs(fileSource);
            pdfs.ToPreview();
            GetFiles(pdfs.Data().FilesConverted);
        }

        private void ConvertAiToPreview()
        {
            var illustrators = new Adobe.Illustrators(fileSource);
            illustrators.ToPreview();
            GetFiles(illustrators.Data().FilesConverted);
        }

        private void ConvertEpsToPreview()
        {
            var epss = new Common.Epss(fileSource);
            epss.ToPreview();
            GetFiles(epss.Data().FilesConverted);
        }

        private void ConvertSvgToPreview()
        {
            var svgs = new Adobe.Svgs(fileSource);
            svgs.ToPreview();
            GetFiles(svgs.Data().FilesConverted);
        }

        /// <summary>
        /// A new FileSource is built on each call, but it shares filesConverted, so later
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

        public void ToJpg()
        {
            switch (fileType)
            {
                case "ai":
                    ConvertAiToJpeg();
                    break;
                // eps and ps share the Epss converter in all three switches.
                case "eps":
                case "ps":
                    ConvertEpsToJpeg();
                    break;
                case "svg":
                    ConvertSvgToJpeg();
                    break;
                case "pdf":
                    ConvertPdfToJpeg();
                    break;
                default:
                    // Unknown extensions throw before any converter runs; for example, "cdr" gives
                    // "Can't load file type: CDR". ToPdf and ToPreview behave the same.
                    throw new ArgumentException($"Can't load file type: {fileType.ToUpper()}");
            }
        }

        public void ToPdf()
        {
            switch (fileType)
            {
                case "ai":
                    ConvertAiToPdf();
                    break;
                case "eps":
                case "ps":
                    ConvertEpsToPdf();
                    break;
                case "svg":
                    ConvertSvgToPdf();
                    break;
                case "pdf":
                    ConvertPdfToPdf();
                    break;
                default:
                    throw new ArgumentException($"Can't load file type: {fileType.ToUpper()}");
            }
        }

        /// <summary>
        /// Uses the same grouping as ToPdf: a new extension must be added to all three switches,
        /// and for ai the target differs from ToJpg.
        /// </summary>
        public void ToPreview()
        {
            switch (fileType)
            {
                case "ai":
                    ConvertAiToPreview();
                    break;
                case "eps":
                case "ps":
                    ConvertEpsToPreview();
                    break;
                case "svg":
                    ConvertSvgToPreview();
                    break;
                case "pdf":
                    ConvertPdfToPreview();
                    break;
                default:
                    throw new ArgumentException($"Can't load file type: {fileType.ToUpper()}");
            }
        }
    }
}
