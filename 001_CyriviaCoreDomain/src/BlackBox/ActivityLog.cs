/*
 * Records one page visit by a user and names the company, folder and page by both id and name. Its
 * ids are plain Guids, so an unset one reads as Guid.Empty rather than null.
 */
using System;

namespace Cyrivia.Core.Domain.BlackBox
{
    public class ActivityLog
    {
        public Guid Id { get; set; }

        public Guid AccessLogId { get; set; }

        public Guid CompanyId { get; set; }
        public string Company { get; set; }

        public Guid FolderId { get; set; }
        public string FolderName { get; set; }

        public Guid PageId { get; set; }
        public string PageName { get; set; }

        public Guid HeaderId { get; set; }

        //Document or Session
        public Guid UserId { get; set; }
        public string UserName { get; set; }

        public DateTime? LoggedAt { get; set; }
    }
}
