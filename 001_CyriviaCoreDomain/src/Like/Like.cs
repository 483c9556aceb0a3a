/*
 * One like: document and company ids as strings, plus the user and creation time.
 */
using System;

namespace Cyrivia.Core.Domain.Like
{
    public class Like
    {
        public string Id { get; set; }
        public string DocumentId { get; set; }
        public Cyrivia.Core.Domain.Stream.StreamUser User { get; set; }
        public DateTime CreateDate { get; set; }
        public string CompanyId { get; set; }
	}
}
