/*
 * Folder id and name, together with the header it belongs to.
 */
namespace DraraRa.Service.Model.FileDownload
{
    public class Folder
    {
        public string FolderId { get; set; }
        public string FolderName { get; set; }
        public string HeaderId { get; set; }
    }
}
