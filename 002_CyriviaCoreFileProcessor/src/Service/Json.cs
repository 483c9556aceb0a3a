/*
 * Wraps the whole text of a JSON file into a single converted-file entry, so the content travels
 * on as metadata instead of as a new file.
 */
using System.Text.Json;
using Cyrivia.Core.Domain.Storage;


namespace Cyrivia.Core.FileProcessor.Service
{
    public class Json
    {
        private readonly FileSource fileSource;

        public Json(FileSource fs)
        {
            fileSource = fs;
        }

        public FileSource Data()
        {
            var fileSourceOutput = new FileSource
            {
                FilesConverted= []
            };

            using var sr = new StreamReader(fileSource.FullFileSourcePath);
            // The full text is read into memory and stored unparsed under the "Json" key of an
            // entry with FileIndex 0. The returned FileSource sets only FilesConverted.
            var json = sr.ReadToEnd();
            fileSourceOutput.FilesConverted.Add(new FileSourceConverted
            {
                Id = fileSource.Id,
                FileIndex = 0,
                FileName = Path.GetFileName(fileSource.FullFileSourcePath),
                FilePath = Path.GetDirectoryName(fileSource.FullFileSourcePath),
                Metadata = new Dictionary<string, string>()
                {
                    {"Json" ,json}
                }
            });
            return fileSourceOutput;
        }
    }
}
