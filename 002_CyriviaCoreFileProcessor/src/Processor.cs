using Cyrivia.Core.Domain.Storage;
using Cyrivia.Core.FileProcessor.Helper;
using Cyrivia.Core.FileProcessor.Service;

namespace Cyrivia.Core.FileProcessor
{
    /// <summary>
    /// Picks the converter for a file by its category (Helper/FileType.Get) and returns what it
    /// made. CAD files and unknown types have no converter: Convert returns null for them.
    /// </summary>
    public class Processor
    {
        /// <summary>
        /// An archive was turned into another package (a u3ma), which now stands for the original.
        /// </summary>
        public delegate void OriginChanged(string newZipPath);

        /// <summary>
        /// Returns the local file to use as the source of a turntable instead of its zip.
        /// </summary>
        public delegate string DifferentFileSource(string firstExtractedFile);

        /// <summary>
        /// A file of an unpacked asset (glTF) that belongs with the converted entry at fileIndex.
        /// </summary>
        public delegate void AddedFileToTargetDir(string fullPath, string relPath, int fileIndex);

        private readonly FileSource fileSource;

        public Processor(FileSource fileSource)
        {
            this.fileSource = fileSource;
        }

        public OriginChanged OnOriginChanged { get; set; }
        public DifferentFileSource OnDifferentFileSource { get; set; }
        public AddedFileToTargetDir OnAddedFileToTargetDir { get; set; }

        public FileSource Convert()
        {
            switch (FileType.Get(fileSource.FileSourceName))
            {
                case "Vector":
                    var vector = new Vector(fileSource);
                    vector.ToJpg();
                    return vector.Data();
                case "Raster":
                    var raster = new Raster(fileSource);
                    raster.ToJpg();
                    return raster.Data();
                case "Office":
                    var office = new Office(fileSource);
                    office.ToJpg();
                    return office.Data();
                case "ZipArchive":
                    return new Archive(fileSource)
                    {
                        OnOriginChanged = OnOriginChanged,
                        OnDifferentFileSource = OnDifferentFileSource,
                        OnAddedFileToTargetDir = OnAddedFileToTargetDir
                    }.Data();
                case "Json":
                    return new Json(fileSource).Data();
                case "Bw":
                    return new Bw(fileSource).Data();
                default:
                    return null;
            }
        }
    }
}
