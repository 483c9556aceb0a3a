/*
 * Tracked file path with its owning user and its creation time.
 */
using System;

namespace DraraRa.Service.Model.JanitorService
{
    public class File
    {
        public Guid Id { get; set; }
        public string Path { get; set; }
        public string UserId { get; set; }
        public DateTime CreatedOn { get; set; }
    }
}
