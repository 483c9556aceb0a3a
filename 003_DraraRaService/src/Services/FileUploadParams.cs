/*
 * Holds the record id, user, file name, upload path and job name for one upload, and the generic
 * subclass adds a context value of any type.
 */
using System;

namespace DraraRa.Service.Services
{
    public class FileUploadParams<T> : FileUploadParams
    {
        public T Context { get; set; }
    }
    public class FileUploadParams
    {
        public Guid DBRecordId { get; set; }
        public string UserId { get; set; }
        public string FileName { get; set; }
        public string UploadPath { get; set; }
        public string JobName { get; set; }
    }
}
