/*
 * Pulls an embedded preview image out of a SQLite database file and turns it into JPEG output.
 * Data opens the file at FullFileSourcePath and reads the content blob of every file_tree row
 * named folder.jpg. It writes that blob as preview.jpg in the parent of FileTargetPath and hands
 * the image to Raster, whose converted-file list becomes the result. The returned FileSource
 * always has FileType "BW"; when no row holds content, its FilesConverted list is empty.
 */
using System.Data.SQLite;
using Cyrivia.Core.Domain.Storage;
using Cyrivia.Core.FileProcessor.Interface;

namespace Cyrivia.Core.FileProcessor.Service
{
    public class Bw
    {
        private readonly FileSource fileSource;

        public Bw(FileSource fs)
        {
            fileSource = fs;
        }

        public FileSource Data()
        {
            var fileSourceOutput = new FileSource
            {
                FilesConverted = [],
                FileType = "BW"
            };

            // Both preview.jpg and Raster's target live in the parent of FileTargetPath, so that
            // folder is created first; for example, a target of "/out/x/page" gives "/out/x".
            var outputPath = Directory.GetParent(fileSource.FileTargetPath).ToString();
            Directory.CreateDirectory(outputPath);

            using var m_dbConnection =
                new SQLiteConnection($"Data Source={fileSource.FullFileSourcePath};Version=3;New=True;Compress=True;");
            m_dbConnection.Open();

            using (var transaction = m_dbConnection.BeginTransaction())
            {
                using (var command = new SQLiteCommand(m_dbConnection))
                {
                    command.CommandText = $"SELECT content FROM file_tree WHERE filename='folder.jpg'";
                    using (var reader = command.ExecuteReader())
                    {
                        // Each matching row overwrites the same preview.jpg and replaces
                        // FilesConverted, so with several rows only the last one's output is
                        // returned. Rows whose content is null or DBNull are skipped.
                        while (reader.Read())
                            if (reader["content"] != null && !Convert.IsDBNull(reader["content"]))
                            {
                                byte[] thumbnail = (byte[])reader["content"];
                                File.WriteAllBytes(Path.Combine(outputPath, $"preview.jpg"), thumbnail);

                                var fileSourcePreview = new FileSource
                                {
                                    Id = fileSource.Id,
                                    FileSourcePath =
                                        Path.GetDirectoryName(Path.Combine(outputPath, $"preview.jpg")),
                                    FileSourceName = Path.GetFileName(Path.Combine(outputPath, $"preview.jpg")),
                                    FileTargetPath = Directory.GetParent(fileSource.FileTargetPath).ToString(),
                                    FileTargetName = fileSource.FileTargetName
                                };

                                // Raster picks its converter from the extension of FileSourceName,
                                // here preview.jpg, while FileTargetName is taken over from the
                                // database source.
                                var fileSourceRaster = new Raster(fileSourcePreview);
                                fileSourceRaster.ToJpg();
                                fileSourceOutput.FilesConverted = fileSourceRaster.Data().FilesConverted;
                            }
                    }
                }

                transaction.Commit();
            }

            m_dbConnection.Close();
            return fileSourceOutput;
        }
    }
}
