namespace DraraRa.Service.Model.Communication.Sync
{
    /// <summary>
    /// Not the JanitorService File; the namespace decides which one is meant.
    /// </summary>
    public class File
    {
        public string Filename { get; set; }
        // URL of the origin file
        public string Origin { get; set; }
        // download before sync
        public bool DownloadBeforeSync { get; set; } = true;
    }
}
