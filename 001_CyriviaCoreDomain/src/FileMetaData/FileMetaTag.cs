/*
 * One file metadata entry: a tag type, a tag name and a value, all strings.
 */
namespace Cyrivia.Core.Domain.FileMetaData
{
    public class FileMetaTag
    {
        public string TagType { get; set; }
        public string TagName { get; set; }
        public string TagValue { get; set; }
    }
}
