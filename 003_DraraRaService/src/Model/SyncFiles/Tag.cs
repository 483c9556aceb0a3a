/*
 * A tag row in the SQLite Tags set, holding a tag id, name and company against a MaterialId.
 */
using System;

namespace DraraRa.Service.Model.SyncFiles
{
    public class Tag
    {
        public Guid Id { get; set; }
        public Guid MaterialId { get; set; }
        public string TagId { get; set; }
        public string TagName { get; set; }
        public string Company { get; set; }
    }
}
