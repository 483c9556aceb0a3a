using System.Collections.Generic;

namespace DraraRa.Service.Model.Communication.Sync
{
    public class FilesOptions
    {
        // keep in the same folder if some file is modified, e.g. add overlay on top of image. It will be sync back.
        public bool SyncBack { get; set; }

        // SyncBack - convert files to various formats, gif, avi, svg, tif, stl, usd, png
        public bool SyncBackShouldConvert { get; set; }
        // default to true
        public bool SyncBackWithSubfolders { get; set; } = true;
        // default to true - sync single file only or other file too
        
        public bool SyncOtherThanClicked { get; set; } = true;
        // default .*
        public string SyncBackExtensionFilter { get; set; } = ".*";
        // default .*
        public string SyncBackConvertExtensionFilter { get; set; } = ".*";
        /// <summary>
        /// Starts empty rather than null, so callers can add files straight away.
        /// </summary>
        public List< File> Files { get; set; } = new List<File>();
        // when not specified all  jpg and png files will be converted in all conversion formats. Otherwise only files with this extension will be converted.
        public bool DontConvertJpgOrPng { get; set; } = true;
    }
}
