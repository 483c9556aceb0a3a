/*
 * Maps a file name to a coarse category string by its extension. It also provides the existence
 * check and folder creation that the converters call in their constructors.
 */
using System;
using System.IO;

namespace Cyrivia.Core.FileProcessor.Helper
{
    public static class FileType
    {
        // Function to get file Type
        public static string Get(string fileName)
        {
            // The extension is lowercased without its dot, e.g. "Photo.JPEG" gives "jpeg" and so
            // "Raster".
            var cat = GetFileExtention(fileName);
            string res;
            switch (cat)
            {
                case "pdf":
                case "eps":
                case "svg":
                case "ps":
                case "ai":
                    res = "Vector";
                    break;
                case "png":
                case "psd":
                case "jpg":
                case "gif":
                case "bmp":
                case "tif":
                case "jpeg":
                case "tiff":
                    res = "Raster";
                    break;
                case "dwg":
                case "dxf":
                    res = "CAD";
                    break;
                case "ppt":
                case "doc":
                case "xls":
                case "mpx":
                case "mpp":
                case "vsd":
                case "one":
                case "docx":
                case "xlsx":
                case "pptx":
                case "vsdx":
                    res = "Office";
                    break;
                // u3ma files are grouped with zip archives.
                case "zip": case "u3ma":
                    res = "ZipArchive";
                    break;
                case "json":
                    res = "Json";
                    break;
                case "bw":
                    res = "Bw";
                    break;
                // Any unlisted extension, or none at all, yields null, so callers must handle a
                // missing category.
                default:
                    res = null;
                    break;
            }

            return res;
        }

        /// <summary>
        /// Path.GetExtension keeps only the last extension, e.g. "a.tar.GZ" gives "gz".
        /// </summary>
        public static string GetFileExtention(string fileName) => Path.GetExtension(fileName).ToLower().Replace(".", "");

        public static void CheckFileExits(string source)
        {
            var fileInfo = new FileInfo(source);
            if (!fileInfo.Exists)
            {
                // Only the file name, not the full path, goes into the message.
                throw new ArgumentException(string.Format("File {0} not found!", fileInfo.Name));
            }
        }

        public static void EnsureFolderExists(string target)
        {
            // An existing target folder is kept with its contents, since converters share it
            // with their sources and with earlier outputs.
            var outputFileInfo = new DirectoryInfo(target);
            if (outputFileInfo.Exists)
            {
                // DirectoryInfo.Create does nothing for a folder that already exists, and it also
                // creates any missing parent folders.
                outputFileInfo.Create();
            }
            else
            {
                outputFileInfo.Create();
            }
        }
    }
}
