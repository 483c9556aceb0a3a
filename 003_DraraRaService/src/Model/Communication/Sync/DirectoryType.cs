namespace DraraRa.Service.Model.Communication.Sync
{
    /// <summary>
    /// Kind of a synced directory; sent as a number in options.json and callbacks.
    /// </summary>
    public enum DirectoryType
    {
        Files,
        Turntable,
        Techpack
    }
}
