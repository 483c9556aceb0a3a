using System;
using System.Collections.Generic;
using System.IO;

namespace Cyrivia.Core.Domain.Storage
{
    /// <summary>
    /// A file to convert: where it is read from, where its previews go, and what the conversion made.
    /// </summary>
    public class FileSource
    {
        public Guid Id { get; set; }
        public string FileSourcePath { get; set; }
        public string FileSourceName { get; set; }
        public string FileTargetPath { get; set; }
        public string FileTargetName { get; set; }

        public string FullFileSourcePath => Path.Combine(FileSourcePath, FileSourceName);
        public string FullFileTargetPath => Path.Combine(FileTargetPath, FileTargetName);

        public List<FileSourceConverted> FilesConverted { get; set; }

        /// <summary>
        /// Kind of content found, such as BW, Browzwear, Pointcarre, GLTF, MTL, u3m or Turntable.
        /// </summary>
        public string FileType { get; set; }

        /// <summary>
        /// JSON describing the content.
        /// </summary>
        public string Metadata { get; set; }
    }
}
