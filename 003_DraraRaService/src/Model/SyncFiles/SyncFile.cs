/*
 * One synced file record, stored in the Files set of the SQLite context and keyed by a Guid. Tags
 * is marked NotMapped, so it is never saved with the row and stays null after loading.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace DraraRa.Service.Model.SyncFiles
{
    public class SyncFile
    {
        public Guid Id { get; set; }  //sqlite
        //mapping
        [NotMapped]
        public IEnumerable<string> Tags { get; set; }

        public string Company { get; set; }
        public string HeaderId { get; set; }
        public string FolderId { get; set; }
        public string FolderName { get; set; }
        public string HeaderNumber { get; set; }
        public string HeaderName { get; set; }
        /// <summary>
        /// This field is not nullable, so an unset value is DateTime.MinValue.
        /// </summary>
        public DateTime ModifiedDate { get; set; }
        public string Status { get; set; }
        public bool BrowzwearCompatible { get; set; }
        public bool IsU3m { get; set; }
    }
}
