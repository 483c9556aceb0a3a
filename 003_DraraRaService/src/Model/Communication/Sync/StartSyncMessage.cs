using System.Collections.Generic;

namespace DraraRa.Service.Model.Communication.Sync
{
    // overall message about file sync
    public class StartSyncMessage
    {
        // name of the operation
        public string Name { get; set; }
        // base path
        public string BasePath { get; set; }
        // callback url
        public string Callback { get; set; }
        // directories
        public List<Directory> Directories { get; set; }
        // send this back in the SignalR
        public Dictionary<string, string> Custom = new Dictionary<string, string>();

        /// <summary>
        /// Identifies the user the sync runs for.
        /// </summary>
        public string UserId { get; set; }
    }


    // and result
    public class ProcessedDirectory
    {
        // relative path to the base-path as defined in the message
        public string RelativePath { get; set; }
        // folder type
        public DirectoryType FolderType { get; set; }
        // at least one result
        public FilesResult FilesResult { get; set; }
        // turntable
        public TurntableResult TurntableResult { get; set; }
        // bw techpack
        public BWTechpackResult BWTechpackResult { get; set; }
    }
}
