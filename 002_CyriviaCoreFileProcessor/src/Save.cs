using Cyrivia.Core.Domain.Storage;

namespace Cyrivia.Core.FileProcessor
{
    /// <summary>
    /// Converts a local file into previews for the service: one FilePreview per converted file,
    /// pointing at the local file it made.
    /// </summary>
    public class Save
    {
        private readonly Guid companyId;

        /// <param name="storage">Where previews would be stored; ConvertFileLocal keeps them local,
        /// so callers pass null.</param>
        public Save(object storage, Guid companyId)
        {
            this.companyId = companyId;
        }

        /// <summary>
        /// Converts file into outputDir. Returns null when the file's type has no converter.
        /// metadata and metadataType are the JSON description and the kind of content the
        /// converter found (such as "Browzwear" or "Turntable"), null when there is none.
        /// origin, prefix and uploadOvverideUrl are three names for the storage path of the
        /// original file (storage/{companyId}/{fileId}/{version}/{name}) that each preview refers
        /// to; upload and overrideProcess do not change a local conversion.
        /// </summary>
        public IEnumerable<FilePreview> ConvertFileLocal(string file, string outputDir, Guid fileId, int fileVersion,
            out string metadata, out string metadataType, string container = "preview", bool upload = false,
            string prefix = null, string origin = null, string overrideProcess = null, string uploadOvverideUrl = null)
        {
            var fileSource = new FileSource
            {
                Id = fileId,
                FileSourcePath = Path.GetDirectoryName(Path.GetFullPath(file)),
                FileSourceName = Path.GetFileName(file),
                FileTargetPath = Path.GetFullPath(outputDir),
                FileTargetName = Path.GetFileNameWithoutExtension(file) + ".jpg"
            };

            var converted = new Processor(fileSource)
            {
                // A turntable's first top-level file is the source uploaded in place of its zip.
                OnDifferentFileSource = firstExtractedFile => firstExtractedFile
            }.Convert();

            metadata = converted?.Metadata;
            metadataType = converted?.FileType;
            if (converted?.FilesConverted is null)
                return null;

            return converted.FilesConverted.Select(f => new FilePreview
            {
                Id = fileId,
                FileId = fileId.ToString(),
                ClientId = companyId,
                FileVersion = fileVersion,
                Container = container,
                FileSource = f.FullFilePath,
                FileName = f.FileName,
                FileIndex = f.FileIndex,
                Metadata = f.Metadata,
                Origin = origin ?? prefix ?? uploadOvverideUrl
            }).ToList();
        }
    }
}
