/*
 * Upload progress record: file name, start and completion times, status and description text,
 * percent done, and size in bytes before and after conversion.
 */
using System;
using System.Diagnostics;

namespace DraraRa.Service.Model.FileUpload
{
    [DebuggerDisplay("{FileName}({FileSize} B) ({Status}) {PercentDone}%")]
    public class FileUpload
    {
        public Guid Id { get; set; }
        public string FileName { get; set; }
        public DateTime StartedOn { get; set; }
        public DateTime CompletedOn { get; set; }
        public String Status { get; set; }
        public String Description { get; set; }
        public int PercentDone { get; set; }
        public long FileSize { get; set; }
        /// <summary>
        /// original Size before conversion
        /// </summary>
        public long? OriginFileSize { get; set; }
    }
}
