namespace DraraRa.Service.Model.Communication.Sync
{
    // we synching directory information with clothing solution
    public class Directory
    {
        // relative path to the base source path
        public string RelativePath { get; set; }
        // directory type
        public DirectoryType DirectoryType { get; set; }
        // only files
        public FilesOptions FilesOptions { get; set; }
        // only turntable
        public TurntableOptions TurntableOptions { get; set; }
    }
}
