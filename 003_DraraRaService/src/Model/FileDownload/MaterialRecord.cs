/*
 * Stored material row with company, header, folder, status and compatibility flags, plus the Tag
 * rows that point at a material through MaterialId.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace DraraRa.Service.Model.FileDownload
{
    public class MaterialRecord
    {
        public Guid Id { get; set; }
        /// <summary>
        /// NotMapped excludes this tag list from database mapping, so it is not stored with the
        /// row.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> Tags { get; set; }
        public string Company { get; set; }
        public string HeaderId { get; set; }
        public string FolderId { get; set; }
        public string FolderName { get; set; }
        public string HeaderNumber { get; set; }
        public string HeaderName { get; set; }
        public DateTime ModifiedDate { get; set; }
        public string Status { get; set; }
        public bool BrowzwearCompatible { get; set; }
        public bool IsU3m { get; set; }
    }


    public class Tag
    {
        public Guid Id { get; set; }

        /// <summary>
        /// Links the tag to a MaterialRecord Id.
        /// </summary>
        public Guid MaterialId { get; set; }

        public string TagId { get; set; }
        
        public string TagName { get; set; }

        public string Company { get; set; }
    }
}
