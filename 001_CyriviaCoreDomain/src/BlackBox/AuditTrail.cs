/*
 * Records a change to one field of a document: the field name, its before and after values as
 * text, the audit type, and who changed it, when, and under which company, folder, page and
 * header. Every id and the date are nullable, so any of them may be absent.
 */
using System;

namespace Cyrivia.Core.Domain.BlackBox
{
    public class AuditTrail
    {
		//AuditTrail
		public Guid? Id { get; set; }
		public Guid? TransactionId { get; set; }

		//Log
		public Guid? AccessLogId { get; set; }

		public Guid? CompanyId { get; set; }
        public string Company { get; set; }

        public Guid? FolderId { get; set; }
        public string FolderName { get; set; }

        public Guid? PageId { get; set; }
        public string PageName { get; set; }

        public Guid? HeaderId { get; set; }
        public string AuditType { get; set; }

        //Document or Session
        public Guid? UserId { get; set; }
        public string UserName { get; set; }
		public DateTime? ModifiedDate { get; set; }

		//WidgetData
		public string FieldName { get; set; }
        public string BeforeValue { get; set; }
		public string AfterValue { get; set; }
    }
}
