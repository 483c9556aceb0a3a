namespace DraraRa.Service.Model.Communication.Sync
{
    public class TurntableOptions
    {
        /// <summary>
        /// Single formats are bit flags, so they combine with OR; ALL sets every low bit, e.g.
        /// BW|CLO = 0b0011.
        /// </summary>
        public enum TurntableFormat
        {
            BW = 0b0001,
            CLO = 0b0010,
            FOLDER = 0b0100,
            ALL = 0b11111111
        }

        // turntable format
        public TurntableFormat TurtableFormat { get; set; } = TurntableFormat.ALL;
        // zip origin data, turntable and png
        public bool ZipOrigin { get; set; } = true;
        // add synced file to turntable zip
        public bool AddSyncedFileToZip { get; set; } = true;
    }
}
