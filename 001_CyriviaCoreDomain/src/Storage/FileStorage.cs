/*
 * Locates one version of a stored file. Folder builds a route from the client id, file id and
 * version, and File appends the lower-cased file name. The separator is '/' except when
 * StorageType is FileSystem, where the platform directory separator is used. Container and
 * FileName are lower-cased on each read, and a FileVersion of 0 makes both routes throw.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Cyrivia.Core.Domain.Storage
{
    public class FileStorage
    {
        #region fields

        private string container;
        private string fileSource;
        private string fileName;
        private int fileVersion;
        private int fileLength;
        private StorageType storageType;

        #endregion

        #region Properties

        public Guid Id { get; set; }
        public Guid ClientId { get; set; }
        public List<FilePreview> Preview { get; set; }

        public string Container
        {
            get
            {
                // Because the value is lower-cased on read, a stored "Docs" always comes back as
                // "docs"; reading before a value is set throws.
                return container.ToLower();
            }
            set
            {
                container = value;
            }
        }

        public StorageType StorageType
        {
            get
            {
                return storageType;
            }
            set
            {
                storageType = value;
            }
        }

        public string FileSource
        {
            get
            {
                return fileSource.ToString();
            }
            set
            {
                fileSource = value;
            }
        }

        public string FileName
        {
            get
            {
                // Also lower-cased, so File produces the same path for "Report.PDF" and
                // "report.pdf".
                return fileName.ToLower();
            }
            set
            {
                fileName = value;
            }
        }

        public int FileVersion
        {
            get
            {
                return fileVersion;
            }
            set
            {
                fileVersion = value;
            }
        }

        public int FileLength
        {
            get
            {
                return fileLength;
            }
            set
            {
                fileLength = value;
            }
        }
		public Guid CreatedBy { get; set; }
		public DateTime CreatedDate { get; set; }

		#endregion

		#region Methods

		public string File()
        {
            // For client c, id i, version 3 and name "Report.PDF" this gives "c/i/3/report.pdf".
            var r = String.Format("{0}/{1}",
                Folder(),
                FileName.ToString().ToLower()
            );

            if (storageType == Storage.StorageType.FileSystem)
            {
                // On FileSystem the same parts are joined with Path.DirectorySeparatorChar, giving
                // c\i\3\report.pdf on Windows.
                r = String.Format("{0}{1}{2}",
                    Folder(),
                    Path.DirectorySeparatorChar,
                    FileName.ToString().ToLower()
                );
            }
            return r;
        }

        public string Folder()
        {
            return Folder(this.StorageType, Id, Container, ClientId, FileVersion);
        }

        /// <summary>
        /// Builds the route only from its arguments, so it can be called with values other than
        /// this instance's.
        /// </summary>
        public string Folder(StorageType storageType, Guid id, string container, Guid clientId, int fileVersion)
        {
            // Only 0 is rejected; a negative version passes and appears in the route as, for
            // example, "-1".
            if (fileVersion == 0)
            {
                throw new ArgumentException("Can't construct container route");
            }
            var r = string.Format("{0}/{1}/{2}", 
                    clientId.ToString().ToLower(),
                    id.ToString().ToLower(),
                    fileVersion
                    );
            if (storageType == StorageType.FileSystem)
            {
                // Placeholder {1} appears twice, putting a separator between each of the three
                // parts.
                r = String.Format("{0}{1}{2}{1}{3}", 
                    clientId.ToString().ToLower(),
                    Path.DirectorySeparatorChar,
                    id.ToString().ToLower(),
                    fileVersion
                    );
            }
            return r.ToLower();
        }
        #endregion
    }
}
