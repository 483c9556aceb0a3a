/*
 * Describes one converted file by id, directory, file name, index and string metadata.
 * FullFilePath joins the directory and name with Path.Combine, so both must be set before it or
 * their getters are read.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Cyrivia.Core.Domain.Storage
{
    public class FileSourceConverted
    {
        #region fields

        private string filePath;
        private string fileName;
        private int fileIndex;
        private Dictionary<string, string> _metadata;

        #endregion

        #region Properties

        public Guid Id { get; set; }

        public Dictionary<string, string> Metadata
        {
            get
            {
                // An empty dictionary is stored on first read, so entries added through this
                // getter are kept.
                return _metadata ??= new Dictionary<string, string>();
            }
            // Null may be assigned; the next read of Metadata then stores and returns a new empty
            // dictionary.
            set
            {
                _metadata = value;
            }
        }

        /// <summary>
        /// Combines FilePath and FileName.
        /// </summary>
        public string FullFilePath => Path.Combine(filePath, fileName);

        /// <summary>
        /// When FileName is an absolute path, Path.Combine returns it alone and this directory is
        /// dropped from FullFilePath.
        /// </summary>
        public string FilePath
        {
            get
            {
                // Throws if the path was never set.
                return filePath.ToString();
            }
            set
            {
                filePath = value;
            }
        }

        public string FileName
        {
            get
            {
                // As with FilePath, reading before a name is set throws.
                return fileName.ToString();
            }
            set
            {
                fileName = value;
            }
        }

        public int FileIndex
        {
            get
            {
                return fileIndex;
            }
            set
            {
                fileIndex = value;
            }
        }

        #endregion
    }
}
